// Stand-in for the maker's D7 reader: a .photons file is an HDF5 file of named one-dimensional
// datasets (/photons/x, /photons/ms, ...). The reading is handed on to PureHDF.
using PureHDF;
using PureHDF.Selections;
using PureHDF.VOL.Native;

namespace Dravario.Base.D7;

/// <summary>One dataset of the file: its full name and its number of items.</summary>
public record D7Dataset(string Name, long Items);

public class D7FileReader : IDisposable
{
    private readonly NativeFile _file;
    private readonly object _lock = new();

    /// <summary>
    /// Opens the file and lists its datasets; the two further strings are not used by this
    /// stand-in.
    /// </summary>
    public D7FileReader(string filename, string group, string options)
    {
        Filename = filename;
        _file = H5File.OpenRead(filename);
        var datasets = new Dictionary<string, D7Dataset>();
        Collect(_file, "", datasets);
        Datasets = datasets;
    }

    public string Filename { get; }

    public IReadOnlyDictionary<string, D7Dataset> Datasets { get; }

    private static void Collect(IH5Group group, string path, Dictionary<string, D7Dataset> datasets)
    {
        foreach (var child in group.Children())
        {
            var name = $"{path}/{child.Name}";
            switch (child)
            {
                case IH5Group g:
                    Collect(g, name, datasets);
                    break;
                case IH5Dataset d:
                    var dims = d.Space.Dimensions;
                    datasets[name] = new D7Dataset(name, dims.Length == 0 ? 1 : (long)dims[0]);
                    break;
            }
        }
    }

    /// <summary>Reads destination.Length items of the dataset, starting at item offset.</summary>
    public void Read<T>(string name, long offset, Memory<T> destination) where T : unmanaged
    {
        if (destination.Length == 0) return;
        lock (_lock)
        {
            var dataset = (NativeDataset)_file.Dataset(name);
            dataset.Read(destination.Span, new HyperslabSelection((ulong)offset, (ulong)destination.Length));
        }
    }

    public T[] ReadT<T>(string name, long offset, int count) where T : unmanaged
    {
        var result = new T[count];
        Read<T>(name, offset, result);
        return result;
    }

    public void Dispose() => _file.Dispose();
}
