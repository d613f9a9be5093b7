using System.Text.Json;
using System.Text.RegularExpressions;
using QuateRen.Core;

namespace QuateRen.SensorHost;

/// <summary>Conservative CPU model knowledge used only to create an unavailable capability.
/// It never authorizes a benchmark by itself; an AMD calibration must be measured on hardware.</summary>
internal static partial class CpuThermalCapability
{
    /// <summary>
    /// Tier and Model are compared separately, so "9 5600X" never matches the tier 5 row.
    /// </summary>
    private sealed record Specification(string Tier, string Model, double Maximum, string Url);

    /// <summary>
    /// Only exact models listed here get a limit. An unlisted model returns null and never a nearby
    /// value.
    /// </summary>
    private static readonly Specification[] Specifications =
    [
        new("9", "9950X", 95, "https://www.amd.com/en/products/processors/desktops/ryzen/9000-series/amd-ryzen-9-9950x.html"),
        new("7", "9800X3D", 95, "https://www.amd.com/en/products/processors/desktops/ryzen/9000-series/amd-ryzen-7-9800x3d.html"),
        new("9", "7950X", 95, "https://www.amd.com/en/products/processors/desktops/ryzen/7000-series/amd-ryzen-9-7950x.html"),
        new("7", "7800X3D", 89, "https://www.amd.com/en/products/processors/desktops/ryzen/7000-series/amd-ryzen-7-7800x3d.html"),
        new("7", "5800XT", 90, "https://www.amd.com/en/products/processors/desktops/ryzen/5000-series/amd-ryzen-7-5800xt.html"),
        new("7", "5700G", 95, "https://www.amd.com/en/support/downloads/drivers.html/processors/ryzen/ryzen-5000-series/amd-ryzen-7-5700g.html"),
        new("5", "5600X", 95, "https://www.amd.com/en/products/processors/desktops/ryzen/5000-series/amd-ryzen-5-5600x.html"),
        new("5", "3600", 95, "https://www.amd.com/en/support/downloads/drivers.html/processors/ryzen/ryzen-3000-series/amd-ryzen-5-3600.html"),
    ];

    /// <summary>
    /// Anchored at both ends, with the suffix capped at four characters. Only one of two fixed
    /// trailers may follow, so extra words make the whole name fail.
    /// </summary>
    [GeneratedRegex(
        @"^(?:AMD\s+)?Ryzen(?:\(TM\)|™)?\s+([3579])\s+([0-9]{4}[A-Z0-9]{0,4})(?:\s+(?:[0-9]+-Core Processor|with Radeon Graphics))?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ExactRyzenName();

    /// <summary>Returns a specification column only for an exact, unambiguous Ryzen model.
    /// Family/code-name inference is intentionally separate and insufficient for a benchmark cutoff;
    /// for example the 5600X is Tjmax 95 °C while the ostensibly identical 5800XT is Tjmax 90 °C,
    /// and the 5600XT has no comparable published specification.</summary>
    internal static CpuThermalLimitInfo? Published(string hardwareName)
    {
        // The length cap bounds regex work on collector-supplied text. Null and oversized names
        // give no limit.
        if (hardwareName is null || hardwareName.Length > 180)
            return null;
        // The complete normalized model name must be one of these forms. A bounded complete-name
        // match rejects a superficially similar alphanumeric suffix while still accepting the
        // product identity regardless of ordinary trademark spelling or letter case.
        var match = ExactRyzenName().Match(hardwareName.Trim());
        if (!match.Success)
            return null;
        // This needs both the tier and the model, compared without case. If a duplicate table row
        // were ever added, SingleOrDefault would throw here instead of picking one.
        var matched = Specifications.SingleOrDefault(s =>
            s.Tier == match.Groups[1].Value &&
            s.Model.Equals(match.Groups[2].Value, StringComparison.OrdinalIgnoreCase));
        // The identifier is left empty because a specification belongs to no device. Apply fills
        // it in when it binds the result to a CPU.
        return matched is null
            ? null
            : new CpuThermalLimitInfo("", "Ryzen " + matched.Tier + " " + matched.Model,
                matched.Maximum, matched.Maximum, "manufacturer-specification", matched.Url);
    }

    /// <summary>
    /// Turns provider metadata into a capability only when the source is "hardware-register" and
    /// both numbers parse with invariant culture. The pair must also pass the benchmark policy,
    /// which the checks show rejects NaN and an effective value above the maximum.
    /// </summary>
    internal static CpuThermalLimitInfo? FromProperties(
        string id, string name, IDictionary<string, string> properties)
    {
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name) ||
            !properties.TryGetValue("ccoCpuLimitSource", out var source) ||
            source != "hardware-register" ||
            !properties.TryGetValue("ccoCpuMaximumC", out var maximum) ||
            !properties.TryGetValue("ccoCpuEffectiveMaximumC", out var effective) ||
            !double.TryParse(maximum, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var maximumC) ||
            !double.TryParse(effective, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var effectiveC) ||
            CpuBenchmarkThermalPolicy.OperatingLimit(maximumC, effectiveC, source) is null)
        {
            return null;
        }
        return new CpuThermalLimitInfo(id, name, maximumC, effectiveC, source,
            "Intel temperature target and configured thermal offset");
    }

