// Stand-in for the maker's D7 read bot: reads Items items (-1 = to the end) of one dataset from
// Offset into Data.
using Dravario.Base.Forky;

namespace Dravario.Base.D7.Bots;

public class D7ReadBot<T> : ForkyBot where T : unmanaged
{
    public ForkyRef<D7FileReader> FileReader { get; init; } = new();
    public ForkyRef<long> Offset { get; init; } = new();
    public ForkyRef<int> Items { get; init; } = new();
    public ForkyRef<string> DatasetName { get; init; } = new();

    public ForkyMem<T> Data { get; init; } = new();

    protected override Task RunIfNeeded(CancellationToken cancellationToken = default)
    {
        Error.Value = null;
        var reader = FileReader.Value;
        if (reader == null)
        {
            Data.Return();
            return Task.CompletedTask;
        }

        var items = Items.Value >= 0
            ? Items.Value
            : (int)(reader.Datasets[DatasetName.Value].Items - Offset.Value);
        Data.Rent(items);
        reader.Read(DatasetName.Value, Offset.Value, Data.Value);
        Data.Touch();
        return Task.CompletedTask;
    }
}
