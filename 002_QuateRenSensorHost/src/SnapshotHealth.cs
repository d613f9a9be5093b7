/*
 * Judges one tick's sensor readings: the tick is healthy once any sensor holds a finite value,
 * otherwise it gets an error where active hardware update failures outrank the empty-list and
 * no-usable-value cases.
 */
namespace QuateRen.SensorHost;

internal readonly record struct SnapshotHealthResult(bool Ok, SnapshotError? Error);

internal static class SnapshotHealth
{
    /// <summary>
    /// Example: rows holding NaN and null with one active failure give hardware-updates-failed;
    /// with no failures, no-usable-sensors; an empty list with no failures, no-sensors.
    /// </summary>
    internal static SnapshotHealthResult Evaluate(
        IReadOnlyList<RawSensor> sensors,
        IReadOnlyList<HardwareUpdateFailure> activeUpdateFailures) =>
        sensors.Any(static sensor => sensor.Value is { } value && float.IsFinite(value))
            ? new SnapshotHealthResult(true, null)
            : activeUpdateFailures.Count > 0
                ? new SnapshotHealthResult(false, new SnapshotError
                {
                    Code = "hardware-updates-failed",
                    Message = "Hardware updates failed and produced no usable current sensor values this tick",
                })
                : new SnapshotHealthResult(false, new SnapshotError
                {
                    Code = sensors.Count == 0 ? "no-sensors" : "no-usable-sensors",
                    Message = sensors.Count == 0
                        ? "No sensor rows were returned this tick"
                        : "Sensor rows were returned but none contained a usable current value",
                });
}
