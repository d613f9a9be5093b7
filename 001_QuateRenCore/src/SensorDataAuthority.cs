/*
 * Carries snapshot validation verdicts and converts capability flags to and from comma-separated
 * wire text. SnapshotAcceptance holds the accept flag, a reason string and optional snapshot
 * metadata. ToWire emits camelCase tokens, and TryParseWire matches them after lowercasing, so
 * ToWire output parses back to the same flags.
 */
using System.Text.Json;

namespace QuateRen.Core;

/// <summary>Immutable decision carrying only the stable validator reason up call layers that do not inspect JSON.</summary>
public sealed record SnapshotAcceptance(bool Accepted, string Reason, SensorSnapshotCapabilities Capabilities = SensorSnapshotCapabilities.None, long? Sequence = null, DateTime? GeneratedAtUtc = null, string? Source = null, int? ProducerPid = null)
{
    /// <summary>
    /// Shared accepted instance with reason "accepted", no capabilities and all metadata left null.
    /// </summary>
    public static SnapshotAcceptance Yes { get; } = new(true, "accepted");
}

/// <summary>Exact Verification assertion mapping; absence remains ungranted and unrelated to driver capabilities.</summary>
public static class SensorCapabilityRequirements
{
    public static bool TryParseWire(string? value, out SensorSnapshotCapabilities capabilities)
    {
        capabilities = SensorSnapshotCapabilities.None;
        // Null, empty or blank text is a valid request for no capabilities. By contrast, ","
        // splits to nothing and returns false at the end.
        if (string.IsNullOrWhiteSpace(value)) return true;
        foreach (string item in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Matching is case-insensitive, so "fanRpm" and "FANRPM" both map to MotherboardFan.
            SensorSnapshotCapabilities mapped = item.ToLowerInvariant() switch
            {
                "cpupackagetemp" => SensorSnapshotCapabilities.CpuPackageTemperature,
                "cpupackagepower" => SensorSnapshotCapabilities.CpuPackagePower,
                "fanrpm" => SensorSnapshotCapabilities.MotherboardFan,
                "storagehealth" => SensorSnapshotCapabilities.StorageHealth,
                "gpu" => SensorSnapshotCapabilities.GpuTemperature,
                "gpupower" => SensorSnapshotCapabilities.GpuPower,
                _ => SensorSnapshotCapabilities.None,
            };
            // A single unknown token fails the whole parse, while a duplicate token just sets the
            // same bit again.
            if (mapped == SensorSnapshotCapabilities.None) return false;
            capabilities |= mapped;
        }
        return capabilities != SensorSnapshotCapabilities.None;
    }

    public static string ToWire(SensorSnapshotCapabilities capabilities)
    {
        // Any bit outside 0x3F throws instead of being dropped. Names follow a fixed order, so
        // GpuPower|CpuPackagePower gives "cpuPackagePower,gpuPower" and None gives an empty
        // string.
        if ((capabilities & ~(SensorSnapshotCapabilities)0x3F) != 0) throw new ArgumentOutOfRangeException(nameof(capabilities));
        var names = new List<string>();
        if (capabilities.HasFlag(SensorSnapshotCapabilities.CpuPackageTemperature)) names.Add("cpuPackageTemp");
        if (capabilities.HasFlag(SensorSnapshotCapabilities.CpuPackagePower)) names.Add("cpuPackagePower");
        if (capabilities.HasFlag(SensorSnapshotCapabilities.MotherboardFan)) names.Add("fanRpm");
        if (capabilities.HasFlag(SensorSnapshotCapabilities.StorageHealth)) names.Add("storageHealth");
        if (capabilities.HasFlag(SensorSnapshotCapabilities.GpuTemperature)) names.Add("gpu");
        if (capabilities.HasFlag(SensorSnapshotCapabilities.GpuPower)) names.Add("gpuPower");
        return string.Join(',', names);
    }

}
