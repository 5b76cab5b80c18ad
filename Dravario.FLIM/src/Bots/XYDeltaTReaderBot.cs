/*
 * Reads the x, y and arrival-time photon records that fall in a chosen time window from a D7
 * measurement file and publishes them as X, Y and DeltaT. RunIfNeeded turns the window into a
 * photon index range through a per-millisecond index and cuts that range to the lengths of the
 * datasets. It then pushes offset, item counts and dataset names to five reader bots through the
 * shared Vars object and runs them in a graph together with Drain. Arrival times come from a
 * single dt dataset, or from the difference of the start and stop datasets when both exist.
 * Afterwards the readers' buffers are moved to the outputs or returned, so nothing from a run is
 * held over.
 */
using Dravario.Base.D7;
using Dravario.Base.D7.Bots;
using Dravario.Base.Forky;
using System.Threading.Tasks;

using U16Rd = Dravario.Base.D7.Bots.D7ReadBot<ushort>;
using U64Rd = Dravario.Base.D7.Bots.D7ReadBot<ulong>;

namespace Dravario.FLIM.Bots
{
    public class XYDeltaTReaderBot : ForkyBot
    {
        /// <summary>
        /// Per-millisecond index into the photon datasets: entry k is taken as the photon position
        /// at k milliseconds, so the time window is turned into a photon range by looking up two of
        /// its entries.
        /// </summary>
        public ForkyRef<D7FileReader> D7FileReaderRef { get; init; } = new();
        public ForkyRef<TimeSpan> OffsetRef { get; init; } = new();
        public ForkyRef<TimeSpan> DurationRef { get; init; } = new();
        public ForkyPtr<ulong> MsIndexRef { get; init; } = new();

        /// <summary>
        /// Sink that the readers' Data outputs are linked to; it is the first node of the graph
        /// built on each run.
        /// </summary>
        private readonly Drain _drain = new();
        /// <summary>
        /// X, Y and DeltaT are rented during a run and returned at the start of the next, so their
        /// contents are valid only until the bot runs again.
        /// </summary>
        public ForkyMem<ushort> X { get; init; } = new(0);
        public ForkyMem<ushort> Y { get; init; } = new(0);
        public ForkyMem<uint> DeltaT { get; init; } = new(0);
        /// <summary>
        /// Offset and Duration report the window actually used after clamping to the index, not the
        /// requested one.
        /// </summary>
        public ForkyVar<TimeSpan> Offset { get; init; } = new();
        public ForkyVar<TimeSpan> Duration { get; init; } = new();

        /// <summary>
        /// Holds the parameters shared by all five readers; its fields reach the linked ForkyVars
        /// only when UpdateForkyVars is called.
        /// </summary>
        private readonly Vars _v = new();

        private readonly U16Rd _rdX = new(), _rdY = new(), _rdDt = new();
        private readonly U64Rd _rdStart = new(), _rdStop = new();

        public XYDeltaTReaderBot()
        {
            // Links each Vars value to the matching parameter on every reader that uses it, so one
            // UpdateForkyVars call sets offset, item counts and dataset names on all readers at
            // once; the dataset names are pushed here once and never change.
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

            // The readers hand their buffers to the drain through these links.
            _rdX.Data.Link(_drain.X);
            _rdY.Data.Link(_drain.Y);
            _rdDt.Data.Link(_drain.Dt);
            _rdStart.Data.Link(_drain.Start);
            _rdStop.Data.Link(_drain.Stop);
        }

