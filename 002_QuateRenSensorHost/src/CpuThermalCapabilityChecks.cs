/*
 * Runs an in-process list of named checks that exercise the register decoding, the
 * model-specification lookup, the property parsing and the Apply binding rules, and returns each
 * check's name with its pass flag. Each check is a lambda that returns true when the code under
 * test behaves as expected. The later Apply checks share one CpuConvenience instance and one
 * register capability built from a property set. That sharing works only because Apply clears the
 * three CPU fields before deciding anything.
 */
using LibreHardwareMonitor.Hardware.Cpu;
using QuateRen.Core;

namespace QuateRen.SensorHost;

/// <summary>Windowsless checks for the security-relevant decoding and provenance rules used by
/// the sensor host.</summary>
internal static class CpuThermalCapabilityChecks
{
    internal static (string Name, bool Passed)[] RunCases()
    {
        var checks = new List<(string Name, bool Passed)>();
        // Any exception thrown by a check counts as a failure, so the list always has one entry
        // per case even when code under test throws.
        void Case(string name, Func<bool> test)
        {
            try { checks.Add((name, test())); }
            catch { checks.Add((name, false)); }
        }

        Case("register target100 and zero offset are preserved", () =>
        {
            var target = BuildTarget(100);
            return target is not null && target.MaximumC == 100 && target.EffectiveMaximumC == 100;
        });
        Case("configured15degree offset lowers the effective maximum to85", () =>
        {
            var target = BuildTarget(100, 15);
            return target is not null && target.MaximumC == 100 && target.EffectiveMaximumC == 85;
        });
        // The bool array says whether each core's register read succeeded. Here the only read
        // failed, so the encoded value must not be used.
        Case("failed register read cannot become the old100degree fallback", () =>
            CpuThermalTarget.FromRegisters(new[] { EncodeRegister(100) }, new[] { false }) is null);
        Case("one failed core invalidates a partial register report", () =>
            CpuThermalTarget.FromRegisters(new[] { EncodeRegister(100), EncodeRegister(100) }, new[] { true, false }) is null);
        Case("empty register report is unknown", () =>
            CpuThermalTarget.FromRegisters(Array.Empty<uint>(), Array.Empty<bool>()) is null);
        Case("inconsistent register array lengths are unknown", () =>
            CpuThermalTarget.FromRegisters(new[] { EncodeRegister(100) }, Array.Empty<bool>()) is null);
        Case("zero register target is unknown", () => BuildTarget(0) is null);
        Case("implausible high target is unknown", () => BuildTarget(255) is null);
        Case("implausible low target is unknown", () => BuildTarget(49) is null);
        // A target of 50 minus an offset of 20 leaves 30, which is below the low bound the
        // previous case shows (49 is rejected).
        Case("offset cannot produce an implausibly low maximum", () => BuildTarget(50, 20) is null);
        // The second core carries an offset of 12, so its effective limit is 100 − 12 = 88. The
        // expected result is that lower value, not the first core's 100.
        Case("the lowest configured per-core limit wins", () =>
        {
            var target = CpuThermalTarget.FromRegisters(
                new[] { EncodeRegister(100), EncodeRegister(100, 12) }, new[] { true, true });
            return target is not null && target.EffectiveMaximumC == 88;
        });
        Case("register decoder retains valid110degree processors", () =>
        {
            var target = BuildTarget(110);
            return target is not null && target.MaximumC == 110 && target.EffectiveMaximumC == 110;
        });
        Case("matching register and display calibration retain verified provenance", () =>
            CpuThermalTarget.MatchesCalibration(
                new[] { EncodeRegister(100) }, new[] { 100f }, new[] { 1f }));
        // The display calibration values are the per-core offset and slope. An offset of 90 that
        // disagrees with a decoded target of 100 is expected to fail the match.
        Case("a lowered old display calibration cannot authorize a raised target", () =>
            !CpuThermalTarget.MatchesCalibration(
                new[] { EncodeRegister(100) }, new[] { 90f }, new[] { 1f }));
        Case("a custom display slope cannot authorize a hardware thermal cutoff", () =>
            !CpuThermalTarget.MatchesCalibration(
                new[] { EncodeRegister(100) }, new[] { 100f }, new[] { 0.5f }));
        Case("incomplete calibration evidence remains unknown", () =>
            !CpuThermalTarget.MatchesCalibration(
                new[] { EncodeRegister(100) }, Array.Empty<float>(), Array.Empty<float>()));
        Case("exact5600X specification fixes the old90degree family guess", () =>
        {
            var limit = CpuThermalCapability.Published("AMD Ryzen 5 5600X 6-Core Processor");
            return limit is not null && limit.MaximumC == 95;
        });
        Case("exact5700G specification fixes the old90degree family guess", () =>
        {
            var limit = CpuThermalCapability.Published("AMD Ryzen 7 5700G with Radeon Graphics");
            return limit is not null && limit.MaximumC == 95;
        });
        Case("exact7800X3D keeps its own lower89degree specification", () =>
        {
            var limit = CpuThermalCapability.Published("AMD Ryzen 7 7800X3D 8-Core Processor");
            return limit is not null && limit.MaximumC == 89;
        });
        Case("exact9800X3D keeps its own95degree specification", () =>
        {
            var limit = CpuThermalCapability.Published("AMD Ryzen 7 9800X3D 8-Core Processor");
            return limit is not null && limit.MaximumC == 95;
        });
        // The following names either pass the anchored regex but have no row in the specification
        // table (7799X, 7840U, 5600XT), or fail the regex itself. Threadripper has no tier digit,
        // and trailing free text is not one of the two permitted suffixes.
        Case("unlisted desktop model does not inherit a family guess", () =>
            CpuThermalCapability.Published("AMD Ryzen 7 7799X 8-Core Processor") is null);
        Case("mobile7840U cannot inherit a Zen4desktop limit", () =>
            CpuThermalCapability.Published("AMD Ryzen 7 7840U with Radeon Graphics") is null);
        Case("Threadripper cannot inherit a Ryzen desktop limit", () =>
            CpuThermalCapability.Published("AMD Ryzen Threadripper PRO 7995WX") is null);
        Case("unknownsuffix5600XT cannot borrow5600X limit", () =>
            CpuThermalCapability.Published("AMD Ryzen 5 5600XT 6-Core Processor") is null);
        // The table lookup requires both the tier and the model to agree. 5600X only exists under
        // tier 5, so tier 9 finds no row.
        Case("wrong tier cannot borrow another model identity", () =>
            CpuThermalCapability.Published("AMD Ryzen 9 5600X 6-Core Processor") is null);
        Case("model extraction rejects unbounded trailing text", () =>
            CpuThermalCapability.Published("AMD Ryzen 5 5600X arbitrary unrelated words") is null);
        // Leading and trailing spaces are removed by Trim. The optional "(TM)" group absorbs the
        // trademark, and the lowercase x matches through the case-insensitive regex and the
        // ordinal-ignore-case model comparison.
        Case("model matching accepts ordinary trademark and case variation", () =>
        {
            var limit = CpuThermalCapability.Published(" AMD Ryzen(TM) 5 5600x 6-Core Processor ");
            return limit is not null && limit.MaximumC == 95;
        });

        // These properties pass FromProperties's source and parse checks with a 100 °C maximum and
        // an 85 °C effective maximum. Copies of this dictionary change one key to test each
        // rejection.
        var unverified = new Dictionary<string, string>
        {
            ["ccoCpuLimitSource"] = "hardware-register",
            ["ccoCpuMaximumC"] = "100",
            ["ccoCpuEffectiveMaximumC"] = "85",
        };
        Case("provider preserves explicit configured lower maximum", () =>
        {
            var limit = CpuThermalCapability.FromProperties("/intelcpu/0", "CPU", unverified);
            return limit is not null && limit.MaximumC == 100 && limit.EffectiveMaximumC == 85;
        });
        Case("provider rejects absent register provenance", () =>
            CpuThermalCapability.FromProperties("/intelcpu/0", "CPU", new Dictionary<string, string>()) is null);
        // double.TryParse with the invariant culture accepts "NaN". The rejection expected here
        // therefore comes from the operating-limit policy check, not from parsing.
        Case("provider rejects nonfinite register metadata", () =>
        {
            var bad = new Dictionary<string, string>(unverified) { ["ccoCpuMaximumC"] = "NaN" };
            return CpuThermalCapability.FromProperties("/intelcpu/0", "CPU", bad) is null;
        });
        Case("provider rejects effective limit above hardware maximum", () =>
        {
            var bad = new Dictionary<string, string>(unverified) { ["ccoCpuEffectiveMaximumC"] = "110" };
            return CpuThermalCapability.FromProperties("/intelcpu/0", "CPU", bad) is null;
        });

        // This is built once and reused by the later Apply checks. If it came back null, the
        // null-forgiving uses would throw, and Case would record those checks as failed.
        var register = CpuThermalCapability.FromProperties("/intelcpu/0", "CPU", unverified);
        // The object is preloaded with a sensor-sourced 100 °C limit so the next check can prove
        // that Apply clears stale values when no capability applies.
        var cpu = new CpuConvenience { TjMaxC = 100, TjMaxSource = CpuThermalLimits.SourceSensor };
        Case("unverified legacy reconstructed target is cleared", () =>
        {
            // There are no capabilities, and the model name "CPU" fails the Ryzen regex, so
            // neither branch of Apply produces a limit.
            CpuThermalCapability.Apply(cpu, [CreateCpuSensor("/intelcpu/0")], []);
            return cpu.ThermalLimit is null && cpu.TjMaxC is null && cpu.TjMaxSource is null;
        });
        Case("verified report binds to this exact CPU", () =>
        {
            CpuThermalCapability.Apply(
                cpu,
                [CreateCpuSensor("/intelcpu/0", "CPU")],
                [register!]);
            return cpu.ThermalLimit == register && cpu.TjMaxC == 100;
        });
        Case("a different CPU cannot supply the limit", () =>
        {
            CpuThermalCapability.Apply(
                cpu,
                [CreateCpuSensor("/intelcpu/0", "CPU")],
                [register! with { HardwareIdentifier = "/intelcpu/1" }]);
            return cpu.ThermalLimit is null;
        });
        // There is exactly one capability for the identifier, but its model differs. Because the
        // bound list is not empty, the published-specification fallback is also skipped.
        Case("a different model cannot supply the limit", () =>
        {
            CpuThermalCapability.Apply(
                cpu,
                [CreateCpuSensor("/intelcpu/0", "CPU")],
                [register! with { Model = "Other CPU" }]);
            return cpu.ThermalLimit is null;
        });
        // The two identifiers make two CPU groups in Apply, which returns before looking at
        // capabilities.
        Case("multiple CPU sockets are not collapsed into one limit", () =>
        {
            CpuThermalCapability.Apply(
                cpu,
                [CreateCpuSensor("/intelcpu/0", "CPU"), CreateCpuSensor("/intelcpu/1", "CPU")],
                [register!]);
            return cpu.ThermalLimit is null;
        });
        // Two bound records fail the single-element pattern. Their count is not zero, so the
        // specification fallback is skipped as well.
        Case("duplicate capability records cannot silently raise a limit", () =>
        {
            CpuThermalCapability.Apply(
                cpu,
                [CreateCpuSensor("/intelcpu/0", "CPU")],
                [register!, register!]);
            return cpu.ThermalLimit is null;
        });
        // A null value is not a temperature in (0, 150], so Apply returns before reading
        // capabilities.
        Case("failed current hardware update cannot reuse its capability", () =>
        {
            CpuThermalCapability.Apply(
                cpu,
                [CreateCpuSensor("/intelcpu/0", "CPU", null)],
                [register!]);
            return cpu.ThermalLimit is null;
        });
        // With no capabilities, Apply falls back to Published for the AMD model name. The
        // capability source stays "manufacturer-specification" while TjMaxSource becomes
        // "specification".
        Case("exact AMD capability labels specification rather than live register", () =>
        {
            CpuThermalCapability.Apply(
                cpu,
                [CreateCpuSensor("/amdcpu/0", "AMD Ryzen 5 5600X 6-Core Processor")],
                []);
            var limit = cpu.ThermalLimit;
            return limit is not null && limit.MaximumC == 95 &&
                   limit.Source == "manufacturer-specification" &&
                   cpu.TjMaxSource == "specification";
        });
        Case("unverified family input cannot authorize benchmark cutoff", () =>
            CpuBenchmarkThermalPolicy.OperatingLimit(100, 100, CpuThermalLimits.SourceFamily) is null);

        return checks.ToArray();
    }

    /// <summary>
    /// Places the maximum at bit 16 and the offset at bit 24. For example, (100, 15) gives 6553600
    /// | 251658240 = 258211840. A value up to 255 stays within its own byte.
    /// </summary>
    internal static uint EncodeRegister(uint maximum, uint offset = 0) => (maximum << 16) | (offset << 24);

    /// <summary>
    /// Builds a one-core report whose read is marked successful, so only the decoded values decide
    /// the result.
    /// </summary>
    internal static CpuThermalTarget? BuildTarget(uint maximum, uint offset = 0)
        => CpuThermalTarget.FromRegisters(new[] { EncodeRegister(maximum, offset) }, new[] { true });

    /// <summary>
    /// The default reading of 42 lies inside the (0, 150] range that Apply requires. Passing null
    /// for value simulates a failed update.
    /// </summary>
    internal static RawSensor CreateCpuSensor(
        string id = "/intelcpu/0",
        string name = "CPU",
        float? value = 42) => new()
    {
        HardwareType = "Cpu", HardwareIdentifier = id, HardwareName = name,
        SensorType = "Temperature", SensorName = "CPU Package", Value = value,
    };
}
