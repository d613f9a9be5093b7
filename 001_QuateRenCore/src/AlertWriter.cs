/*
 * Builds a pipe-separated alert line of state, UTC timestamp, upper-cased metric and reason, and
 * passes it to an atomic file write.
 */
namespace QuateRen.Core;

public static class AlertWriter
{
    public static void Write(string metric, string state, string reason, string? stateId = null)
    {
        var payload = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{state}|{DateTime.UtcNow:o}|{metric.ToUpperInvariant()}|{reason}");
        // Without a stateId, the metric name picks the alert file.
        AtomicFile.TryWriteAllText(CrystalPaths.Alert(stateId ?? metric), payload);
    }
}