        protected override async Task RunIfNeeded(CancellationToken cancellationToken = default)
        {
            // Earlier results are released first, so both early exits below leave X, Y and DeltaT
            // empty.
            X.Return();
            Y.Return();
            DeltaT.Return();

            if (D7FileReaderRef.Value is null)
            {
                return;
            }
            if (MsIndexRef.Value.Length == 0)
            {
                return;
            }

            var d7d = D7FileReaderRef.Value.Datasets;
            // Start/stop timing is used only when both datasets are present; otherwise the single
            // dt dataset is read.
            bool hasTdc = d7d.ContainsKey(_v.DsStart) && d7d.ContainsKey(_v.DsStop);

            // Every reader is detached and then only the ones this file's layout needs are
            // attached again, so a reader attached on an earlier run with the other layout stays
            // detached.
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

            var tindex = MsIndexRef.Value.Span;
            // The window bounds in milliseconds are clamped into the index. Example: Offset 5 ms,
            // Duration 10 ms and a 12-entry index give msA 5 and msB 11, so the photons from
            // tindex[5] to tindex[11] are chosen.
            double msA = OffsetRef.Value.TotalMilliseconds;
            double msB = (OffsetRef.Value + DurationRef.Value).TotalMilliseconds;
            msA = Math.Max(0, msA);
            msA = Math.Min(msA, tindex.Length - 1);
            msB = Math.Max(0, msB);
            msB = Math.Min(msB, tindex.Length - 1);
            // Truncation to int picks the entry of the whole millisecond; the two ends are then
            // ordered, so a negative duration still gives a forward range.
            long ti0 = (long)tindex[(int)msA];
            long ti1 = (long)tindex[(int)msB];
            long min = Math.Min(ti0, ti1);
            long max = Math.Max(ti0, ti1);
            ti0 = min;
            ti1 = max;

            // The range is cut down to what every dataset read in this layout actually holds.
            long count_x = d7d[_v.DsX].Items;
            long count_y = d7d[_v.DsY].Items;
            if (hasTdc)
            {
                long count_start = d7d[_v.DsStart].Items;
                long count_stop = d7d[_v.DsStop].Items;
                (ti0, ti1) = MinRange((ti0, ti1), (0, count_x), (0, count_y), (0, count_start), (0, count_stop));
            }
            else
            {
                long count_dt = d7d[_v.DsDt].Items;
                (ti0, ti1) = MinRange((ti0, ti1), (0, count_x), (0, count_y), (0, count_dt));
            }

            // A disjoint intersection comes back as (-1, -1), so length is 0 and the offset is
            // forced to 0 instead of -1.
            var length = (int)(ti1 - ti0);
            _v.Offset = (length == 0) ? 0 : ti0;
            // X and Y always read the full range; of Tac and Tdc only the active layout gets the
            // length and the other gets zero items.
            _v.ItemsXY = length;

            // Only the readers attached above join the graph with the drain.
            var graph = new ForkyGraph(_drain, _rdX, _rdY);
            if (hasTdc)
            {
                _v.ItemsTdc = length;
                _v.ItemsTac = 0;
                graph.Add(_rdStart, _rdStop);
            }
            else
            {
                _v.ItemsTdc = 0;
                _v.ItemsTac = length;
                graph.Add(_rdDt);
            }
            // Must come before Execute, because the readers take their offset and item counts from
            // the linked vars.
            _v.UpdateForkyVars();

            await graph.Execute(cancellationToken);

            // Any reader failure aborts the run: all buffers are returned and the reported window
            // is zeroed.
            var errors = new List<Exception>();
            if (_rdX.Error.Value != null) errors.Add(_rdX.Error.Value);
            if (_rdY.Error.Value != null) errors.Add(_rdY.Error.Value);
            if (_rdDt.Error.Value != null) errors.Add(_rdDt.Error.Value);
            if (_rdStart.Error.Value != null) errors.Add(_rdStart.Error.Value);
            if (_rdStop.Error.Value != null) errors.Add(_rdStop.Error.Value);
            if (errors.Count > 0)
            {
                Error.Value = new AggregateException(errors);
                _rdX.Data.Return();
                _rdY.Data.Return();
                _rdStart.Data.Return();
                _rdStop.Data.Return();
                _rdDt.Data.Return();
                DeltaT.Return();
                Offset.Value = TimeSpan.Zero;
                Duration.Value = TimeSpan.Zero;
                return;
            }

            // The photon count comes from the X buffer; the start/stop or dt buffers were read
            // with the same item count.
            var nphot = _rdX.Data.Length;
            DeltaT.Rent(nphot);
            var deltaT = DeltaT.Value.Span;
            if (hasTdc)
            {
                var start = _rdStart.Data.Value.Span;
                var stop = _rdStop.Data.Value.Span;
                for (int i = 0; i < nphot; ++i)
                {
                    // Arrival time is stop minus start, since the stop follows the start; the cast
                    // keeps the low 32 bits of the 64-bit difference.
                    deltaT[i] = (uint)(stop[i] - start[i]);
                }
            }
            else
            {
                var dt = _rdDt.Data.Value.Span;
                for (int i = 0; i < nphot; ++i)
                {
                    // The 16-bit dt values are widened into the 32-bit output.
                    deltaT[i] = dt[i];
                }
            }

            // The X and Y buffers are handed on to the outputs; the timing buffers are no longer
            // needed once DeltaT is filled.
            _rdX.Data.Move(X);
            _rdY.Data.Move(Y);
            _rdStart.Data.Return();
            _rdStop.Data.Return();
            _rdDt.Data.Return();
            // Reports the clamped window, so in the example above Duration is 6 ms rather than 10
            // ms.
            Offset.Value = TimeSpan.FromMilliseconds(msA);
            Duration.Value = TimeSpan.FromMilliseconds(msB) - Offset.Value;
            Offset.Touch();
            Duration.Touch();
        }

