/*
 * Runs an offline self-test of the sensor host's telemetry pipeline, from converting raw sensors
 * into convenience GPU and CPU views through merging providers, GPU selection, sanitizing, health
 * checks and backend probes. Every check goes through SelfTestContext.Report, which keeps the
 * passed and failed tallies for the whole run. The context also carries fixture state, such as the
 * current time, target GPU, target adapter, fallback baseline and update-failure flag, and each of
 * these is assigned before the context helpers that follow are called. Mutable fixture lists are
 * added to and then trimmed back so later cases see the earlier rows. Run prints a two-part
 * summary and returns 0 when nothing failed and 2 otherwise.
 */
using System.Text.Json;
using QuateRen.Core;
using QuateRen.SensorHost.Sensors;
using LibreHardwareMonitor.Hardware;

namespace QuateRen.SensorHost;

internal static partial class TelemetryProviderSelfTest
{
    /// <summary>
    /// Returns a process exit code: 0 when every check passed and 2 when at least one failed.
    /// </summary>
    public static int Run()
    {
        // The context is the only place the pass and fail counts live, so later suites that
        // receive context.Report add to the same totals.
        var context = new SelfTestContext();
        context.passed = 0;
        context.failed = 0;
        // Expect is shorthand for context.Report, so local checks and the nested Run* suites are
        // counted the same way.
        void Expect(string name, bool ok) => context.Report(name, ok);

        // Three rows on one hardware identifier: two engine loads and a very small power value,
        // with fractional values so any rounding or summing would show.
        var intelRaw = new List<RawSensor>
        {
            IntelGpuSensor("Load", "D3D 3D", 1.6886389f, "/gpu-intel-integrated/test"),
            IntelGpuSensor("Load", "D3D Copy", 0.5f, "/gpu-intel-integrated/test"),
            IntelGpuSensor("Power", "GPU Power", 0.03230004f, "/gpu-intel-integrated/test")
        };
        // Single throws unless the conversion produces exactly one GPU, so the three rows must
        // collapse into one adapter before any check runs.
        var intelConvenience = BuildOffline(intelRaw, false).Gpus.Single();
        // Busiest engine is 1.6886389; a sum would be 1.6886389 + 0.5 = 2.1886389. The
        // float-to-double widening makes exact equality unreliable, so a 0.00001 tolerance is
        // used.
        Expect("Intel laptop D3D headline uses busiest engine rather than sum",
            Math.Abs(intelConvenience.CoreLoadPercent.Value - 1.6886389) < 0.00001);
        // 0.03230004 W must fall strictly between 0.03 and 0.04, which fails if it is rounded to 0
        // or to a whole watt.
        Expect("Intel laptop low GPU power is retained without rounding to zero",
            intelConvenience.PowerW is > 0.03 and < 0.04);
        Expect("absent Intel clock remains unavailable", intelConvenience.CoreClockMHz is null);
        // An explicit "GPU Core" load of 7 is appended to the same identifier to check that it
        // takes precedence over the engine-derived 1.69.
        intelRaw.Add(IntelGpuSensor("Load", "GPU Core", 7f, "/gpu-intel-integrated/test"));
        Expect("explicit GPU Core reading wins over Intel engine fallback",
            BuildOffline(intelRaw, false).Gpus.Single().CoreLoadPercent == 7);
        // Removes the "GPU Core" row again so the next case starts from the original three engine
        // rows.
        intelRaw.RemoveAt(intelRaw.Count - 1);

        // Adds a 92 % engine load under a second identifier ending in "/other", giving two
        // adapters that must stay apart.
        intelRaw.Add(IntelGpuSensor("Load", "D3D 3D", 92f, "/gpu-intel-integrated/other"));
        var distinctIntelGpus = BuildOffline(intelRaw, false).Gpus;
        // Expects two GPUs. The "/test" adapter stays below 2 (its busiest engine is 1.69), and
        // "/other" shows exactly 92, so neither adapter's engines were mixed into the other's
        // headline.
        Expect("Intel engine fallback never combines adapter identities",
            distinctIntelGpus.Count == 2 &&
            distinctIntelGpus.Single(g => g.HardwareIdentifier.EndsWith("/test"))
                .CoreLoadPercent is < 2 &&
            distinctIntelGpus.Single(g => g.HardwareIdentifier.EndsWith("/other"))
                .CoreLoadPercent == 92);

        // Measured zeros for load and power, to tell "reported 0" apart from "no reading".
        var intelZeroRaw = new List<RawSensor>
        {
            IntelGpuSensor("Load", "D3D 3D", 0f, "/gpu-intel-integrated/test"),
            IntelGpuSensor("Power", "GPU Power", 0f, "/gpu-intel-integrated/test")
        };
        var zeroGpu = BuildOffline(intelZeroRaw, false).Gpus.Single();
        // Both values must be present and equal to 0, not null.
        Expect("Intel measured zero activity and power stay present",
            zeroGpu is { CoreLoadPercent: 0, PowerW: 0 });
        // NaN, -1, 101 and a null value, all on one adapter. None should produce a load, so the
        // headline must be null rather than defaulting to 0.
        var invalidIntelRaw = new List<RawSensor>
        {
            IntelGpuSensor("Load", "D3D 3D", float.NaN, "/gpu-intel-integrated/test"),
            IntelGpuSensor("Load", "D3D Copy", -1f, "/gpu-intel-integrated/test"),
            IntelGpuSensor("Load", "D3D Video Decode", 101f, "/gpu-intel-integrated/test"),
            IntelGpuSensor("Load", "D3D", null, "/gpu-intel-integrated/test")
        };
        Expect("invalid Intel engine samples do not become zero",
            BuildOffline(invalidIntelRaw, false).Gpus.Single().CoreLoadPercent is null);

        // Time is fixed once and passed to every snapshot, so merges compare provider timestamps
        // against the same instant.
        context.now = DateTime.UtcNow;
        var now = context.now;
        // The generic baseline is merged with the amd fixture, then converted. The false argument
        // selects the same fixture variant used throughout.
        var baseline = Baseline(now, false);
        var amd = Amd(now, false);
        var merged = TelemetryMerger.Merge(baseline, amd, now);
        var convenience = BuildOffline(merged, false);
        // Single throws unless exactly one GPU is marked Selected, so a broken selection aborts
        // the run here. TargetGpu is assigned before IsTargetGpuSensor is first used below.
        context.TargetGpu = convenience.Gpus.Single(g => g.Selected);
        var rx = context.TargetGpu;
        Expect("RX 9070 XT plus integrated Radeon remain distinct", convenience.Gpus.Count == 2);
        Expect("exactly one GPU selected", convenience.Gpus.Count(g => g.Selected) == 1);
        Expect("RX 9070 XT selected", rx.Name.Contains("RX 9070 XT", StringComparison.Ordinal));
        Expect("selected GPU is index zero", ReferenceEquals(rx, convenience.Gpus[0]));
        // The expected values come from the amd fixture: 52 °C, 71 W and a fan at 0 RPM. A zero
        // RPM must still override the generic fan reading.
        Expect("AMD temperature overrides matching generic field", rx.CoreTempC == 52);
        Expect("AMD power overrides matching generic field", rx.PowerW == 71);
        Expect("valid zero RPM overrides generic fan", rx.FanRpm == 0);
        // Counts merged rows that the context attributes to the target GPU. At least three must
        // share its identity, one each for the overridden fields.
        Expect("GPU fields keep one physical identity", merged
            .Where(context.IsTargetGpuSensor)
            .Count() >= 3);
        // Rebuilds both fixtures with the true flag and merges again. Index zero must still hold
        // the same hardware identifier as the earlier selection.
        var reversed = BuildOffline(TelemetryMerger.Merge(Baseline(now, true), Amd(now, true), now), false);
        Expect("reversed enumeration selects same physical RX",
            reversed.Gpus[0].HardwareIdentifier == rx.HardwareIdentifier);

        // Two lhm rows for boards with the same name, on "/gpu-amd/4" and "/gpu-amd/9". Partial(n)
        // supplies each row's partial identity.
        var lhmIndexChurn = Snapshot("lhm", now,
            Row("Same RX", "/gpu-amd/4", "Temperature", "GPU Core", 30, Partial(4)),
            Row("Same RX", "/gpu-amd/9", "Temperature", "GPU Core", 31, Partial(9)));
        // TargetAdapter is assigned before IsTargetAdapterSensor is used in the re-enumeration
        // check below. id4 and id9 differ in both numeric arguments but share the PnP prefix.
        context.TargetAdapter = Identity(4, 3, @"PCI\VEN_1002&DEV_7550");
        var id4 = context.TargetAdapter;
        var id9 = Identity(9, 12, @"PCI\VEN_1002&DEV_7550");
        var amdIndexSwap = Snapshot("amd-adlx", now,
            Row("Same RX", id4.StableId, "Power", "GPU Package", 40, id4),
            Row("Same RX", id9.StableId, "Power", "GPU Package", 41, id9));
        // Power rows keyed by the full StableIds are merged with the lhm temperature rows. The two
        // power rows must keep two distinct hardware identifiers.
        var matchedByIdentity = TelemetryMerger.Merge(lhmIndexChurn, amdIndexSwap, now);
        Expect("two identical boards keep distinct PCI identities",
            matchedByIdentity.Where(r => r.SensorType == "Power").Select(r => r.HardwareIdentifier)
                .Distinct().Count() == 2);
        // Identical board model plus ADL-index reuse: identity alone cannot prove pairing.
        var fakeSwap = TelemetryMerger.Merge(lhmIndexChurn, Snapshot("amd-adlx", now,
            Row("Same RX", id9.StableId, "Power", "GPU Package", 43, Identity(4, 12, @"PCI\VEN_1002&DEV_7550")),
            Row("Same RX", id4.StableId, "Power", "GPU Package", 44, Identity(9, 3, @"PCI\VEN_1002&DEV_7550"))), now);
        // Temperature identifiers are sorted ordinally, so the sequence comparison does not depend
        // on merge order.
        var temperatureSet = fakeSwap.Where(r => r.SensorType == "Temperature").Select(r => r.HardwareIdentifier)
            .OrderBy(id => id, StringComparer.Ordinal).ToArray();
        // Passes only if no row moved. Temperatures stay on "/gpu-amd/4" and "/gpu-amd/9", and
        // powers stay on their own StableIds.
        Expect("identical-model ADL index swap fails closed instead of cross-wiring physical GPUs",
            temperatureSet.SequenceEqual(["/gpu-amd/4", "/gpu-amd/9"]) &&
            fakeSwap.Where(r => r.SensorType == "Power").Select(r => r.HardwareIdentifier)
                .ToHashSet(StringComparer.Ordinal).SetEquals([id4.StableId, id9.StableId]));
        // Hotplug re-enumeration may change the ADL enum index.
        var id17 = Identity(17, 3, @"PCI\VEN_1002&DEV_7550");
        // One board seen under index 17. Its Identity shares the second argument and PnP string
        // with id4, and every merged row must count as the target adapter.
        var afterRenumber = TelemetryMerger.Merge(
            Snapshot("lhm", now, Row("Same RX", "/gpu-amd/17", "Temperature", "GPU Core", 32, Partial(17))),
            Snapshot("amd-adlx", now, Row("Same RX", id17.StableId, "Power", "GPU Package", 42, id17)),
            now);
        Expect("hotplug re-enumeration keeps PCI/PnP identity",
            afterRenumber.All(context.IsTargetAdapterSensor));
        // Same ADL index, genuinely different board (iGPU/dGPU both report slot 4): names keep them apart.
        var differentBoard = Identity(4, 14, @"PCI\VEN_1002&DEV_13C0");
        // The lhm row and the adlx row share index 4 but carry different product names and
        // different PnP strings.
        var crossedRx = Snapshot("lhm", now,
            Row("AMD Radeon RX 9070 XT", "/gpu-amd/4", "Temperature", "GPU Core", 40, Partial(4)));
        var crossedIgpu = Snapshot("amd-adlx", now,
            Row("AMD Radeon(TM) Graphics", differentBoard.StableId, "Power", "GPU Package", 9, differentBoard));
        var crossedMerged = TelemetryMerger.Merge(crossedRx, crossedIgpu, now);
        // Each row must keep its own identifier, so the temperature stays on "/gpu-amd/4" and the
        // power stays on differentBoard's StableId.
        Expect("ADL index reuse with a different product name cannot cross-wire adapters",
            crossedMerged.Single(r => r.SensorType == "Temperature").HardwareIdentifier == "/gpu-amd/4" &&
            crossedMerged.Single(r => r.SensorType == "Power").HardwareIdentifier == differentBoard.StableId);

        // A fresh baseline used by ReadTargetPower. Each case below expects 44, the generic power
        // that must survive when the adlx reading is unusable.
        context.fallbackBase = Baseline(now, false);
        Expect("missing AMD field leaves generic value",
            context.ReadTargetPower(Snapshot("amd-adlx", now, Row("RX", id4.StableId, "Power", "GPU Package", null, id4))) == 44);
        Expect("stale AMD provider leaves generic value",
            context.ReadTargetPower(Snapshot("amd-adlx", now.AddSeconds(-10), Row("RX", id4.StableId, "Power", "GPU Package", 99, id4))) == 44);
        var errorSnapshot = Snapshot("amd-adlx", now, Row("RX", id4.StableId, "Power", "GPU Package", 99, id4));
        // Rebuilds the snapshot with the same provider and readings but Error set. A valid 99 W
        // reading is ignored only because the provider reported an error.
        errorSnapshot = new TelemetryProviderSnapshot
        {
            Provider = errorSnapshot.Provider, GeneratedAtUtc = now,
            Readings = errorSnapshot.Readings, Error = "synthetic"
        };
        Expect("error AMD provider leaves generic value", context.ReadTargetPower(errorSnapshot) == 44);
        Expect("NaN AMD field leaves generic value",
            context.ReadTargetPower(Snapshot("amd-adlx", now, Row("RX", id4.StableId, "Power", "GPU Package", float.NaN, id4))) == 44);
        // A 5000 W reading is outside the accepted range and must not replace the generic 44.
        Expect("out-of-range AMD field leaves generic value",
            context.ReadTargetPower(Snapshot("amd-adlx", now, Row("RX", id4.StableId, "Power", "GPU Package", 5000, id4))) == 44);
        // Looked up by sensor name in the merged rows. Single throws if the merge duplicated or
        // dropped either row.
        var cpuPower = merged.Single(r => r.SensorName == "CPU Package");
        var disk = merged.Single(r => r.SensorName == "Remaining Life");
        // Local fixture builders. IntelPackagePower and CpuTemp always use "/intelcpu/0", AmdTemp
        // always reports 55 °C on "/amdcpu/0", and CpuLoad uses "/cpu/0".
        RawSensor IntelPackagePower(float value) =>
            new()
            {
                HardwareType = "Cpu", HardwareName = "12th Gen Intel Core i9-12900K",
                HardwareIdentifier = "/intelcpu/0", SensorType = "Power",
                SensorName = "CPU Package", Value = value
            };
        RawSensor CpuTemp(string cpuName, string sensorName, float value) =>
            new()
            {
                HardwareType = "Cpu", HardwareName = cpuName,
                HardwareIdentifier = "/intelcpu/0", SensorType = "Temperature",
                SensorName = sensorName, Value = value
            };
        RawSensor AmdTemp(string cpuName) =>
            new()
            {
                HardwareType = "Cpu", HardwareName = cpuName,
                HardwareIdentifier = "/amdcpu/0", SensorType = "Temperature",
                SensorName = "Core (Tctl/Tdie)", Value = 55
            };
        RawSensor CpuLoad(string name, float value) =>
            new()
            {
                HardwareType = "Cpu", HardwareName = "CPU fixture",
                HardwareIdentifier = "/cpu/0", SensorType = "Load",
                SensorName = name, Value = value
            };
        // Values in the merged list must match the baseline fixture after the AMD merge: 61, 83, a
        // 740 RPM fan and 98 remaining life.
        Expect("CPU package temperature retained", cpuPower.Value == 61);
        Expect("CPU package power retained", merged.Single(r => r.SensorName == "Package").Value == 83);
        Expect("motherboard fan retained when exposed", merged.Single(r => r.SensorName == "System Fan #1").Value == 740);
        Expect("storage health retained", disk.Value == 98);
        // Zero temperature and zero package power on an "/amdcpu/0" part. Both are expected to map
        // to null in the convenience CPU view.
        var amdZeroRaw = BuildOffline(
        [
            new RawSensor { HardwareType = "Cpu", HardwareName = "AMD Ryzen fixture", HardwareIdentifier = "/amdcpu/0", SensorType = "Temperature", SensorName = "Core (Tctl/Tdie)", Value = 0f },
            new RawSensor { HardwareType = "Cpu", HardwareName = "AMD Ryzen fixture", HardwareIdentifier = "/amdcpu/0", SensorType = "Power", SensorName = "CPU Package", Value = 0f }
        ], false);
        Expect("Ryzen zero placeholders are omitted from convenience telemetry",
            amdZeroRaw.Cpu.PackageTempC is null && amdZeroRaw.Cpu.PackagePowerW is null);
        // The control row has no hardware identifier and a non-AMD name. Its 0 W must stay 0.
        var nonAmdZeroRaw = BuildOffline(
        [
            new RawSensor { HardwareType = "Cpu", HardwareName = "non-AMD control", SensorType = "Power", SensorName = "CPU Package", Value = 0f }
        ], false);
        Expect("non-AMD numeric zero retains existing convenience behavior",
            nonAmdZeroRaw.Cpu.PackagePowerW == 0);
        // The expectation also reads intelZeroPower.Value after conversion, so the null must come
        // from the mapping and not from changing the raw row.
        var intelZeroPower = IntelPackagePower(0);
        var intelZeroPowerRaw = BuildOffline([intelZeroPower], false);
        Expect("Hyper-V Intel package zero is unavailable rather than fabricated zero watts",
            intelZeroPowerRaw.Cpu.PackagePowerW is null &&
            intelZeroPower.Value == 0f);
        // 20.25 is exactly representable as a float, so equality against the double is exact.
        Expect("genuine Intel package power remains mapped without rounding",
            BuildOffline([IntelPackagePower(20.25f)], false).Cpu.PackagePowerW == 20.25);
        // Only the package rail is treated as a placeholder. A "CPU Cores" power of 0 on the same
        // identifier must return false.
        Expect("Intel cores-only zero is not mistaken for the unavailable package rail",
            !SensorSnapshotAcceptance.IsUnsupportedIntelPackagePowerZeroPlaceholder("Cpu",
                "/intelcpu/0", "Power", "CPU Cores", 0));

        // Intel exposes a headroom sensor per core ("P-Core #1 Distance to TjMax", in the
        // same °C), so TjMax is derived live. 12900K default core limit is 100 °C.
        var intel = BuildOffline(
        [
            CpuTemp("12th Gen Intel Core i9-12900K", "P-Core #1", 31),
            CpuTemp("12th Gen Intel Core i9-12900K", "P-Core #1 Distance to TjMax", 69),
            CpuTemp("12th Gen Intel Core i9-12900K", "E-Core #1", 33),
            CpuTemp("12th Gen Intel Core i9-12900K", "E-Core #1 Distance to TjMax", 67)
        ], false);
        // 31 + 69 = 100 and 33 + 67 = 100, so TjMax is 100 and its source is "sensor".
        Expect("Intel TjMax is summed from a core temperature and its own headroom sensor",
            intel.Cpu.TjMaxC == 100 && intel.Cpu.TjMaxSource == "sensor");
        // The headroom sensor must not be miscounted as a core, or TjMax halves.
        Expect("the headroom sensor does not land in the per-core temperature map",
            intel.Cpu.PerCoreTempsC["P1"] == 31 && intel.Cpu.PerCoreTempsC["E1"] == 33 &&
            intel.Cpu.PerCoreTempsC.Count == 2);
        // Another sensor or polling tick can momentarily report a lower core temperature. Paired
        // headroom still identifies the true 100 °C limit, so the highest computed TjMax wins.
        var sampleSkewedIntel = BuildOffline(
        [
            CpuTemp("12th Gen Intel Core i9-12900K", "P-Core #1", 30),
            CpuTemp("12th Gen Intel Core i9-12900K", "P-Core #1 Distance to TjMax", 69),
            CpuTemp("12th Gen Intel Core i9-12900K", "P-Core #2", 31),
            CpuTemp("12th Gen Intel Core i9-12900K", "P-Core #2 Distance to TjMax", 69)
        ], false);
        // 30 + 69 = 99 and 31 + 69 = 100. Taking the highest gives 100.
        Expect("a sample-skewed core cannot drag TjMax below the true limit",
            sampleSkewedIntel.Cpu.TjMaxC == 100);

        // AMD exposes no headroom, so the limit comes from a published family table.
        var amdFallback = BuildOffline([AmdTemp("AMD Ryzen 7 9800X3D 8-Core Processor")], false);
        // No headroom rows, so the limit comes from the family table: 95 with source "family".
        Expect("AMD without a headroom sensor falls back to the published family limit",
            amdFallback.Cpu.TjMaxC == 95 && amdFallback.Cpu.TjMaxSource == "family");
        // Zen 4's X3D keeps 89 °C, under the family's 95.
        var zen4X3d = BuildOffline([AmdTemp("AMD Ryzen 7 7800X3D 8-Core Processor")], false);
        // The X3D name must match its own row (89) before the broader family row (95) can match.
        Expect("the X3D row is tested before its family, so Zen 4 X3D keeps its lower limit",
            zen4X3d.Cpu.TjMaxC == 89);
        // And a non-X3D part of the same family keeps the family's own limit.
        var zen4X = BuildOffline([AmdTemp("AMD Ryzen 9 7950X 16-Core Processor")], false);
        Expect("a non-X3D part of the same family keeps the family limit", zen4X.Cpu.TjMaxC == 95);
        // Model suffixes are checked directly against CpuThermalLimits without building a
        // snapshot. The expected limits are 95, 95, 90 and 95.
        Expect("model suffixes X / XT / G do not defeat the family match",
            CpuThermalLimits.TjMaxFor("AMD Ryzen 9 9950X 16-Core Processor") == 95 &&
            CpuThermalLimits.TjMaxFor("AMD Ryzen 7 5700G with Radeon Graphics") == 95 &&
            CpuThermalLimits.TjMaxFor("AMD Ryzen 7 5800XT 8-Core Processor") == 90 &&
            CpuThermalLimits.TjMaxFor("AMD Ryzen 5 3600 6-Core Processor") == 95);
        // FamilyFor returns a short label for matched parts and null for a name outside the table.
        Expect("the family label is reported alongside the limit",
            CpuThermalLimits.FamilyFor("AMD Ryzen 7 9800X3D 8-Core Processor") == "Ryzen 7 9800X3D" &&
            CpuThermalLimits.FamilyFor("AMD Ryzen 7 7800X3D 8-Core Processor") == "Ryzen 7 7800X3D" &&
            CpuThermalLimits.FamilyFor("12th Gen Intel Core i9-12900K") is null);

        // A zero-padded core name must still pair its headroom sensor.
        var pcWakeIntel = BuildOffline(
        [
            CpuTemp("12th Gen Intel Core i9-12900K", "P-Core #01", 31),
            CpuTemp("12th Gen Intel Core i9-12900K", "P-Core #01 Distance to TjMax", 69)
        ], false);
        // "P-Core #01" must key as P1 and still pair with "P-Core #01 Distance to TjMax", giving
        // 31 + 69 = 100.
        Expect("a zero-padded core name still pairs its headroom sensor (P-Core #01 keys P1)",
            pcWakeIntel.Cpu.TjMaxC == 100 && pcWakeIntel.Cpu.PerCoreTempsC.ContainsKey("P1"));
        var threadripper = BuildOffline([AmdTemp("AMD Ryzen Threadripper PRO 7995WX")], false);
        // A name that matches no table row must leave both TjMaxC and TjMaxSource null.
        Expect("an unrecognised part reports no limit rather than a guessed one",
            threadripper.Cpu.TjMaxC is null && threadripper.Cpu.TjMaxSource is null);
        var intelNeverHitsTheAmdTable = BuildOffline([CpuTemp("12th Gen Intel Core i9-12900K", "CPU Package", 42)], false);
        // A package temperature of 42 is kept while TjMaxC stays null, because there is no
        // headroom row and the family table is not used for this part.
        Expect("CONTROL: an Intel part never reaches the AMD table",
            intelNeverHitsTheAmdTable.Cpu.TjMaxC is null && intelNeverHitsTheAmdTable.Cpu.PackageTempC == 42);

        // Per-core load averages its threads: core 1 is (20 + 40) / 2 = 30 and core 2 is (60 + 80)
        // / 2 = 70. Keys are numeric because every core is threaded.
        var cpuLoadRaw = BuildOffline(
        [
            CpuLoad("CPU Core #1 Thread #1", 20),
            CpuLoad("CPU Core #1 Thread #2", 40),
            CpuLoad("CPU Core #2 Thread #1", 60),
            CpuLoad("CPU Core #2 Thread #2", 80)
        ], false);
        Expect("ordinary SMT cores use numeric labels rather than fake P-core labels",
            cpuLoadRaw.Cpu.PerCoreLoadPercent.Keys.SequenceEqual(["1", "2"]) &&
            cpuLoadRaw.Cpu.PerCoreLoadPercent["1"] == 30 &&
            cpuLoadRaw.Cpu.PerCoreLoadPercent["2"] == 70);
        var hybridLoadRaw = BuildOffline(
        [
            CpuLoad("CPU Core #1 Thread #1", 20),
            CpuLoad("CPU Core #1 Thread #2", 40),
            CpuLoad("CPU Core #2", 50)
        ], false);
        // Core 1 has two threads and core 2 has one, so the cores are labelled P1 and E1 instead
        // of numbers.
        Expect("mixed threaded and single-thread cores retain P/E hybrid labels",
            hybridLoadRaw.Cpu.PerCoreLoadPercent.ContainsKey("P1") &&
            hybridLoadRaw.Cpu.PerCoreLoadPercent.ContainsKey("E1"));
        var noHyperThreadLoadRaw = BuildOffline(
        [
            CpuLoad("CPU Core #1", 25),
            CpuLoad("CPU Core #2", 50)
        ], false);
        // Single-thread cores with no threaded core among them keep plain numeric keys "1" and
        // "2".
        Expect("SMT-disabled non-hybrid cores use numeric labels",
            noHyperThreadLoadRaw.Cpu.PerCoreLoadPercent.Keys.SequenceEqual(["1", "2"]));
        // The two samples share bus, device and function and the PnP text before the instance
        // suffix. They differ only in adapter index and instance suffix.
        var firstInstance = new AmdGpuSample
        {
            AdlAdapterIndex = 5, PciBus = 3, PciDevice = 0,
            PciFunction = 0,
            PnpId = @"PCI\VEN_1002&DEV_7550&SUBSYS_24241458&REV_C0\6&AAA&0&9"
        };
        var secondInstance = new AmdGpuSample
        {
            AdlAdapterIndex = 17, PciBus = 3, PciDevice = 0,
            PciFunction = 0,
            PnpId = @"PCI\VEN_1002&DEV_7550&SUBSYS_24241458&REV_C0\6&BBB&0&9"
        };
        // Both TryCreate calls must succeed and give identical StableIds that still contain the
        // device part of the PnP string.
        Expect("device-instance churn retains PCI/PNP physical identity",
            PhysicalAdapterId.TryCreate(firstInstance, out var firstId) && PhysicalAdapterId.TryCreate(secondInstance, out var secondId) &&
            firstId.StableId == secondId.StableId && firstId.StableId.Contains("DEV_7550", StringComparison.Ordinal));

        var selectionBinding = new GpuSelectionTracker();
        // Turns each convenience GPU into a selection candidate, passing which of fan, power,
        // temperature and load are present as booleans.
        var selectionCandidates = convenience.Gpus.Select(g => new GpuSelectionCandidate(
            g.Name, g.HardwareIdentifier, g.VramTotalMB, g.FanRpm is not null,
            g.PowerW is not null, g.CoreTempC is not null, g.CoreLoadPercent is not null)).ToList();
        var firstSelection = selectionBinding.SelectIndex(selectionCandidates);
        // The list is reversed in place between ticks, so the second SelectIndex must find the
        // same hardware identifier at a different position.
        selectionCandidates.Reverse();
        var resumedSelection = selectionBinding.SelectIndex(selectionCandidates);
        Expect("sleep/resume selection remains sticky by physical identity",
            firstSelection >= 0 && resumedSelection >= 0 &&
            selectionCandidates[resumedSelection].HardwareIdentifier == selectionBinding.SelectedHardwareIdentifier);

        var transientViews = new GpuSelectionTracker();
        var integrated = new GpuSelectionCandidate("AMD Radeon(TM) Graphics", "/gpu-amd/0", 512, false, true, true, true);
        var discrete = new GpuSelectionCandidate("AMD Radeon RX 9070 XT", "/gpu-amd/1", 16384, true, true, true, true);
        var bothVisible = new List<GpuSelectionCandidate> { integrated, discrete };
        var discreteMissing = new List<GpuSelectionCandidate> { integrated };
        var returned = new List<GpuSelectionCandidate> { integrated, discrete };
        // Three ticks on one tracker. The discrete GPU is picked at index 1, the integrated GPU is
        // the fallback while the discrete one is missing, and the discrete one is picked again
        // when it returns.
        var first = transientViews.SelectIndex(bothVisible);
        var missing = transientViews.SelectIndex(discreteMissing);
        var back = transientViews.SelectIndex(returned);
        Expect("transient discrete-GPU disappearance does not permanently pin the iGPU",
            first == 1 && missing == 0 && back == 1 && transientViews.SelectedHardwareIdentifier == discrete.HardwareIdentifier);
        // Another tick without the discrete GPU must still return a valid index, 0, and not -1.
        Expect("permanently absent preferred GPU still yields one visible fallback",
            transientViews.SelectIndex(discreteMissing) == 0);
        var appearedLater = new GpuSelectionTracker();
        var iGpuAlone = new List<GpuSelectionCandidate> { integrated };
        var firstIntegratedOnly = appearedLater.SelectIndex(iGpuAlone);
        var dGpuAppeared = appearedLater.SelectIndex(bothVisible);
        // Arc candidates. intelVariant has no VRAM and every capability flag false, and the A770
        // and Pro A60 entries reuse it with only name and identifier changed.
        var intelArc = new GpuSelectionCandidate("Intel Arc Graphics", "/gpu-intel/0", 32768, true, true, true, true);
        var intelVariant = new GpuSelectionCandidate(
            "Intel® Arc™ B580 Graphics", "/gpu-intel/1", null, false, false, false, false);
        var intelA770 = intelVariant with
        {
            Name = "Intel(R) Arc(TM) A770 Graphics", HardwareIdentifier = "/gpu-intel/2"
        };
        var intelProA60 = intelVariant with
        {
            Name = "Intel Arc Pro A60 Graphics", HardwareIdentifier = "/gpu-intel/3"
        };
        var intelNameOnly = intelArc with { Name = "Intel(R) Arc(TM) Graphics" };
        var intelViews = new GpuSelectionTracker();
        var firstIntel = intelViews.SelectIndex(new[] { intelArc });
        var intelNeighbourhood = intelViews.SelectIndex(new[] { intelArc, intelVariant });
        // The tracker that first saw only the iGPU must move to the dGPU (index 1). The Arc
        // tracker must move to intelVariant. The stateless GpuSelectionPolicy must pick the second
        // candidate in both name-only pairs.
        Expect("dGPU appearing after an iGPU-only cold tick is promoted",
            firstIntegratedOnly == 0 && dGpuAppeared == 1 &&
            appearedLater.SelectedHardwareIdentifier == discrete.HardwareIdentifier &&
            firstIntel == 0 && intelNeighbourhood == 1 &&
            intelViews.SelectedHardwareIdentifier == intelVariant.HardwareIdentifier &&
            GpuSelectionPolicy.SelectIndex(new[] { intelNameOnly, intelA770 }) == 1 &&
            GpuSelectionPolicy.SelectIndex(new[] { intelNameOnly, intelProA60 }) == 1);

        var firstOccupant = new GpuSelectionTracker();
        // The discrete GPU is picked at index 1. The next list reuses both identifiers with the
        // boards swapped.
        var occupantFirstTick = firstOccupant.SelectIndex(bothVisible);
        // Swap identities while preserving only the old enumeration positions.
        var reusedIndexChangedGpu = new List<GpuSelectionCandidate>
        {
            discrete with { HardwareIdentifier = "/gpu-amd/0" },
            integrated with { HardwareIdentifier = "/gpu-amd/1" }
        };
        // Expected 0, the RX 9070 XT now on "/gpu-amd/0", so the tracker follows the board rather
        // than the old identifier.
        var secondOccupant = firstOccupant.SelectIndex(reusedIndexChangedGpu);

        var stableWin = new GpuSelectionTracker();
        var usefulNIndexOccupant = new GpuSelectionCandidate(
            "AMD Radeon RX 7600 XT", "/gpu-amd/0", 8192, true, true, true, true);
        var nearTieCandidates = new List<GpuSelectionCandidate> { usefulNIndexOccupant, discrete };
        // Two useful discrete candidates. The 9070 XT at index 1 is expected to win.
        var nearTie = stableWin.SelectIndex(nearTieCandidates);
        var discreteAtOldN = new List<GpuSelectionCandidate>
        {
            discrete with { Name = "AMD Radeon(TM) RX 9070 XT", HardwareIdentifier = "/gpu-amd/0" },
            usefulNIndexOccupant with { HardwareIdentifier = "/gpu-amd/1" }
        };
        // The 9070 XT returns renamed at "/gpu-amd/0". Expected 0, with the tracker's identifier
        // now "/gpu-amd/0".
        var occupantSelection = stableWin.SelectIndex(discreteAtOldN);
        var occupantId = stableWin.SelectedHardwareIdentifier;
        var increasedN = new List<GpuSelectionCandidate>
        {
            usefulNIndexOccupant with { HardwareIdentifier = "/gpu-amd/4" },
            discrete with { HardwareIdentifier = "/gpu-amd/7" }
        };
        // Both identifiers change to "/gpu-amd/4" and "/gpu-amd/7". Expected 1, the 9070 XT on
        // "/gpu-amd/7".
        var increasedSelection = stableWin.SelectIndex(increasedN);

        var decreasedN = new GpuSelectionTracker();
        // A separate tracker picks the 9070 XT (1), then gets only the 7600 XT (0).
        var decreasedFirstTick = decreasedN.SelectIndex(nearTieCandidates);
        var occupantOnly = new List<GpuSelectionCandidate>
        {
            usefulNIndexOccupant with { HardwareIdentifier = "/gpu-amd/1" }
        };
        var decreasedSelection = decreasedN.SelectIndex(occupantOnly);
        var discreteReturned = new List<GpuSelectionCandidate>
        {
            discrete with { HardwareIdentifier = "/gpu-amd/0" },
            usefulNIndexOccupant with { HardwareIdentifier = "/gpu-amd/1" }
        };
        // When the 9070 XT reappears at "/gpu-amd/0", the tracker is expected to stay on the 7600
        // XT at index 1 and identifier "/gpu-amd/1".
        var returnedSelection = decreasedN.SelectIndex(discreteReturned);
        Expect("reused AMD enumeration index cannot pin the iGPU as the selected dGPU",
            occupantFirstTick == 1 && secondOccupant == 0 &&
            firstOccupant.SelectedHardwareIdentifier == "/gpu-amd/0" &&
            reusedIndexChangedGpu[secondOccupant].Name.Contains("RX 9070 XT", StringComparison.Ordinal) &&
            nearTie == 1 && occupantSelection == 0 && occupantId == "/gpu-amd/0" &&
            discreteAtOldN[occupantSelection].Name.Contains("RX 9070 XT", StringComparison.Ordinal) &&
            increasedSelection == 1 && stableWin.SelectedHardwareIdentifier == "/gpu-amd/7" &&
            increasedN[increasedSelection].Name.Contains("RX 9070 XT", StringComparison.Ordinal) &&
            decreasedFirstTick == 1 && decreasedSelection == 0 && returnedSelection == 1 &&
            decreasedN.SelectedHardwareIdentifier == "/gpu-amd/1" &&
            discreteReturned[returnedSelection].Name.Contains("RX 7600 XT", StringComparison.Ordinal));
        // The merge validator must accept a fan at 0 RPM and reject NaN and positive infinity for
        // power.
        Expect("zero RPM accepted by merge validator", TelemetryMerger.Valid(new RawSensor { SensorType = "Fan", Value = 0f }));
        Expect("NaN rejected by merge validator", !TelemetryMerger.Valid(new RawSensor { SensorType = "Power", Value = float.NaN }));
        Expect("infinite rejected by merge validator", !TelemetryMerger.Valid(new RawSensor { SensorType = "Power", Value = float.PositiveInfinity }));
        // Three rows: a NaN load, a power with infinite Min and Max, and a valid fan at 0.
        var unboundedZero = new List<RawSensor>
        {
            new RawSensor
            {
                HardwareIdentifier = "/fixture/0",
                SensorIdentifier = "/fixture/0/load/0",
                SensorType = "Load", SensorName = "Load", Value = float.NaN
            },
            new RawSensor
            {
                HardwareIdentifier = "/fixture/0",
                SensorIdentifier = "/fixture/0/power/0",
                SensorType = "Power", SensorName = "Power",
                Min = float.NegativeInfinity, Max = float.PositiveInfinity
            },
            new RawSensor
            {
                HardwareIdentifier = "/fixture/0",
                SensorIdentifier = "/fixture/0/fan/0",
                SensorType = "Fan", SensorName = "Fan", Value = 0
            }
        };
        // Count uses ClampRawSensor as its predicate, so it counts rows the clamp changed. Two are
        // expected, because the zero fan is left alone. The checks after it read the same row
        // objects, which the clamp has changed.
        var unboundedZeroClamps = unboundedZero.Count(Sanitize.ClampRawSensor);
        // Serializing with SnapshotWriter.Json must succeed after clamping and write the NaN as
        // "Value":null.
        var snapshotJson = JsonSerializer.Serialize(
            new SensorSnapshot { Sensors = unboundedZero }, SnapshotWriter.Json);
        Expect("non-finite raw values become serializable nulls while valid zero survives",
            unboundedZeroClamps == 2 && unboundedZero[0].Value is null &&
            unboundedZero[1].Min is null && unboundedZero[1].Max is null &&
            unboundedZero[2].Value == 0f && snapshotJson.Contains("\"Value\":null", StringComparison.Ordinal));
        // Sanitize keeps static counters that build up over the whole run, so each check compares
        // a before-and-after difference rather than an absolute count.
        var rejectionsBeforeBoundsOnly = Sanitize.TotalRejections;
        var boundsOnly = new RawSensor
        {
            HardwareIdentifier = "/fixture/nonfinite-bounds",
            SensorIdentifier = "/fixture/nonfinite-bounds/power/0",
            SensorType = "Power", SensorName = "Bounds Only Non-Finite",
            Value = 12, Min = float.NegativeInfinity, Max = float.PositiveInfinity
        };
        // Finite values must not hide a separately serializable non-finite bound.
        var boundsOnlyClamped = Sanitize.ClampRawSensor(boundsOnly);
        // The journal JSON returned for argument 991 must include this sensor's identifier.
        var boundsOnlyJournal = Sanitize.JournalJson(991);
        // A finite Value of 12 is kept, and both bounds become null. The clamp still returns true
        // and adds one rejection, not two.
        Expect("non-finite Min and Max are journaled exactly once",
            boundsOnlyClamped && boundsOnly.Value == 12f &&
            boundsOnly.Min is null && boundsOnly.Max is null &&
            Sanitize.TotalRejections == rejectionsBeforeBoundsOnly + 1 &&
            boundsOnlyJournal.Contains("/fixture/nonfinite-bounds/power/0", StringComparison.Ordinal));
        var rejectionsBeforeCombined = Sanitize.TotalRejections;
        var combinedNonFinite = new RawSensor
        {
            HardwareIdentifier = "/fixture/all-nonfinite",
            SensorIdentifier = "/fixture/all-nonfinite/load/0",
            SensorType = "Load", SensorName = "All Non-Finite",
            Value = float.NaN, Min = float.NegativeInfinity, Max = float.PositiveInfinity
        };
        // NaN value and infinite bounds on one row still add exactly one rejection.
        var combinedClamped = Sanitize.ClampRawSensor(combinedNonFinite);
        Expect("one sensor with three non-finite fields is journaled once",
            combinedClamped && combinedNonFinite.Value is null &&
            combinedNonFinite.Min is null && combinedNonFinite.Max is null &&
            Sanitize.TotalRejections == rejectionsBeforeCombined + 1);
        // 288 rows with distinct sensor identifiers, each a fan at -1, are clamped to push the
        // journal past its row limit.
        for (var i = 0; i < 288; i++)
            Sanitize.ClampRawSensor(new RawSensor
            {
                HardwareIdentifier = "/fixture/overflow",
                SensorIdentifier = "/fixture/overflow/fan/" + i,
                SensorType = "Fan", SensorName = "Impossible Fan " + i, Value = -1
            });
        // The journal must hold exactly 256 keys, one of them "other|bounded-overflow" for rows
        // beyond the limit. Earlier rejections in this run are also counted in it.
        Expect("sanitizer rejection journal stays within its advertised row bound",
            Sanitize.RejectionCounts.Count == 256 &&
            Sanitize.RejectionCounts.ContainsKey("other|bounded-overflow"));

        // A hardware-update failure is only non-current when the production polling path records it.
        context.updateFailureRecorded = false;
        // The update delegate throws an IOException. The call must return false and invoke
        // context.OnUpdateFailed.
        var updateLeftSnapshotNonCurrent = LhmTelemetryProvider.TryUpdateCurrent(
            () => throw new IOException("fixture update failed"), context.OnUpdateFailed);
        Expect("failed hardware update is explicitly non-current",
            !updateLeftSnapshotNonCurrent && context.updateFailureRecorded);

        var failedSensors = new List<RawSensor>
        {
            new() { HardwareIdentifier = "/cpu/0", SensorType = "Load", SensorName = "CPU Total", Value = null }
        };
        var failedHardware = new List<HardwareUpdateFailure>
        {
            new() { HardwareIdentifier = "/cpu/0", ErrorType = "IOException", Active = true }
        };
        // The only sensor has a null value and its hardware has an active update failure, giving
        // the "hardware-updates-failed" error.
        var allUpdatesFailed = SnapshotHealth.Evaluate(failedSensors, failedHardware);
        Expect("all failed hardware updates make the snapshot envelope unhealthy",
            !allUpdatesFailed.Ok && allUpdatesFailed.Error?.Code == "hardware-updates-failed");
        var nullOnlySensors = new List<RawSensor>
        {
            new() { HardwareIdentifier = "/fixture/0", SensorType = "Load", SensorName = "Unavailable", Value = null }
        };
        // No update failures, but every value is null, giving the "no-usable-sensors" error.
        var nullOnly = SnapshotHealth.Evaluate(nullOnlySensors, Array.Empty<HardwareUpdateFailure>());
        Expect("null-only sensor rows report no usable sensors",
            !nullOnly.Ok && nullOnly.Error?.Code == "no-usable-sensors");
        // A single stopped fan at 0 counts as usable, so Ok is true and Error is null.
        var finiteZero = SnapshotHealth.Evaluate(
        [
            new RawSensor { HardwareIdentifier = "/fixture/0", SensorType = "Fan", SensorName = "Stopped Fan", Value = 0 }
        ], Array.Empty<HardwareUpdateFailure>());
        Expect("a finite zero remains a usable current sensor value",
            finiteZero.Ok && finiteZero.Error is null);
        // Three different PawnIO backend states must stay distinguishable.
        var missingPawnIo = PawnIoBackendProbe.Probe(() => (false, null));
        var registeredPawnIo = PawnIoBackendProbe.Probe(() => (true, new Version(2, 1, 0)));
        var failedPawnIo = PawnIoBackendProbe.Probe(() =>
            throw new UnauthorizedAccessException("fixture must not escape"));
        // Missing gives "not-installed" with installed false. Registered gives
        // "registered-unverified" with version "2.1.0". A throw gives "probe-failed" with
        // installed null and the exception type recorded.
        Expect("PawnIO backend probe distinguishes missing, registered-unverified, and failed",
            missingPawnIo.PawnIoState == "not-installed" && missingPawnIo.PawnIoInstalled == false &&
            registeredPawnIo.PawnIoState == "registered-unverified" &&
            registeredPawnIo.PawnIoVersion == "2.1.0" &&
            failedPawnIo.PawnIoState == "probe-failed" && failedPawnIo.PawnIoInstalled == null &&
            failedPawnIo.ProbeErrorType?.Contains("UnauthorizedAccessException",
                StringComparison.Ordinal) == true);

        // The storage suites report straight to context.Report. CpuThermalCapabilityChecks returns
        // name and result pairs, which go through Expect.
        RunStorageContractSelfTests(context.Report);
        RunStorageSpacesMappingSelfTests(context.Report);
        foreach (var (name, result) in CpuThermalCapabilityChecks.RunCases())
            Expect(name, result);

        // Counts taken here split the summary. Everything before is reported as the provider
        // self-test, and the differences after the calls below are reported as reliability.
        var passedBeforeReliability = context.passed;
        var failedBeforeReliability = context.failed;
        RunSmartCtlProcessRunnerSelfTests(context.Report);
        RunWorkerFailureClassificationSelfTests(context.Report);
        AmdCompatibilityChecks.Run(context.Report);
        RunWorkerLifecycleSelfTests(context.Report);
        RunSnapshotWriteSelfTest(context.Report);
        RunSnapshotWritePolicySelfTests(context.Report);
        Console.WriteLine($"Telemetry provider self-test: {passedBeforeReliability} passed, {failedBeforeReliability} failed; " +
            $"reliability: {context.passed - passedBeforeReliability} passed, {context.failed - failedBeforeReliability} failed.");
        // Exit code 2 when any check in either part failed, otherwise 0.
        return context.failed == 0 ? 0 : 2;
    }
}
