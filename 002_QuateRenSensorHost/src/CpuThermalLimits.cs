using System.Text.Json;
using System.Text.Json.Serialization;
using QuateRen.Core;

namespace QuateRen.SensorHost;

public static class CpuThermalLimits
{
    /// <summary>The limit was observed from Intel's per-core PROCHOT register and configured
    /// TjMax offset, then checked against the display sensor's own calibration.</summary>
    public const string SourceSensor = "sensor";
    /// <summary>The hardware did not publish a verifiable report; a bundled value is a baseline
    /// model specification and is never sufficient to authorize a benchmark cutoff alone.</summary>
    public const string SourceFamily = "family";

    /// <summary>
    /// Returns null for any name that is not an exact listed model.
    /// </summary>
    public static double? TjMaxFor(string hardwareName) => CpuThermalCapability.Published(hardwareName)?.MaximumC;

    /// <summary>
    /// Returns the normalized "Ryzen tier model" string from the table, not the input name.
    /// </summary>
    public static string? FamilyFor(string hardwareName) => CpuThermalCapability.Published(hardwareName)?.Model;
}