        /// <summary>
        /// Intersects closed ranges, each given with its ends in either order, starting from the
        /// first range. Example: (100, 300), (0, 250), (0, 400) give (100, 250); (500, 600), (0,
        /// 250) leave i at 500 above n at 250 and return (-1, -1). An empty argument list throws at
        /// ranges[0].
        /// </summary>
        internal static (long, long) MinRange(params (long, long)[] ranges)
        {
            var (i, n) = ranges[0];
            foreach ((var a, var b) in ranges)
            {
                var min = Math.Min(a, b);
                var max = Math.Max(a, b);
                i = Math.Max(i, min);
                n = Math.Min(n, max);
            }
            return (i <= n) ? (i, n) : (-1, -1);
        }

        /// <summary>
        /// Defines no RunIfNeeded; it only holds the pointers the readers feed.
        /// </summary>
        private class Drain : ForkyBot
        {
            public ForkyPtr<ushort> X { get; init; } = new();
            public ForkyPtr<ushort> Y { get; init; } = new();
            public ForkyPtr<ushort> Dt { get; init; } = new();
            public ForkyPtr<ulong> Start { get; init; } = new();
            public ForkyPtr<ulong> Stop { get; init; } = new();
        }

        /// <summary>
        /// The plain fields are the values RunIfNeeded sets; each has a ForkyVar twin that the
        /// fluent methods below link to reader parameters.
        /// </summary>
        [ForkyAutoVar]
        private class Vars
        {
            public long Offset;
            public int ItemsXY;
            public int ItemsTac;
            public int ItemsTdc;

            /// <summary>
            /// Dataset paths inside the measurement file; the start/stop and dt layouts are told
            /// apart only by which of these datasets the file contains.
            /// </summary>
            public readonly string DsX = "/photons/x";
            public readonly string DsY = "/photons/y";
            public readonly string DsDt = "/photons/dt";
            public readonly string DsStart = "/start/time";
            public readonly string DsStop = "/stop/time";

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
            /// Copies every field into its var in one step and returns this, so it can end a fluent
            /// chain.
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
            /// Each of these methods links its var to every given target and returns this for
            /// chaining.
            /// </summary>
            public Vars Offset_(params ForkyRef<long>[] targetOffset)
            {
                foreach (var t in targetOffset)
                {
                    OffsetVar.Link(t);
                }
                return this;
            }

            public Vars ItemsXY_(params ForkyRef<int>[] targetItemsXY)
            {
                foreach (var t in targetItemsXY)
                {
                    ItemsXYVar.Link(t);
                }
                return this;
            }

            public Vars ItemsTac_(params ForkyRef<int>[] targetItemsTac)
            {
                foreach (var t in targetItemsTac)
                {
                    ItemsTacVar.Link(t);
                }
                return this;
            }

            public Vars ItemsTdc_(params ForkyRef<int>[] targetItemsTdc)
            {
                foreach (var t in targetItemsTdc)
                {
                    ItemsTdcVar.Link(t);
                }
                return this;
            }

            public Vars DsX_(params ForkyRef<string>[] targetDsX)
            {
                foreach (var t in targetDsX)
                {
                    DsXVar.Link(t);
                }
                return this;
            }

            public Vars DsY_(params ForkyRef<string>[] targetDsY)
            {
                foreach (var t in targetDsY)
                {
                    DsYVar.Link(t);
                }
                return this;
            }

            public Vars DsDt_(params ForkyRef<string>[] targetDsDt)
            {
                foreach (var t in targetDsDt)
                {
                    DsDtVar.Link(t);
                }
                return this;
            }

            public Vars DsStart_(params ForkyRef<string>[] targetDsStart)
            {
                foreach (var t in targetDsStart)
                {
                    DsStartVar.Link(t);
                }
                return this;
            }

            public Vars DsStop_(params ForkyRef<string>[] targetDsStop)
            {
                foreach (var t in targetDsStop)
                {
                    DsStopVar.Link(t);
                }
                return this;
            }
        }
    }
}
