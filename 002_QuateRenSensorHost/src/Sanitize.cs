using System.Text.Json;

namespace QuateRen.SensorHost;

/// <summary>
/// Clamps raw readings before they are published: non-finite values and values outside what the
/// sensor type can physically report become null, and each rejected sensor is journaled once per
/// call under its identifier. The journal holds at most 256 rows; later rows share one overflow row.
/// </summary>
internal static class Sanitize
{
    internal const int MaximumJournalRows = 256;
    internal const string OverflowKey = "other|bounded-overflow";

    private static readonly object Gate = new();
    private static readonly Dictionary<string, long> Counts = new(StringComparer.Ordinal);

    /// <summary>Lowest and highest plausible reading per sensor type; unlisted types are only checked for finiteness.</summary>
    private static readonly Dictionary<string, (double Low, double High)> Ranges = new(StringComparer.Ordinal)
    {
        ["Temperature"] = (-60, 250),
        ["Load"] = (0, 100),
        ["Level"] = (0, 100),
        ["Control"] = (0, 100),
        ["Fan"] = (0, 30000),
        ["Clock"] = (0, 20000),
        ["Power"] = (0, 5000),
        ["Voltage"] = (-50, 50),
        ["Data"] = (0, double.MaxValue),
        ["SmallData"] = (0, double.MaxValue),
        ["Throughput"] = (0, double.MaxValue),
    };

    internal static long TotalRejections { get; private set; }

    internal static IReadOnlyDictionary<string, long> RejectionCounts
    {
        get { lock (Gate) return new Dictionary<string, long>(Counts, StringComparer.Ordinal); }
    }

    /// <summary>Cleans the row in place; true when any of Value, Min or Max was dropped.</summary>
    internal static bool ClampRawSensor(RawSensor sensor)
    {
        string? reason = null;
        float? Clean(float? value)
        {
            if (value is not { } v) return null;
            if (!float.IsFinite(v)) { reason ??= "non-finite"; return null; }
            if (Ranges.TryGetValue(sensor.SensorType, out var range) && (v < range.Low || v > range.High))
            { reason ??= "out-of-range"; return null; }
            return v;
        }
        sensor.Value = Clean(sensor.Value);
        sensor.Min = Clean(sensor.Min);
        sensor.Max = Clean(sensor.Max);
        if (reason is null) return false;
        lock (Gate)
        {
            var key = sensor.SensorIdentifier + "|" + reason;
            if (!Counts.ContainsKey(key) && Counts.Count >= MaximumJournalRows - 1) key = OverflowKey;
            Counts[key] = Counts.GetValueOrDefault(key) + 1;
            TotalRejections++;
        }
        return true;
    }

    /// <summary>The rejection journal after <paramref name="seq"/> snapshots; "" when nothing was rejected.</summary>
    internal static string JournalJson(int seq)
    {
        lock (Gate)
        {
            if (TotalRejections == 0) return "";
            return JsonSerializer.Serialize(new
            {
                sequence = seq,
                totalRejections = TotalRejections,
                rejections = Counts.OrderBy(p => p.Key, StringComparer.Ordinal)
                    .ToDictionary(p => p.Key, p => p.Value),
            }, new JsonSerializerOptions { WriteIndented = true });
        }
    }

    /// <summary>A hardware name fit for display: trimmed, control characters removed, else the fallback.</summary>
    internal static string CleanHardwareName(string? name, string fallback)
    {
        var cleaned = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return cleaned.Length == 0 ? fallback : cleaned;
    }
}
