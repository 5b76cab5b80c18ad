/*
 * Reads one time window of photon records from a D7 file and returns X, Y and a per-photon delay,
 * where the delay either comes straight from the TAC dataset or is computed as stop minus start
 * from the two TDC datasets. RunIfNeeded maps the requested offset and duration through a
 * millisecond index to an item range, then clips that range to every dataset it reads. It pushes
 * the offset and item counts into five internal read bots and runs them with a sink bot in a
 * ForkyGraph. It then builds DeltaT, moves the X/Y buffers to the outputs and optionally stores
 * the frame in a cache keyed by file name and requested ticks. ReadFrame does the same range
 * selection synchronously with ReadT, without graph or cache.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Dravario.Base.D7;
using Dravario.Base.D7.Bots;
using Dravario.Base.Forky;
using Dravario.FLIM.Cache;

namespace Dravario.FLIM.Bots;

public class XYDeltaTReaderBot : ForkyBot
{
    // ── Dataset names ─────────────────────────────────────────────────────────
    internal const string DsXName = "/photons/x";
    internal const string DsYName = "/photons/y";
    internal const string DsDtName = "/photons/dt";   // TAC
    internal const string DsStartName = "/start/time"; // TDC start channel
    internal const string DsStopName  = "/stop/time";  // TDC stop channel

    // ── External memory ───────────────────────────────────────────────────────
    public ForkyMem<ushort> X { get; init; } = new(0);
    public ForkyMem<ushort> Y { get; init; } = new(0);
    public ForkyMem<uint> DeltaT { get; init; } = new(0);

    // ── External vars ─────────────────────────────────────────────────────────
    public ForkyVar<TimeSpan> Offset { get; init; } = new();
    public ForkyVar<TimeSpan> Duration { get; init; } = new();

    // ── Optional cache ────────────────────────────────────────────────────────
    /// <summary>
    /// When set, <see cref="RunIfNeeded"/> checks the cache first.
    /// On a miss the data is loaded from disk and stored for subsequent calls.
    /// </summary>
    public IFrameDataCache? Cache { get; set; }

    // ── External refs ─────────────────────────────────────────────────────────
    public ForkyRef<D7FileReader?> D7FileReaderRef { get; init; } = new();
    public ForkyRef<TimeSpan> OffsetRef { get; init; } = new();
    public ForkyRef<TimeSpan> DurationRef { get; init; } = new();
    public ForkyPtr<ulong> MsIndexRef { get; init; } = new();

    // ── Internal drain ────────────────────────────────────────────────────────
    private readonly Drain _drain = new();

    // ── Internal vars bundle ──────────────────────────────────────────────────
    private readonly Vars _v = new();

    /// <summary>
    /// Plain fields hold the values computed in RunIfNeeded, and the ForkyVars carry them to the
    /// linked read-bot inputs. A change to a plain field reaches the readers only after
    /// UpdateForkyVars runs, so it must be called before the graph executes.
    /// </summary>
    [ForkyAutoVar]
    private class Vars
    {
        public readonly string DsX = DsXName;
        public readonly string DsY = DsYName;
        public readonly string DsDt = DsDtName;
        public readonly string DsStart = DsStartName;
        public readonly string DsStop = DsStopName;

        public long Offset;
        public int ItemsXY;
        public int ItemsTac;
        public int ItemsTdc;

        public ForkyVar<long> OffsetVar { get; init; } = new();
        public ForkyVar<int> ItemsXYVar { get; init; } = new();
        public ForkyVar<int> ItemsTacVar { get; init; } = new();
        public ForkyVar<int> ItemsTdcVar { get; init; } = new();
        public ForkyVar<string> DsXVar { get; init; } = new();
        public ForkyVar<string> DsYVar { get; init; } = new();
        public ForkyVar<string> DsDtVar { get; init; } = new();
        public ForkyVar<string> DsStartVar { get; init; } = new();
        public ForkyVar<string> DsStopVar { get; init; } = new();

        /// <summary>
        /// Copies every plain field into its ForkyVar and returns this, so it can end a chain of
        /// link calls.
        /// </summary>
        public Vars UpdateForkyVars()
        {
            OffsetVar.Value = Offset;
            ItemsXYVar.Value = ItemsXY;
            ItemsTacVar.Value = ItemsTac;
            ItemsTdcVar.Value = ItemsTdc;
            DsXVar.Value = DsX;
            DsYVar.Value = DsY;
            DsDtVar.Value = DsDt;
            DsStartVar.Value = DsStart;
            DsStopVar.Value = DsStop;
            return this;
        }

        /// <summary>
        /// This and the following link methods attach the var to each target ref and return this
        /// for fluent chaining; an empty argument list links nothing.
        /// </summary>
        public Vars Offset_(params ForkyRef<long>[] targetOffset)
        {
            foreach (var target in targetOffset)
                OffsetVar.Link(target);
            return this;
        }

        public Vars ItemsXY_(params ForkyRef<int>[] targetItemsXY)
        {
            foreach (var target in targetItemsXY)
                ItemsXYVar.Link(target);
            return this;
        }

        public Vars ItemsTac_(params ForkyRef<int>[] targetItemsTac)
        {
            foreach (var target in targetItemsTac)
                ItemsTacVar.Link(target);
            return this;
        }

        public Vars ItemsTdc_(params ForkyRef<int>[] targetItemsTdc)
        {
            foreach (var target in targetItemsTdc)
                ItemsTdcVar.Link(target);
            return this;
        }

        public Vars DsX_(params ForkyRef<string>[] targetDsX)
        {
            foreach (var target in targetDsX)
                DsXVar.Link(target);
            return this;
        }

        public Vars DsY_(params ForkyRef<string>[] targetDsY)
        {
            foreach (var target in targetDsY)
                DsYVar.Link(target);
            return this;
        }

        public Vars DsDt_(params ForkyRef<string>[] targetDsDt)
        {
            foreach (var target in targetDsDt)
                DsDtVar.Link(target);
            return this;
        }

        public Vars DsStart_(params ForkyRef<string>[] targetDsStart)
        {
            foreach (var target in targetDsStart)
                DsStartVar.Link(target);
            return this;
        }

        public Vars DsStop_(params ForkyRef<string>[] targetDsStop)
        {
            foreach (var target in targetDsStop)
                DsStopVar.Link(target);
            return this;
        }
    }

    // ── Internal bots ─────────────────────────────────────────────────────────
    private readonly D7ReadBot<ushort> _rdX = new();
    private readonly D7ReadBot<ushort> _rdY = new();
    private readonly D7ReadBot<ushort> _rdDt = new();   // TAC path
    private readonly D7ReadBot<ulong> _rdStart = new();  // TDC path (start channel)
    private readonly D7ReadBot<ulong> _rdStop = new();   // TDC path (stop channel)

    /// <summary>
    /// All five readers share one offset, so every dataset is read from the same item index. X and
    /// Y share one count, while the TAC and TDC readers get separate counts so the unused path can
    /// be given zero items.
    /// </summary>
    public XYDeltaTReaderBot()
    {
        _v.Offset_(_rdX.Offset, _rdY.Offset, _rdDt.Offset, _rdStart.Offset, _rdStop.Offset)
          .ItemsXY_(_rdX.Items, _rdY.Items)
          .ItemsTac_(_rdDt.Items)
          .ItemsTdc_(_rdStart.Items, _rdStop.Items)
          .DsX_(_rdX.DatasetName)
          .DsY_(_rdY.DatasetName)
          .DsDt_(_rdDt.DatasetName)
          .DsStart_(_rdStart.DatasetName)
          .DsStop_(_rdStop.DatasetName)
          .UpdateForkyVars();

        // Each reader's output is linked to a pointer on the sink bot, which gives the graph a
        // consumer for all five reads.
        _rdX.Data.Link(_drain.X);
        _rdY.Data.Link(_drain.Y);
        _rdDt.Data.Link(_drain.Dt);
        _rdStart.Data.Link(_drain.Start);
        _rdStop.Data.Link(_drain.Stop);
    }

    // ── RunIfNeeded ───────────────────────────────────────────────────────────

    protected override async Task RunIfNeeded(CancellationToken cancellationToken = default)
    {
        // The previous outputs are released before any early return, so a missing reader or an
        // empty index leaves no earlier frame in X, Y or DeltaT.
        X.Return(); Y.Return(); DeltaT.Return();

        if (D7FileReaderRef.Value == null) return;
        var msIndex = MsIndexRef.Value;
        // A zero-length millisecond index has no entry to map the window onto, so the run ends
        // with empty outputs.
        if (msIndex.Length == 0) return;

        // Fast path: available from cache
        if (Cache != null && Cache.TryGet(
            D7FileReaderRef.Value.Filename,
            OffsetRef.Value.Ticks,
            DurationRef.Value.Ticks,
            out var cached))
        {
            // All three buffers are sized from the X array, since this method stores the three
            // arrays with the same length.
            X.Rent(cached.X.Length);
            cached.X.AsSpan().CopyTo(X.Value.Span);

            Y.Rent(cached.X.Length);
            cached.Y.AsSpan().CopyTo(Y.Value.Span);

            DeltaT.Rent(cached.X.Length);
            cached.Dt.AsSpan().CopyTo(DeltaT.Value.Span);

            // The restored window is the clamped one saved at store time, not the requested
            // OffsetRef/DurationRef.
            Offset.Value = TimeSpan.FromMilliseconds(cached.OffsetMs);
            Duration.Value = TimeSpan.FromMilliseconds(cached.DurationMs);
            Offset.Touch(); Duration.Touch();
            return;
        }

        var datasets = D7FileReaderRef.Value.Datasets;

        // Decide mode: TAC vs TDC
        bool hasTac = datasets.ContainsKey(_v.DsDt) && datasets[_v.DsDt].Items > 0;
        bool hasTdc = !hasTac &&
                      datasets.ContainsKey(_v.DsStart) && datasets[_v.DsStart].Items > 0 &&
                      datasets.ContainsKey(_v.DsStop)  && datasets[_v.DsStop].Items  > 0;

        // Link read bots to file reader (only use what is needed)
        _rdX.FileReader.Unlink();
        _rdY.FileReader.Unlink();
        _rdDt.FileReader.Unlink();
        _rdStart.FileReader.Unlink();
        _rdStop.FileReader.Unlink();

        _rdX.FileReader.Link(D7FileReaderRef.Target);
        _rdY.FileReader.Link(D7FileReaderRef.Target);
        if (hasTdc)
        {
            _rdStart.FileReader.Link(D7FileReaderRef.Target);
            _rdStop.FileReader.Link(D7FileReaderRef.Target);
        }
        else
        {
            _rdDt.FileReader.Link(D7FileReaderRef.Target);
        }

        // Compute MS-index → item range
        var t = msIndex.Span;
        double msA = OffsetRef.Value.TotalMilliseconds;
        double msB = (OffsetRef.Value + DurationRef.Value).TotalMilliseconds;
        msA = Math.Max(0, msA); msA = Math.Min(msA, t.Length - 1);
        msB = Math.Max(0, msB); msB = Math.Min(msB, t.Length - 1);

        long s = (long)t[(int)msA];
        long e = (long)t[(int)msB];
        // The ends are ordered so that s <= e even if the index values decrease, for example with
        // a negative duration.
        long tmp = Math.Min(s, e);
        e = Math.Max(s, e);
        s = tmp;

        // The range is clipped to the item count of every dataset that will be read, so no reader
        // goes past the shortest one.
        long maxXY = datasets[_v.DsX].Items;
        long maxY = datasets[_v.DsY].Items;

        if (hasTdc)
        {
            long maxStart = datasets[_v.DsStart].Items;
            long maxStop  = datasets[_v.DsStop].Items;
            (s, e) = MinRange((s, e), (0, maxXY), (0, maxY), (0, maxStart), (0, maxStop));
        }
        else
        {
            long maxDt = datasets[_v.DsDt].Items;
            (s, e) = MinRange((s, e), (0, maxXY), (0, maxY), (0, maxDt));
        }

        // When MinRange finds no overlap it returns (-1, -1), so items becomes 0 and the offset is
        // forced to 0.
        int items = (int)(e - s);
        _v.Offset = items == 0 ? 0 : s;
        _v.ItemsXY = items;

        // Only the sink and the readers of the chosen mode go into the graph, and the idle path
        // keeps an item count of 0.
        ForkyGraph graph = new ForkyGraph(_drain, _rdX, _rdY);
        if (hasTdc)
        {
            _v.ItemsTdc = items;
            _v.ItemsTac = 0;
            graph.Add(_rdStart, _rdStop);
        }
        else
        {
            _v.ItemsTdc = 0;
            _v.ItemsTac = items;
            graph.Add(_rdDt);
        }

        // Must come after all the plain fields are set, because Execute reads the linked offset,
        // counts and dataset names.
        _v.UpdateForkyVars();

        await graph.Execute(cancellationToken);

        // The Error of all five readers is checked, whichever mode ran, and any errors are
        // combined into one AggregateException.
        var errors = new List<Exception>();
        if (_rdX.Error.Value != null) errors.Add(_rdX.Error.Value);
        if (_rdY.Error.Value != null) errors.Add(_rdY.Error.Value);
        if (_rdDt.Error.Value != null) errors.Add(_rdDt.Error.Value);
        if (_rdStart.Error.Value != null) errors.Add(_rdStart.Error.Value);
        if (_rdStop.Error.Value != null) errors.Add(_rdStop.Error.Value);

        if (errors.Count > 0)
        {
            // On failure every reader buffer and DeltaT are returned and the window is zeroed; X
            // and Y were already returned at the start.
            Error.Value = new AggregateException(errors);
            _rdX.Data.Return(); _rdY.Data.Return();
            _rdStart.Data.Return(); _rdStop.Data.Return(); _rdDt.Data.Return();
            DeltaT.Return();
            Offset.Value = TimeSpan.Zero;
            Duration.Value = TimeSpan.Zero;
            return;
        }

        // Compute output DeltaT from whichever mode was used
        int outLength = _rdX.Data.Length;
        DeltaT.Rent(outLength);
        var destDelta = DeltaT.Value.Span;

        if (hasTdc)
        {
            // dt[i] = uint(stop[i] – start[i]): the stop follows the start
            var start = _rdStart.Data.Value.Span;
            var stop = _rdStop.Data.Value.Span;
            for (int i = 0; i < outLength; i++)
                destDelta[i] = (uint)(stop[i] - start[i]);
        }
        else
        {
            // dt copied directly
            var src = _rdDt.Data.Value.Span;
            for (int i = 0; i < outLength; i++)
                destDelta[i] = src[i];
        }

        // X and Y take over the reader buffers through Move, while the start, stop and dt buffers
        // are no longer needed and are returned.
        _rdX.Data.Move(X);
        _rdY.Data.Move(Y);
        _rdStart.Data.Return();
        _rdStop.Data.Return();
        _rdDt.Data.Return();

        // The reported window is the clamped one. In the earlier example, a 990 ms offset with a
        // 50 ms duration is reported as offset 990 ms and duration 9 ms.
        Offset.Value = TimeSpan.FromMilliseconds(msA);
        Duration.Value = TimeSpan.FromMilliseconds(msB) - Offset.Value;
        Offset.Touch(); Duration.Touch();

        // Store result in cache so the next call with the same key is instant
        Cache?.Store(
            D7FileReaderRef.Value.Filename,
            OffsetRef.Value.Ticks,
            DurationRef.Value.Ticks,
            new FrameData(
                X.Value.Span.ToArray(),
                Y.Value.Span.ToArray(),
                DeltaT.Value.Span.ToArray(),
                Offset.Value.TotalMilliseconds,
                Duration.Value.TotalMilliseconds));
    }

    // ── Static read helpers ───────────────────────────────────────────────────

    /// <summary>
    /// Reads one frame synchronously via ReadT, without using the cache.
    /// </summary>
    public static FrameData ReadFrame(
        D7FileReader reader,
        ReadOnlySpan<ulong> msIndex,
        TimeSpan offset,
        TimeSpan duration)
    {
        // A zero-length index has no millisecond to map, so an empty frame with a zero window
        // comes back at once.
        if (msIndex.Length == 0)
            return new FrameData([], [], [], 0, 0);

        var ds = reader.Datasets;
        bool hasTac = ds.ContainsKey(DsDtName) && ds[DsDtName].Items > 0;
        bool hasTdc = !hasTac &&
                      ds.ContainsKey(DsStartName) && ds[DsStartName].Items > 0 &&
                      ds.ContainsKey(DsStopName)  && ds[DsStopName].Items  > 0;

        // The clamping and ordering match RunIfNeeded, so both paths pick the same item range for
        // the same inputs.
        double msA = Math.Max(0, offset.TotalMilliseconds);
        double msB = Math.Max(0, (offset + duration).TotalMilliseconds);
        msA = Math.Min(msA, msIndex.Length - 1);
        msB = Math.Min(msB, msIndex.Length - 1);

        long s = (long)msIndex[(int)msA];
        long e = (long)msIndex[(int)msB];
        long tmp = Math.Min(s, e);
        e = Math.Max(s, e); s = tmp;

        long maxXY = ds[DsXName].Items;
        long maxY = ds[DsYName].Items;

        if (hasTdc)
        {
            (s, e) = MinRange((s, e), (0, maxXY), (0, maxY),
                               (0, ds[DsStartName].Items), (0, ds[DsStopName].Items));
        }
        else
        {
            (s, e) = MinRange((s, e), (0, maxXY), (0, maxY), (0, ds[DsDtName].Items));
        }

        int items = (int)(e - s);
        // An empty or non-overlapping range returns no items but still reports the clamped window.
        if (items <= 0) return new FrameData([], [], [], msA, msB - msA);

        var xData = reader.ReadT<ushort>(DsXName, s, items);
        var yData = reader.ReadT<ushort>(DsYName, s, items);

        uint[] dtData;
        if (hasTdc)
        {
            // In TDC mode each delay is stop minus start, read over the same item range, with the
            // wrapped ulong difference truncated to uint.
            var starts = reader.ReadT<ulong>(DsStartName, s, items);
            var stops = reader.ReadT<ulong>(DsStopName, s, items);
            dtData = new uint[items];
            for (int i = 0; i < items; i++)
                dtData[i] = (uint)(stops[i] - starts[i]);
        }
        else
        {
            // In TAC mode the 16-bit values are widened to uint so both modes return the same
            // element type.
            var dtRaw = reader.ReadT<ushort>(DsDtName, s, items);
            dtData = new uint[items];
            for (int i = 0; i < items; i++)
                dtData[i] = dtRaw[i];
        }

        return new FrameData(xData, yData, dtData, msA, msB - msA);
    }

    // ── Helper ────────────────────────────────────────────────────────────────

    /// <summary>Intersects multiple (start, end) half-open ranges.</summary>
    internal static ValueTuple<long, long> MinRange(
        params ValueTuple<long, long>[] ranges)
    {
        (long l, long r) = ranges[0];
        // The intersection starts from the first range, and each range is put in order before
        // narrowing. For example, (500,800), (0,700) and (0,900) give (500,700). Touching ranges
        // with l == r are kept as an empty range, and disjoint ones give (-1, -1).
        foreach (var (a, b) in ranges)
        {
            var lo = Math.Min(a, b);
            var hi = Math.Max(a, b);
            l = Math.Max(l, lo);
            r = Math.Min(r, hi);
        }
        return l <= r ? (l, r) : (-1, -1);
    }

    // ── Drain ─────────────────────────────────────────────────────────────────

    private class Drain : ForkyBot
    {
        /// <summary>
        /// This bot only declares pointer inputs and serves as the sink that the readers' outputs
        /// are linked to.
        /// </summary>
        public ForkyPtr<ushort> X { get; init; } = new();
        public ForkyPtr<ushort> Y { get; init; } = new();
        public ForkyPtr<ushort> Dt { get; init; } = new();
        public ForkyPtr<ulong> Start { get; init; } = new();
        public ForkyPtr<ulong> Stop { get; init; } = new();
    }
}
