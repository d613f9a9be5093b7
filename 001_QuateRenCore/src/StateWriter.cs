using System.Text.Encodings.Web;
using System.Text.Json;

namespace QuateRen.Core;

/// <summary>
/// Writes a metric's current state as a JSON file and, unless told not to, feeds the parsed
/// headline into the metric's history.
/// </summary>
public static class StateWriter
{
    // Relaxed escaping keeps em-dash and other non-ASCII output human-readable.
    // Metadata-mode source-gen context is shared process-wide so there is no
    // per-call JsonSerializerOptions cache and no reflection.
    private static readonly RuntimeJsonContext Serializer = new(new JsonSerializerOptions
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    });

    public static void Write(string metric, string headline, string chip, string? stateId = null, bool feedHistory = true)
    {
        var state = new OrbState(metric.ToUpperInvariant(), headline, chip, DateTime.UtcNow.Ticks);
        // The file is keyed by stateId when given, so several states can share one metric name
        // without overwriting each other.
        var path = CrystalPaths.State(stateId ?? metric);
        var json = JsonSerializer.Serialize(state, Serializer.OrbState);

        AtomicFile.QueueWrite(path, json);
        if (feedHistory)
            MetricHistory.Push(state.Metric, MetricHistory.ParseHeadline(headline));
    }
}
