/*
 * Shapes the JSON the AMD worker writes for a poll or a failed startup, with one sample per GPU
 * carrying optional metric values.
 */
using System.Collections.Generic;

namespace QuateRen.SensorHost;

internal sealed class AmdWorkerResponse
{
    public string GeneratedAtUtc { get; set; } = "";
    public string? AdlxVersion { get; set; }
    public string? Error { get; set; }
    public string? ErrorKind { get; set; }
    public bool DisableForSession { get; set; }
    public List<AmdGpuSample> Gpus { get; set; } = new();
}

internal sealed class AmdGpuSample
{
    public string? Name { get; set; }
    public string? PnpId { get; set; }
    /// <summary>
    /// −1 means no ADL index, and PhysicalAdapterId then accepts the row only if
    /// PciIdentityFromWindows is set.
    /// </summary>
    public int AdlAdapterIndex { get; set; } = -1;
    public int GpuType { get; set; }
    public bool PciIdentityFromWindows { get; set; }
    /// <summary>
    /// Flags that excuse missing readings in the live coverage check.
    /// </summary>
    public AmdMetric UnsupportedMetrics { get; set; }
    /// <summary>
    /// The −1 defaults fail PhysicalAdapterId's range checks, so rows lacking a PCI location are
    /// rejected.
    /// </summary>
    public int PciBus { get; set; } = -1;
    public int PciDevice { get; set; } = -1;
    public int PciFunction { get; set; } = -1;
    public double? CoreLoadPercent { get; set; }
    public double? CoreTempC { get; set; }
    public double? HotspotTempC { get; set; }
    public double? MemoryTempC { get; set; }
    public double? CoreClockMHz { get; set; }
    public double? MemoryClockMHz { get; set; }
    public double? PowerW { get; set; }
    public double? BoardPowerW { get; set; }
    public double? FanRpm { get; set; }
    public double? VramUsedMB { get; set; }
    public double? VramTotalMB { get; set; }
    public double? VoltageV { get; set; }
}
