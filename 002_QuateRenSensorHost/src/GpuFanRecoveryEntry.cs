namespace QuateRen.SensorHost;

/// <summary>
/// One GPU adapter's recovery state, with a free-text detail.
/// </summary>
internal sealed record GpuFanRecoveryEntry(string Adapter, string State, string Detail);
