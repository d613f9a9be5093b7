namespace QuateRen.SensorHost;

/// <summary>Immutable physical-adapter key used to merge independent AMD providers.</summary>
public sealed record PhysicalAdapterIdentity(
    string StableId,
    int? AdlAdapterIndex,
    string? PnpId,
    int? PciBus,
    int? PciDevice,
    int? PciFunction);

/// <summary>One raw sensor paired with provider-confirmed physical adapter identity.</summary>
public sealed record ProviderReading(RawSensor Sensor, PhysicalAdapterIdentity? Adapter);

/// <summary>One moment of readings from a single telemetry provider.</summary>
public sealed class TelemetryProviderSnapshot
{
    /// <summary>
    /// Provider name such as "lhm"; GeneratedAtUtc is read by the merger for its freshness window,
    /// and DateTime.MinValue counts as never stamped.
    /// </summary>
    public string Provider { get; init; } = "";
    public DateTime GeneratedAtUtc { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Both lists start empty, so consumers need no null checks.
    /// </summary>
    public List<ProviderReading> Readings { get; init; } = new();
    public List<CpuThermalLimitInfo> CpuThermalLimits { get; init; } = new();
}