    /// <summary>Applies only one hardware-proven limit. The optional matching specification may fix
    /// stale bundled model aliases but cannot authorize a Ryzen benchmark without a measured
    /// calibration. Multiple CPU sockets are refused rather than collapsed under the safest limit.</summary>
    internal static void Apply(
        CpuConvenience cpu,
        IReadOnlyList<RawSensor> sensors,
        IReadOnlyList<CpuThermalLimitInfo> capabilities)
    {
        // The previous result is cleared first, so every early return below leaves the CPU with no
        // limit instead of a stale one.
        cpu.ThermalLimit = null;
        cpu.TjMaxC = null;
        cpu.TjMaxSource = null;

        var nodes = sensors.Where(s => s.HardwareType == "Cpu")
            .GroupBy(s => s.HardwareIdentifier, StringComparer.Ordinal).ToArray();
        // Anything other than exactly one CPU hardware node is refused, including none, a second
        // socket or a blank identifier.
        if (nodes.Length != 1 || string.IsNullOrWhiteSpace(nodes[0].Key))
            return;

        var models = nodes[0].Select(s => s.HardwareName).Distinct(StringComparer.Ordinal).ToArray();
        // All sensors on the node must report the same single model name.
        if (models is not [{ } model] || string.IsNullOrWhiteSpace(model))
            return;
        // At least one temperature in (0, 150] is required. A null reading, which means a failed
        // update, blocks the limit.
        if (!nodes[0].Any(s => s.SensorType == "Temperature" && s.Value is > 0 and <= 150))
            return;

        // Every collector layer must name the same single CPU and model. A capability without
        // a current bounded temperature reading is not published as evidence.
        var identifier = nodes[0].Key;
        // Two records for the same identifier fall through both branches, so duplicates never pick
        // one silently.
        var boundTo = capabilities.Where(c => c.HardwareIdentifier == identifier).ToArray();
        CpuThermalLimitInfo? limit = null;
        // A register capability must match the node's model and pass the policy again.
        if (boundTo is [{ } candidate] && candidate.Model == model &&
            candidate.Source == "hardware-register" &&
            CpuBenchmarkThermalPolicy.OperatingLimit(
                candidate.MaximumC, candidate.EffectiveMaximumC, candidate.Source) is not null)
        {
            limit = candidate;
        }
        else if (boundTo.Length == 0 && Published(model) is { } published)
        {
            limit = published with { HardwareIdentifier = identifier, Model = model };
        }
        if (limit is null)
            return;

        cpu.ThermalLimit = limit;
        cpu.TjMaxC = limit.MaximumC;
        cpu.TjMaxSource = limit.Source == "hardware-register" ? CpuThermalLimits.SourceSensor
                          : "specification";
    }
}
