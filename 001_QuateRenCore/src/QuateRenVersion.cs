/*
 * Holds fixed product and sensor-task names, the Program Files folders for the protected sensor
 * host and launcher, and the build's version strings. IsProtectedSensorHostPath and
 * IsProtectedSensorLauncherPath both call one shared check, which accepts a path only when it
 * names the expected executable exactly one version folder below its root. The version properties
 * are read once from the assembly's informational version attribute.
 */
namespace QuateRen.Core;

using System.Reflection;

// Product identity, sensor-task names and the build version.
public static class QuateRenVersion
{
    public const string DisplayName = "QuateRen Orbs";
    public const string ProductName = "QuateRen";
    public const string SensorTaskName = "QuateRen Sensor Bridge";
    public const string SensorTaskPath = "\\QuateRen\\";
    public const string EnhancedSensorModeArgument = "--mode=enhanced";
    public const string EnhancedSensorLauncherArgument = "--run-enhanced-host";
    public const string EnhancedSensorLauncherHostOption = "--host";

    // Protected hosts live in version directories below Program Files, never
    // below a user-writable location.
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static string EnhancedSensorHostRoot
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        DisplayName, "SensorHost");

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static string EnhancedSensorLauncherRoot
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        DisplayName, "SensorLauncher");

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static bool IsProtectedSensorHostPath(string candidate)
        => IsProtectedVersionedExecutable(candidate, EnhancedSensorHostRoot, "QuateRenSensorHost.exe");

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static bool IsProtectedSensorLauncherPath(string candidate)
        => IsProtectedVersionedExecutable(candidate, EnhancedSensorLauncherRoot, "QuateRenSensorLauncher.exe");

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool IsProtectedVersionedExecutable(string candidate, string rootPath, string executableName)
    {
        if (string.IsNullOrWhiteSpace(candidate))
            return false;

        try
        {
            // The root is trimmed and then given exactly one separator, so a sibling folder whose
            // name merely begins with the root name fails the prefix test.
            var root = Path.GetFullPath(rootPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var requiredPrefix = root + Path.DirectorySeparatorChar;
            // Trailing separators are trimmed so that a candidate ending in a slash is still
            // judged by its last name segment.
            var full = Path.GetFullPath(candidate)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!full.StartsWith(requiredPrefix, StringComparison.OrdinalIgnoreCase))
                return false;

            // Exact file name, exactly one version directory below the root.
            if (!string.Equals(Path.GetFileName(full), executableName, StringComparison.OrdinalIgnoreCase))
                return false;

            var parent = Path.GetDirectoryName(full);
            // The grandparent must equal the root: Root\1.2\QuateRenSensorHost.exe passes,
            // while a file directly in the root or two levels down fails.
            return parent is not null
                && string.Equals(Path.GetDirectoryName(parent)?.TrimEnd(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // Any failure while resolving or comparing paths, such as a malformed candidate,
            // counts as not protected instead of propagating.
            return false;
        }
    }

    /// <summary>
    /// Takes the text after the first '+' in Full, so "1.2.0+abc" gives "abc". It returns empty
    /// when there is no '+', when '+' is the first character, or when nothing follows it.
    /// </summary>
    static string ReadSourceRevision()
    {
        var full = Full;
        var separator = full.IndexOf('+');
        return separator > 0 && separator + 1 < full.Length
            ? full[(separator + 1)..] : string.Empty;
    }

    static string ReadInformationalVersion() => ReadInformationalVersion(trim: true);

    static string ReadInformationalVersion(bool trim)
    {
        var version = typeof(QuateRenVersion).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // A missing or blank attribute gives "UNVERSIONED" for both the short and full forms, so
        // SourceRevision is then empty.
        if (string.IsNullOrWhiteSpace(version))
            return "UNVERSIONED";

        if (!trim)
            return version;

        // Everything after '+' is the source revision; the short build label
        // drops it.
        var separator = version.IndexOf('+');
        // A '+' at index 0 keeps the whole string; otherwise "1.2.0+abc" becomes "1.2.0".
        return separator > 0 ? version[..separator] : version;
    }

    public static string Current { get; } = ReadInformationalVersion();

    public static string Full { get; } = ReadInformationalVersion(trim: false);

    /// <summary>
    /// Static initializers run in the order they are written, so Full is already set when this
    /// reads it. Declaring this before Full would make ReadSourceRevision call IndexOf on null.
    /// </summary>
    public static string SourceRevision { get; } = ReadSourceRevision();

    public const int PortMajorSeries = 1;
    public const int PowerShellMajorSeries = 0;
}
