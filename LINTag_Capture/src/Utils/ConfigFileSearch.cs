namespace LINTag_Capture.Utils;

public static class ConfigFileSearch
{
    /// <summary>
    /// The first of names found in the start folder (null: the program's folder) or in one of the
    /// levelsUp folders above it, nearest first; null when none is found.
    /// </summary>
    public static string? Find(IEnumerable<string> names, string? startFolder, int levelsUp)
    {
        var folder = new DirectoryInfo(startFolder ?? AppContext.BaseDirectory);
        for (var level = 0; folder != null && level <= levelsUp; level++, folder = folder.Parent)
        {
            foreach (var name in names)
            {
                var path = Path.Combine(folder.FullName, name);
                if (File.Exists(path)) return path;
            }
        }
        return null;
    }
}
