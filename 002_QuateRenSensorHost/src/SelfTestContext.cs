namespace QuateRen.SensorHost.Sensors;

/// <summary>The telemetry self-test's shared state: its tallies, clock and the GPU fixtures its checks compare against.</summary>
internal sealed class SelfTestContext
{
    internal int passed, failed;
    internal DateTime now;
    internal GpuConvenience TargetGpu = null!;
    internal PhysicalAdapterIdentity TargetAdapter = null!;
    internal TelemetryProviderSnapshot fallbackBase = null!;
    internal bool updateFailureRecorded;

    internal void Report(string name, bool ok)
    {
        Console.WriteLine((ok ? "PASS " : "FAIL ") + name);
        if (ok) passed++; else failed++;
    }

    internal bool IsTargetGpuSensor(RawSensor sensor) => sensor.HardwareIdentifier == TargetGpu.HardwareIdentifier;

    internal bool IsTargetAdapterSensor(RawSensor sensor) => sensor.HardwareIdentifier == TargetAdapter.StableId;

    /// <summary>The discrete GPU's package power after merging <paramref name="amd"/> into the fallback baseline.</summary>
    internal float? ReadTargetPower(TelemetryProviderSnapshot amd) => TelemetryMerger.Merge(fallbackBase, amd, now)
        .First(s => s.HardwareName == "AMD Radeon RX 9070 XT" && s.SensorType == "Power" && s.SensorName == "GPU Package").Value;

    internal void OnUpdateFailed(Exception error) => updateFailureRecorded = true;
}
