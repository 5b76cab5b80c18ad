/*
 * Reads the millisecond index dataset through an inner D7ReadBot<ulong>, using the file reader
 * linked via D7FileReaderRef. On success it moves the data into MsIndex and sets Duration from the
 * entry count. On failure it passes the reader's error on and returns MsIndex. The constructor
 * ties the inner reader's Offset, Items and DatasetName to the ReaderArgs vars and then writes
 * their defaults.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Base.D7;
using Dravario.Base.D7.Bots;
using Dravario.Base.Forky;

namespace Dravario.FLIM.Bots;

public class MsIndexReaderBot : ForkyBot
{
    public ForkyRef<D7FileReader> D7FileReaderRef { get; init; } = new();
    public ForkyMem<ulong> MsIndex { get; init; } = new();
    public ForkyVar<TimeSpan> Duration { get; init; } = new();
    
    private readonly D7ReadBot<ulong> _reader = new();
    private ReaderArgs _readerArgs = new();

    public MsIndexReaderBot()
    {
        _readerArgs
            .Offset_(_reader.Offset)
            .Items_(_reader.Items)
            .DatasetName_(_reader.DatasetName)
            .UpdateForkyVars();
    }

    protected override async Task RunIfNeeded(CancellationToken cancellationToken = default)
    {
        // The link is redone on every run so the current D7FileReaderRef target is used. If the
        // target is null, the inner reader stays unlinked.
        _reader.FileReader.Unlink();
        D7FileReaderRef.Target?.Link(_reader.FileReader);

        // Duration is reset first so a failed read leaves it at zero.
        Duration.Value = TimeSpan.Zero;
        
        await _reader.RunAsync(cancellationToken);

        // On error, MsIndex is returned and left without data from this run.
        if (_reader.Error.Value != null)
        {
            Error.Value = _reader.Error;
            MsIndex.Return();
            return;
        }
        
        _reader.Data.Move(MsIndex);
        // Each entry counts as one millisecond, so 5000 entries give a duration of 5 s.
        Duration.Value = TimeSpan.FromMilliseconds(MsIndex.Length);
    }

    [ForkyAutoVar]
    private class ReaderArgs
    {
        public readonly long Offset;
        public readonly int Items = -1;
        public readonly string DatasetName = "/photons/ms";

        public ForkyVar<long> OffsetVar { get; init; } = new();
        public ForkyVar<int> ItemsVar { get; init; } = new();
        public ForkyVar<string> DatasetNameVar { get; init; } = new();

        /// <summary>
        /// Copies the readonly defaults into the vars. In the constructor this runs after the Link
        /// calls.
        /// </summary>
        public ReaderArgs UpdateForkyVars()
        {
            OffsetVar.Value = Offset;
            ItemsVar.Value = Items;
            DatasetNameVar.Value = DatasetName;
            return this;
        }

        /// <summary>
        /// Every target given is linked to the same OffsetVar. The method returns this so calls can
        /// be chained.
        /// </summary>
        public ReaderArgs Offset_(params ForkyRef<long>[] targetOffset)
        {
            foreach (var target in targetOffset)
                OffsetVar.Link(target);
            return this;
        }

        public ReaderArgs Items_(params ForkyRef<int>[] targetItems)
        {
            foreach (var target in targetItems)
                ItemsVar.Link(target);
            return this;
        }

        public ReaderArgs DatasetName_(params ForkyRef<string>[] targetDatasetName)
        {
            foreach (var target in targetDatasetName)
                DatasetNameVar.Link(target);
            return this;
        }
    }
}
