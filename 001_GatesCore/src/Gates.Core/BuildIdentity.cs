/*
 * Reads the version, build id and release channel from attributes of the entry assembly, or of the
 * executing assembly if there is none, and formats them for labels, installer paths and update
 * checks.
 */
using System.Reflection;

namespace Gates.Core;

public static class BuildIdentity
{
    private static Assembly AppAssembly => Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
    /// <summary>
    /// Drops anything after '+', so "1.2.3+abc" becomes "1.2.3", and a missing attribute gives "0".
    /// </summary>
    public static string Version => AppAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        .Split('+')[0] ?? "0";
    public static string BuildID => AppAssembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(item => item.Key == "BuildId")?.Value ?? "development";
    public static string ReleaseChannel => AppAssembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(item => item.Key == "ReleaseChannel")?.Value == "beta" ? "beta" : "stable";
    public static string Current => Label(Version, BuildID);

    public static string Label(string version, string build) => string.Concat("Version ", version, " · Build ", build);
    public static string InstallerPath(string releaseChannel) => releaseChannel == "beta" ? "/download/beta.exe" : "/download/windows.exe";
    /// <summary>
    /// Both values must parse as unsigned numbers and current must be nonzero, so "development" or
    /// 0 never reports an update; "41" against "42" returns true.
    /// </summary>
    public static bool IsUpdateAvailable(string currentBuild, string availableBuild) =>
        ulong.TryParse(currentBuild, out var current) && current > 0 &&
        ulong.TryParse(availableBuild, out var available) && available > current;
}
