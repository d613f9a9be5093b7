using System.Runtime.Versioning;
using System.Security.Principal;

namespace QuateRen.Core;

/// <summary>Windows DACL-protected user-material path contract shared by the UI and service.</summary>
public static class SensorDataPaths
{
    /// <summary>Protected NTFS files are authentic through Windows ACLs, not a static secret key.</summary>
    public const bool UsesProtectedStore = true;
    public const string ProductDirectoryName = "QuateRen Orbs";
    public const string SensorDataDirectoryName = "SensorData";
    public const string SnapshotFileName = "sensors.snapshot.json";
    /// <summary>Field Development is exact fixed material, distinct from authoritative evidence.</summary>
    public const string FieldDevelopmentSnapshotFileName = "sensors.field-development.snapshot.json";
    /// <summary>Optional explicit Development source override.</summary>
    public const string DevelopmentSnapshotEnvVar = "CCO_SENSOR_SNAPSHOT";
    public const string InstallerResultFileName = "bridge-install-result.json";

    [SupportedOSPlatform("windows")]
    public static string CommonDataRoot => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    [SupportedOSPlatform("windows")]
    public static string ProtectedProductDirectory => Path.Combine(CommonDataRoot, ProductDirectoryName);
    [SupportedOSPlatform("windows")]
    public static string ProtectedSensorRoot => Path.Combine(ProtectedProductDirectory, SensorDataDirectoryName);
    [SupportedOSPlatform("windows")]
    public static string SnapshotPath => Path.Combine(ProtectedDataDirectory, SnapshotFileName);
    [SupportedOSPlatform("windows")]
    public static string ProtectedDataDirectory => Path.Combine(ProtectedSensorRoot, CurrentUserSid);
    [SupportedOSPlatform("windows")]
    public static string FieldDevelopmentSnapshotPath => Path.Combine(ProtectedDataDirectory, FieldDevelopmentSnapshotFileName);
    /// <summary>The common root uses no user-name bucket; this SID is the sole authorized partition leaf.</summary>
    [SupportedOSPlatform("windows")]
    public static string CurrentUserSid
    {
        get
        {
            // The identity is disposed as soon as the SID string is read, so each access opens and
            // releases a fresh token.
            using var identity = WindowsIdentity.GetCurrent();
            string? sid = identity.User?.Value;
            // Throwing rather than falling back keeps every protected path under a real SID leaf
            // instead of the shared sensor root.
            return string.IsNullOrWhiteSpace(sid) ? throw new InvalidOperationException("The current Windows user SID is unavailable.") : sid;
        }
    }
    /// <summary>
    /// Rejects any leaf carrying a directory part, so "..\x" or "a\b" cannot resolve outside the
    /// current user's SID directory.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string ProtectedFile(string leaf) => !string.IsNullOrWhiteSpace(leaf) && leaf == Path.GetFileName(leaf) ? Path.Combine(ProtectedDataDirectory, leaf) : throw new ArgumentException("A protected sensor-data leaf must be a file name.", nameof(leaf));
}
