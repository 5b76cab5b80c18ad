using System.Reflection;

namespace LINTag_Capture.Auxiliary;

/// <summary>What the build wrote into the assembly: version, git branch and commit, build time.</summary>
public static class BuildInfo
{
    private static readonly Assembly Assembly = typeof(BuildInfo).Assembly;

    public static string Version => Assembly.GetName().Version?.ToString() ?? "--";
    public static string Branch => Metadata("GitBranch");
    public static string Hash => Metadata("GitHash");
    public static string Time => Metadata("BuildTime");

    private static string Metadata(string key) =>
        Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value is { Length: > 0 } v ? v : "--";
}
