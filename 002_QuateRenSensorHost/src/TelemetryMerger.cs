/*
 * Builds one poll's sensor list from a baseline snapshot, overlaid with an AMD provider snapshot
 * only when that snapshot is fresh. Baseline readings are cloned first, so only the copies are
 * changed. AMD readings are grouped by StableId. Baseline readings of the same adapter are
 * retagged with the AMD identity and have matching fields' values overwritten, while AMD fields
 * with no baseline counterpart are appended. AMD values failing Valid are dropped.
 */
namespace QuateRen.SensorHost;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Merges authoritative AMD provider readings into the baseline readings of the same physical adapter.</summary>
public static class TelemetryMerger
{
    public static readonly TimeSpan MaxProviderAge = TimeSpan.FromSeconds(5);

    public static List<RawSensor> Merge(TelemetryProviderSnapshot baseline, TelemetryProviderSnapshot amd, DateTime nowUtc)
    {
        var readings = baseline.Readings.Select(r => new MergedReading(Clone(r.Sensor), r.Adapter)).ToList();
        // The baseline alone is returned when the AMD snapshot is missing, failed or unstamped, is
        // more than 5 s old, or is stamped more than 2 s in the future. Example: a snapshot
        // generated 6 s before nowUtc is ignored.
        if (amd == null || amd.Error != null || amd.GeneratedAtUtc == DateTime.MinValue ||
            nowUtc - amd.GeneratedAtUtc > MaxProviderAge ||
            amd.GeneratedAtUtc - nowUtc > TimeSpan.FromSeconds(2))
            return readings.Select(r => r.Sensor).ToList();

        // AMD readings without an adapter identity are skipped entirely.
        foreach (var group in amd.Readings.Where(r => r.Adapter != null).GroupBy(r => r.Adapter.StableId, StringComparer.Ordinal))
        {
            // The group's first reading supplies the identity and the hardware name used for
            // matching.
            var identity = group.First().Adapter;
            var amdHardwareName = group.First().Sensor.HardwareName;
            // The index-and-name fallback is allowed only when the baseline readings whose name
            // matches carry exactly one distinct ADL index. Example: two identical cards at
            // indexes 0 and 1 give a count of 2, so only StableId matches are used.
            var indexNameFallbackIsUnambiguous = readings
                .Where(r => r.Adapter?.AdlAdapterIndex is not null && SameProductName(r.Sensor.HardwareName, amdHardwareName))
                .Select(r => r.Adapter!.AdlAdapterIndex!.Value)
                .Distinct()
                .Take(2)
                .Count() == 1;
            // Computed once, before anything is appended for this group.
            var matched = readings.Where(r => Matches(r, identity, amdHardwareName, indexNameFallbackIsUnambiguous)).ToList();
            foreach (var current in matched)
            {
                current.Adapter = identity;
                // After retagging, these readings carry a non-empty StableId, so later groups can
                // match them only by that exact id.
                current.Sensor.HardwareIdentifier = identity.StableId;
            }
            foreach (var incoming in group)
            {
                // Invalid values neither overwrite an existing reading nor add a new one.
                if (!Valid(incoming.Sensor)) continue;
                // Fields match by type and name, ignoring case, and the first match wins. Only
                // Value is replaced, so Min and Max keep their baseline values.
                var existing = matched.FirstOrDefault(r => SameField(r.Sensor, incoming.Sensor));
                if (existing is not null) existing.Sensor.Value = incoming.Sensor.Value;
                else
                {
                    var added = new MergedReading(Clone(incoming.Sensor), identity);
                    readings.Add(added);
                    // Added to matched so that a later duplicate field in the same group
                    // overwrites this entry instead of appending again.
                    matched.Add(added);
                }
            }
        }
        return readings.Select(r => r.Sensor).ToList();
    }

    private sealed class MergedReading
    {
        public MergedReading(RawSensor sensor, PhysicalAdapterIdentity? adapter)
        {
            Sensor = sensor;
            Adapter = adapter;
        }

        public RawSensor Sensor { get; }
        public PhysicalAdapterIdentity? Adapter { get; set; }
    }

    private static bool Matches(
        MergedReading baselineReading,
        PhysicalAdapterIdentity amd,
        string amdHardwareName,
        bool indexNameFallbackIsUnambiguous)
    {
        var baseline = baselineReading.Adapter;
        if (baseline is null) return false;
        // A non-empty baseline StableId allows an exact-id match only. An empty one, as the LHM
        // identity has, falls back to index plus product name.
        if (baseline.StableId.Length > 0) return string.Equals(baseline.StableId, amd.StableId, StringComparison.Ordinal);
        return indexNameFallbackIsUnambiguous &&
               baseline.AdlAdapterIndex is { } index &&
               amd.AdlAdapterIndex is { } amdIndex &&
               index == amdIndex &&
               SameProductName(baselineReading.Sensor.HardwareName, amdHardwareName);
    }

    /// <summary>
    /// Names are trimmed and compared ignoring case. A blank name never matches.
    /// </summary>
    private static bool SameProductName(string left, string right) =>
        !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) &&
        string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);

    private static bool SameField(RawSensor left, RawSensor right) =>
        string.Equals(left.SensorType, right.SensorType, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.SensorName, right.SensorName, StringComparison.OrdinalIgnoreCase);

    internal static bool Valid(RawSensor sensor)
    {
        // Unknown sensor types are rejected. Example: a Temperature of 151 fails, while 150
        // passes.
        if (sensor.Value is not { } value || float.IsNaN(value) || float.IsInfinity(value)) return false;
        return sensor.SensorType switch
        {
            "Load" => value is >= 0 and <= 100,
            "Temperature" => value is >= -60 and <= 150,
            "Power" => value is >= 0 and <= 2000,
            "Fan" => value is >= 0 and <= 12000,
            "Clock" => value is >= 0 and <= 10000,
            "SmallData" => value is >= 0 and <= 1_048_576,
            "Voltage" => value is >= 0 and <= 5,
            _ => false,
        };
    }

    /// <summary>
    /// Gives Merge its own objects to change, so the Value and HardwareIdentifier writes stay out
    /// of the input snapshots.
    /// </summary>
    private static RawSensor Clone(RawSensor source) => new()
    {
        HardwareName = source.HardwareName,
        HardwareType = source.HardwareType,
        HardwareIdentifier = source.HardwareIdentifier,
        SensorName = source.SensorName,
        SensorType = source.SensorType,
        SensorIdentifier = source.SensorIdentifier,
        Value = source.Value,
        Min = source.Min,
        Max = source.Max,
    };
}
