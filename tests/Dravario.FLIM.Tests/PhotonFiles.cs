using PureHDF;

namespace Dravario.FLIM.Tests;

/// <summary>Writes small .photons files (HDF5) for the tests.</summary>
internal static class PhotonFiles
{
    /// <summary>
    /// n photons, ms index with one entry per millisecond (photonsPerMs each); TAC layout unless
    /// tdc, where /start/time and /stop/time replace /photons/dt.
    /// </summary>
    public static string Write(int n, int photonsPerMs, bool tdc = false)
    {
        var x = new ushort[n];
        var y = new ushort[n];
        var dt = new ushort[n];
        for (var i = 0; i < n; i++)
        {
            x[i] = (ushort)(i * 37 % 4096);
            y[i] = (ushort)(i * 91 % 4096);
            dt[i] = (ushort)(i % 500);
        }
        var ms = Enumerable.Range(0, n / photonsPerMs).Select(m => (ulong)(m * photonsPerMs)).ToArray();
        var photons = new H5Group { ["x"] = x, ["y"] = y, ["ms"] = ms };
        var file = new H5File { ["photons"] = photons };
        if (tdc)
        {
            file["start"] = new H5Group { ["time"] = dt.Select(_ => 1000UL).ToArray() };
            file["stop"] = new H5Group { ["time"] = dt.Select(d => 1000UL + d).ToArray() };
        }
        else
        {
            photons["dt"] = dt;
        }
        var path = Path.Combine(Path.GetTempPath(), $"flim-test-{Guid.NewGuid():N}.photons");
        file.Write(path);
        return path;
    }
}
