/*
 * Immutable snapshot that Poll returns and Apply consumes.
 */
namespace QuateRen.SensorHost;

internal sealed record WindowsStorageSample(
    IReadOnlyDictionary<int, DiskActivity> Activity,
    IReadOnlyDictionary<int, DiskHealthReading> Health,
    IReadOnlyList<DiskReaderStatus> Status);
