/*
 * Tests the snapshot acceptance rules inside the current process by writing hand-built JSON
 * snapshot text to a temporary file and comparing each acceptance verdict with an expected
 * outcome. Run drives every case: Snapshot assembles the JSON from raw token fragments, and Check
 * writes it to one shared path, sets the file's write time, calls SensorSnapshotAcceptance.CheckAt
 * and appends a PASS or FAIL line. Later cases build SnapshotAcceptance records directly to test
 * the capability wire format and the advancement rules. The temporary directory is deleted in a
 * finally block, and the report succeeds only if every line starts with PASS.
 */
namespace QuateRen.Core;

/// <summary>
/// Ordinary-process proof for the production snapshot acceptance decisions.
/// It never spawns PawnIO or a sensor bridge.
/// </summary>
public static class SensorSnapshotAcceptanceSelfTest
{
    /// <summary>
    /// Runs every case in order and collects one line per case. Each line begins with PASS or FAIL,
    /// followed by the case name and the verdict details. Check catches no exceptions, so an
    /// exception from CheckAt leaves Run after the directory cleanup and no report is produced.
    /// </summary>
    public static SensorSnapshotAcceptanceSelfTestReport Run()
    {
        // Report lines in execution order. The overall result at the end depends only on each
        // line's PASS or FAIL prefix.
        List<string> lines = new();
        // A GUID in "N" format gives each run its own directory, so concurrent runs never
        // overwrite each other's snapshot file.
        string directory = Path.Combine(
            Path.GetTempPath(),
            "cco-snapshot-accept-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // Every Check call rewrites this single path. The cases therefore run one after another
        // and never see each other's content, because each write replaces the whole file.
        string path = Path.Combine(directory, "sensors.snapshot.json");
        try
        {
            // The baseline case uses all of Snapshot's defaults. Each later case changes one token
            // or section, so a failure points to that one change.
            Check("valid enhanced snapshot is accepted",
                Snapshot(), true, lines, path);
            // The default sensors array holds only an Other/Load row, so no raw CPU temperature is
            // exposed. These cases expect a mapped convenience temperature of 0, -1, 125 or 1000
            // to be refused when no raw row supports it.
            Check("unexposed CPU temperature cannot carry implausible mapped value 0", Snapshot(convenience:
                "{\"cpu\":{\"packageTempC\":0},\"gpus\":[],\"storage\":[]}"), false, lines, path);
            Check("unexposed CPU temperature cannot carry implausible mapped value -1", Snapshot(convenience:
                "{\"cpu\":{\"packageTempC\":-1},\"gpus\":[],\"storage\":[]}"), false, lines, path);
            Check("unexposed CPU temperature cannot carry implausible mapped value 125", Snapshot(convenience:
                "{\"cpu\":{\"packageTempC\":125},\"gpus\":[],\"storage\":[]}"), false, lines, path);
            Check("unexposed CPU temperature cannot carry implausible mapped value 1000", Snapshot(convenience:
                "{\"cpu\":{\"packageTempC\":1000},\"gpus\":[],\"storage\":[]}"), false, lines, path);
            Check("unexposed CPU power cannot carry implausible mapped value 0", Snapshot(convenience:
                "{\"cpu\":{\"packagePowerW\":0},\"gpus\":[],\"storage\":[]}"), false, lines, path);
            Check("unexposed CPU power cannot carry implausible mapped value -1", Snapshot(convenience:
                "{\"cpu\":{\"packagePowerW\":-1},\"gpus\":[],\"storage\":[]}"), false, lines, path);
            Check("unexposed CPU power cannot carry implausible mapped value 1000", Snapshot(convenience:
                "{\"cpu\":{\"packagePowerW\":1000},\"gpus\":[],\"storage\":[]}"), false, lines, path);
            // This is the control for the cases above: the same unexposed shape with mapped values
            // 50 and 20 is expected to be accepted.
            Check("unexposed but genuinely mapped CPU values remain valid",
                Snapshot(convenience: "{\"cpu\":{\"packageTempC\":50,\"packagePowerW\":20},\"gpus\":[],\"storage\":[]}"),
                true, lines, path);
            // Each of these cases changes the JSON type or exact text of one header token. The
            // quoted "false", the quoted "1", 1.0, 2, the upper-case mode and the quoted "true"
            // must all be refused instead of being coerced.
            Check("JSON string false is not boolean success",
                Snapshot(ok: "\"false\""), false, lines, path);
            Check("schemaVersion must be a JSON number",
                Snapshot(schema: "\"1\""), false, lines, path);
            Check("schemaVersion must be the supported integer token",
                Snapshot(schema: "1.0"), false, lines, path);
            Check("a future schema is not silently accepted",
                Snapshot(schema: "2"), false, lines, path);
            Check("host mode comparison is exact",
                Snapshot(mode: "\"ENHANCED\""), false, lines, path);
            Check("host elevation must be JSON true",
                Snapshot(elevated: "\"true\""), false, lines, path);
            // stale moves the file's write time ten minutes before now while the payload timestamp
            // stays current. This tests file age on its own, with no cutoff supplied.
            Check("stale content is rejected without an operation cutoff",
                Snapshot(), false, lines, path, stale: true);
            // The payload is ten minutes old and the cutoff is twenty minutes old. Passing the
            // cutoff must not rescue it, because the stale file age still applies.
            Check("an old snapshot stays stale even when it is newer than an older operation cutoff",
                Snapshot(generatedAtUtc: DateTime.UtcNow.AddMinutes(-10)), false, lines, path,
                stale: true, newerThanUtc: DateTime.UtcNow.AddMinutes(-20));
            Check("a future payload timestamp is rejected",
                Snapshot(generatedAtUtc: DateTime.UtcNow.AddMinutes(10)), false, lines, path);

            // A fixed UTC clock is passed as now, so the boundary arithmetic does not depend on
            // when the test runs.
            DateTime clock = new(2026, 8, 29, 5, 0, 0, DateTimeKind.Utc);
            // Tests that the boundary is inclusive. A payload at clock + MaximumFutureSkew is
            // expected to pass, and one tick more at clock + skew.Ticks + 1 is expected to fail.
            Check("payload at the shared two-second future boundary is accepted",
                Snapshot(generatedAtUtc: clock.Add(SensorSnapshotTiming.MaximumFutureSkew)),
                true, lines, path, clockUtc: clock);
            Check("payload one tick beyond the shared future boundary is rejected",
                Snapshot(generatedAtUtc: clock.AddTicks(SensorSnapshotTiming.MaximumFutureSkew.Ticks + 1)),
                false, lines, path, clockUtc: clock);
            // Repeats the boundary pair for the file write time. The payload sits exactly at the
            // clock, so only the file timestamp moves.
            Check("file timestamp at the shared two-second future boundary is accepted",
                Snapshot(generatedAtUtc: clock), true, lines, path, clockUtc: clock,
                fileWrittenUtc: clock.Add(SensorSnapshotTiming.MaximumFutureSkew));
            Check("file timestamp one tick beyond the shared future boundary is rejected",
                Snapshot(generatedAtUtc: clock), false, lines, path, clockUtc: clock,
                fileWrittenUtc: clock.AddTicks(SensorSnapshotTiming.MaximumFutureSkew.Ticks + 1));
            // pid is spliced in raw, so "null" becomes a JSON null and not the string "null".
            Check("producer pid is required for advancement proof",
                Snapshot(pid: "null"), false, lines, path);
            Check("producer sequence must be a positive integer",
                Snapshot(sequence: "0"), false, lines, path);
            // 1e999999 overflows any floating-point range. The expectation is a refusal verdict,
            // because Check has no handler and an exception would abort the whole run.
            Check("malformed huge schema is a refusal, not an exception",
                Snapshot(schema: "1e999999"), false, lines, path);
            // The array is non-empty but holds a bare number and no sensor objects, so it must not
            // count as hardware telemetry.
            Check("a scalar-only sensor array is not evidence of hardware telemetry",
                Snapshot(sensors: "[1]"), false, lines, path);

            // Both cases use the same raw CPU Package temperature row. With empty cpu convenience
            // it is expected to be refused, and with packageTempC 40 accepted, so the mapping is
            // what decides the verdict.
            Check("raw CPU package temperature requires its convenience mapping",
                Snapshot(sensors: "[{\"HardwareType\":\"Cpu\",\"SensorType\":\"Temperature\",\"SensorName\":\"CPU Package\",\"Value\":40}]", convenience: "{\"cpu\":{},\"gpus\":[],\"storage\":[]}"),
                false, lines, path);
            Check("raw CPU mapping control is accepted", Snapshot(sensors: "[{\"HardwareType\":\"Cpu\",\"SensorType\":\"Temperature\",\"SensorName\":\"CPU Package\",\"Value\":40}]", convenience: "{\"cpu\":{\"packageTempC\":40},\"gpus\":[],\"storage\":[]}"),
                true, lines, path);
            // The Tctl/Tdie sensor name, paired with matching convenience, is expected to count as
            // the package temperature.
            Check(
                "AMD Tctl/Tdie is recognized as the package-temperature capability",
                Snapshot(sensors: "[{\"HardwareType\":\"Cpu\",\"HardwareName\":\"AMD Ryzen 7 9800X3D\",\"HardwareIdentifier\":\"/amdcpu/0\",\"SensorType\":\"Temperature\",\"SensorName\":\"Core (Tctl/Tdie)\",\"Value\":55}]",
                    convenience: "{\"cpu\":{\"packageTempC\":55},\"gpus\":[],\"storage\":[]}"),
                true, lines, path);
            // A SuperIO temperature row with no Fan row is expected to be accepted: a missing fan
            // is not a broken bridge.
            Check("SuperIO without a fan tacho is capability absence, not bridge failure",
                Snapshot(sensors: "[{\"HardwareType\":\"SuperIO\",\"SensorType\":\"Temperature\",\"SensorName\":\"Mainboard\",\"Value\":35}]"),
                true, lines, path);
            // The valid GPU fan row must not cover for a SuperIO fan row whose Value is a string.
            Check("a GPU fan cannot validate a malformed SuperIO fan row",
                Snapshot(sensors: "[{\"HardwareType\":\"SuperIO\",\"SensorType\":\"Fan\",\"SensorName\":\"CPU Fan\",\"Value\":\"missing\"},{\"HardwareType\":\"GpuNvidia\",\"SensorType\":\"Fan\",\"SensorName\":\"GPU Fan\",\"Value\":900}]"),
                false, lines, path);
            // Tests the fan value range: 0 is accepted as a stopped fan, while -1 and 100000 are
            // expected to be refused.
            Check("a stopped zero-RPM SuperIO fan is a valid reading",
                Snapshot(sensors: "[{\"HardwareType\":\"SuperIO\",\"SensorType\":\"Fan\",\"SensorName\":\"CPU Fan\",\"Value\":0}]"),
                true, lines, path);
            Check("a negative SuperIO fan reading is refused",
                Snapshot(sensors: "[{\"HardwareType\":\"SuperIO\",\"SensorType\":\"Fan\",\"SensorName\":\"CPU Fan\",\"Value\":-1}]"),
                false, lines, path);
            Check("an implausibly huge SuperIO fan reading is refused",
                Snapshot(sensors: "[{\"HardwareType\":\"SuperIO\",\"SensorType\":\"Fan\",\"SensorName\":\"CPU Fan\",\"Value\":100000}]"),
                false, lines, path);
            // The name "Package Cores" only looks like a package name. Since it needs no mapping,
            // accepting the snapshot with empty cpu convenience shows it was not treated as
            // package power.
            Check("a merely package-like CPU power name is not promoted to package power",
                Snapshot(sensors: "[{\"HardwareType\":\"Cpu\",\"SensorType\":\"Power\",\"SensorName\":\"Package Cores\",\"Value\":20}]"),
                true, lines, path);
            // A raw GPU temperature needs at least one convenience GPU with a coreTempC. Here the
            // only GPU entry has null, so the snapshot is refused. In the next case a second entry
            // with 35 satisfies it.
            Check("raw GPU temperature requires a convenience GPU temperature",
                Snapshot(sensors: "[{\"HardwareType\":\"GpuNvidia\",\"SensorType\":\"Temperature\",\"SensorName\":\"GPU Core\",\"Value\":35}]",
                    convenience: "{\"cpu\":{},\"gpus\":[{\"name\":\"GPU\",\"coreTempC\":null}],\"storage\":[]}"),
                false, lines, path);
            Check("a valid second convenience GPU satisfies a raw GPU temperature",
                Snapshot(sensors: "[{\"HardwareType\":\"GpuNvidia\",\"SensorType\":\"Temperature\",\"SensorName\":\"GPU Core\",\"Value\":35}]",
                    convenience: "{\"cpu\":{},\"gpus\":[{\"name\":\"iGPU\",\"coreTempC\":null},{\"name\":\"dGPU\",\"coreTempC\":35}],\"storage\":[]}"),
                true, lines, path);
            // For storage, a definite healthState such as "warning" is enough even when both
            // percentages are null. The following case with "unknown" is expected to be refused.
            Check("categorical storage health satisfies mapping without a fabricated life percentage",
                Snapshot(sensors: "[{\"HardwareType\":\"Storage\",\"SensorType\":\"Level\",\"SensorName\":\"Health\",\"Value\":1}]",
                    convenience: "{\"cpu\":{},\"gpus\":[],\"storage\":[{\"healthState\":\"warning\",\"remainingLifePercent\":null,\"healthPercent\":null}]}"),
                true, lines, path);
            Check("unknown storage health does not satisfy a raw health mapping",
                Snapshot(sensors: "[{\"HardwareType\":\"Storage\",\"SensorType\":\"Level\",\"SensorName\":\"Health\",\"Value\":1}]",
                    convenience: "{\"cpu\":{},\"gpus\":[],\"storage\":[{\"healthState\":\"unknown\",\"remainingLifePercent\":null,\"healthPercent\":null}]}"),
                false, lines, path);
            // These rows carry no vendor-specific HardwareName or HardwareIdentifier. A zero
            // package temperature or power with empty convenience must therefore still fail
            // mapping, unlike the placeholder case that follows.
            Check("a non-AMD zero CPU package temperature retains strict mapping validation",
                Snapshot(sensors: "[{\"HardwareType\":\"Cpu\",\"SensorType\":\"Temperature\",\"SensorName\":\"CPU Package\",\"Value\":0}]",
                    convenience: "{\"cpu\":{},\"gpus\":[],\"storage\":[]}"),
                false, lines, path);
            Check("a non-AMD zero CPU package power retains strict mapping validation",
                Snapshot(sensors: "[{\"HardwareType\":\"Cpu\",\"SensorType\":\"Power\",\"SensorName\":\"CPU Package\",\"Value\":0}]",
                    convenience: "{\"cpu\":{},\"gpus\":[],\"storage\":[]}"),
                false, lines, path);
            // The result is kept so the next line can check its capabilities as well as the
            // verdict. Acceptance alone would not show whether the zero rows were counted as real
            // sensors.
            SnapshotAcceptance amdPlaceholders = Check(
                "finite zero Ryzen placeholders do not fail convenience mapping",
                Snapshot(sensors: "[{\"HardwareType\":\"Cpu\",\"HardwareName\":\"AMD Ryzen 7 9800X3D\",\"HardwareIdentifier\":\"/amdcpu/0\",\"SensorType\":\"Temperature\",\"SensorName\":\"Core (Tctl/Tdie)\",\"Value\":0},{\"HardwareType\":\"Cpu\",\"HardwareName\":\"AMD Ryzen 7 9800X3D\",\"HardwareIdentifier\":\"/amdcpu/0\",\"SensorType\":\"Power\",\"SensorName\":\"CPU Package\",\"Value\":0}]",
                    convenience: "{\"cpu\":{},\"gpus\":[],\"storage\":[]}"),
                true, lines, path);
            // Adds a separate report line. It passes only if the snapshot was accepted and neither
            // CPU temperature nor CPU power appears in Capabilities.
            lines.Add((amdPlaceholders.Accepted
                && !amdPlaceholders.Capabilities.HasFlag(SensorSnapshotCapabilities.CpuPackageTemperature)
                && !amdPlaceholders.Capabilities.HasFlag(SensorSnapshotCapabilities.CpuPackagePower)
                    ? "PASS" : "FAIL")
                + ": finite zero Ryzen placeholders do not claim CPU temperature or power capabilities — capabilities="
                + amdPlaceholders.Capabilities);
            SnapshotAcceptance intelPlaceholder = Check(
                "Hyper-V Intel zero package power is unavailable, not a failed bridge",
                Snapshot(sensors: "[{\"HardwareType\":\"Cpu\",\"HardwareName\":\"12th Gen Intel Core i9-12900K\",\"HardwareIdentifier\":\"/intelcpu/0\",\"SensorType\":\"Power\",\"SensorName\":\"CPU Package\",\"Value\":0,\"Min\":0,\"Max\":0}]",
                    convenience: "{\"cpu\":{},\"gpus\":[],\"storage\":[]}"),
                true, lines, path);
            lines.Add((intelPlaceholder.Accepted
                && !intelPlaceholder.Capabilities.HasFlag(SensorSnapshotCapabilities.CpuPackagePower)
                    ? "PASS" : "FAIL")
                + ": Intel zero package placeholder does not advertise power capability");
            // The same zero row with CpuPackagePower in required must be refused, because an
            // absent reading cannot meet a capability the caller already depends on.
            Check("Intel zero placeholder cannot replace a previously working power capability",
                Snapshot(sensors: "[{\"HardwareType\":\"Cpu\",\"HardwareName\":\"12th Gen Intel Core i9-12900K\",\"HardwareIdentifier\":\"/intelcpu/0\",\"SensorType\":\"Power\",\"SensorName\":\"CPU Package\",\"Value\":0,\"Min\":0,\"Max\":0}]",
                    convenience: "{\"cpu\":{},\"gpus\":[],\"storage\":[]}"),
                false, lines, path,
                required: SensorSnapshotCapabilities.CpuPackagePower);
            // Replace changes only the Value token from 0 to 20, leaving Min and Max at 0. A
            // nonzero reading is treated as genuine power, so it needs the packagePowerW mapping
            // it lacks.
            Check("genuine Intel package power still requires its convenience mapping",
                Snapshot(sensors: "[{\"HardwareType\":\"Cpu\",\"HardwareName\":\"12th Gen Intel Core i9-12900K\",\"HardwareIdentifier\":\"/intelcpu/0\",\"SensorType\":\"Power\",\"SensorName\":\"CPU Package\",\"Value\":0,\"Min\":0,\"Max\":0}]".Replace(
                        "\"Value\":0", "\"Value\":20", StringComparison.Ordinal),
                    convenience: "{\"cpu\":{},\"gpus\":[],\"storage\":[]}"),
                false, lines, path);
            // This accepted snapshot exposes and maps both CPU package temperature and power. Its
            // Capabilities then serve as the required set for the two regression cases below.
            SnapshotAcceptance baseline = Check(
                "an accepted baseline records its hardware capabilities",
                Snapshot(sensors: "[{\"HardwareType\":\"Cpu\",\"SensorType\":\"Temperature\",\"SensorName\":\"CPU Package\",\"Value\":40},{\"HardwareType\":\"Cpu\",\"SensorType\":\"Power\",\"SensorName\":\"CPU Package\",\"Value\":20}]",
                    convenience: "{\"cpu\":{\"packageTempC\":40,\"packagePowerW\":20},\"gpus\":[],\"storage\":[]}"),
                true, lines, path);
            // The default Snapshot has only the Other/Load row, so it cannot meet the baseline's
            // CPU capabilities and is expected to be refused.
            Check("an upgrade candidate cannot erase previously accepted capabilities",
                Snapshot(), false, lines, path,
                required: baseline.Capabilities);
            SnapshotAcceptance placeholderRegression = Check(
                "zero Ryzen placeholders cannot satisfy previously accepted CPU capabilities",
                Snapshot(sensors: "[{\"HardwareType\":\"Cpu\",\"HardwareName\":\"AMD Ryzen 7 9800X3D\",\"HardwareIdentifier\":\"/amdcpu/0\",\"SensorType\":\"Temperature\",\"SensorName\":\"Core (Tctl/Tdie)\",\"Value\":0},{\"HardwareType\":\"Cpu\",\"HardwareName\":\"AMD Ryzen 7 9800X3D\",\"HardwareIdentifier\":\"/amdcpu/0\",\"SensorType\":\"Power\",\"SensorName\":\"CPU Package\",\"Value\":0}]",
                    convenience: "{\"cpu\":{},\"gpus\":[],\"storage\":[]}"),
                false, lines, path,
                required: baseline.Capabilities);
            // Tests how the refusal is reported. Capabilities must be None, and Reason must
            // contain the prior-capability phrase, matched with an ordinal comparison.
            bool placeholderRejected = !placeholderRegression.Accepted
                && placeholderRegression.Capabilities == SensorSnapshotCapabilities.None
                && placeholderRegression.Reason.Contains(
                    "candidate lost previously accepted capabilities",
                    StringComparison.Ordinal);
            lines.Add((placeholderRejected ? "PASS" : "FAIL")
                + ": zero Ryzen placeholder regression reports the prior-capability loss — "
                + placeholderRegression.Reason);
            // Combines five capability flags so the wire round trip covers several named values at
            // once.
            SensorSnapshotCapabilities capabilityFixture =
                SensorSnapshotCapabilities.CpuPackageTemperature |
                SensorSnapshotCapabilities.CpuPackagePower |
                SensorSnapshotCapabilities.MotherboardFan |
                SensorSnapshotCapabilities.GpuTemperature |
                SensorSnapshotCapabilities.StorageHealth;
            // ToWire output must parse back to exactly the same flags. A bare numeric mask string
            // must be refused, so only the named form is accepted.
            string capabilityWire = SensorCapabilityRequirements.ToWire(capabilityFixture);
            bool capabilityRoundTrip =
                SensorCapabilityRequirements.TryParseWire(capabilityWire, out SensorSnapshotCapabilities parsedCapabilities)
                && parsedCapabilities == capabilityFixture;
            bool numericMaskRejected = !SensorCapabilityRequirements.TryParseWire(
                "63", out _);
            lines.Add((capabilityRoundTrip && numericMaskRejected ? "PASS" : "FAIL")
                + ": capability wire format round-trips names and refuses numeric masks — "
                + capabilityWire);

            // This record is built directly, without reading a file, so the advancement rules are
            // tested on their own. The positional "QuateRenSensorHost" argument fills the
            // source slot between GeneratedAtUtc and ProducerPid.
            SnapshotAcceptance currentAcceptance = new(
                Accepted: true,
                Reason: "accepted",
                Capabilities: 0,
                Sequence: 7,
                GeneratedAtUtc: DateTime.Parse("2026-08-29T00:00:00Z", System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime(),
                "QuateRenSensorHost",
                ProducerPid: 123);
            // Same sequence 7, timestamp one second later. A newer time alone must not count as
            // advancement.
            SnapshotAcceptance newerFrame = currentAcceptance with
            {
                GeneratedAtUtc = currentAcceptance.GeneratedAtUtc?.AddSeconds(1.0)
            };
            // Sequence 8 and one second later: this is the only variant expected to count as
            // advanced.
            SnapshotAcceptance higherSequence = currentAcceptance with
            {
                Sequence = currentAcceptance.Sequence + 1,
                GeneratedAtUtc = currentAcceptance.GeneratedAtUtc?.AddSeconds(1.0)
            };
            // Sequence 1, after 7, must count as a regression as well as not advancing.
            SnapshotAcceptance lowerSequence = currentAcceptance with
            {
                Sequence = 1,
                GeneratedAtUtc = currentAcceptance.GeneratedAtUtc?.AddSeconds(1.0)
            };
            // Identical to higherSequence except ProducerPid is 124 instead of 123. This separates
            // producer identity from sequence progress.
            SnapshotAcceptance replacementProducer = higherSequence with
            {
                ProducerPid = currentAcceptance.ProducerPid + 1
            };
            // A single condition covers all the rules. Only the strictly higher sequence from the
            // same pid advances, and the pid change also makes IsSameProducer false.
            bool advancementMatrix =
                !SensorSnapshotAcceptance.HasAdvanced(currentAcceptance, newerFrame)
                && SensorSnapshotAcceptance.HasAdvanced(currentAcceptance, higherSequence)
                && !SensorSnapshotAcceptance.HasAdvanced(currentAcceptance, lowerSequence)
                && SensorSnapshotAcceptance.HasRegressed(currentAcceptance, lowerSequence)
                && !SensorSnapshotAcceptance.HasAdvanced(currentAcceptance, replacementProducer)
                && !SensorSnapshotAcceptance.IsSameProducer(currentAcceptance, replacementProducer);
            lines.Add((advancementMatrix ? "PASS" : "FAIL")
                + ": bridge acceptance requires one producer with a strictly increasing sequence and timestamp");

            // A transient validation refusal resets the comparison baseline.
            // The next valid frame must become a new baseline, never the
            // second proof of an older pre-failure frame.
            SnapshotAcceptance? recoveringAdvancement = null;
            // Starting from null, the first accepted frame only sets the baseline. The
            // expectations are a false return and a result that is not Accepted.
            bool recoveryBaseline = SensorSnapshotAcceptance.ObserveAdvancement(
                ref recoveringAdvancement, currentAcceptance, out SnapshotAcceptance recoveryBaselineResult);
            SnapshotAcceptance transientRefusal = new(
                false,
                "transient refusal",
                SensorSnapshotCapabilities.None);
            bool transientRefused = SensorSnapshotAcceptance.ObserveAdvancement(
                ref recoveringAdvancement, transientRefusal, out _);
            // After the refusal, higherSequence (sequence 8) is expected to start a new baseline,
            // not to advance from the old sequence 7, so this call also returns false.
            bool recoveredRefused = SensorSnapshotAcceptance.ObserveAdvancement(
                ref recoveringAdvancement, higherSequence, out SnapshotAcceptance recoveredResult);
            SnapshotAcceptance recoveryContinuation = higherSequence with
            {
                Sequence = 9,
                GeneratedAtUtc = higherSequence.GeneratedAtUtc?.AddSeconds(1.0)
            };
            bool acceptedAfterRecovery = SensorSnapshotAcceptance.ObserveAdvancement(
                ref recoveringAdvancement, recoveryContinuation, out SnapshotAcceptance recoveryContinuationResult);
            // Checks the whole sequence of calls: baseline pending, refusal false, recovery
            // pending, continuation accepted. recoveringAdvancement is non-null here because it is
            // read after the last call.
            bool transientResetOnlyOnce =
                !recoveryBaseline && !recoveryBaselineResult.Accepted
                && !transientRefused && recoveringAdvancement != null
                && !recoveredRefused && !recoveredResult.Accepted
                && acceptedAfterRecovery && recoveryContinuationResult.Accepted;
            lines.Add((transientResetOnlyOnce ? "PASS" : "FAIL")
                + ": a rejected observation resets the two-frame proof");

            // Two accepted observations from a different producer are not
            // evidence that the original bridge survived.
            SnapshotAcceptance? originalProducerAdvancement = currentAcceptance;
            // With a pid-123 baseline, a pid-124 frame is expected to be refused. sameProducer
            // then confirms that the stored baseline now holds pid 124.
            bool replacementRefused = !SensorSnapshotAcceptance.ObserveAdvancement(
                ref originalProducerAdvancement, replacementProducer, out SnapshotAcceptance replacementResult);
            // Sequence 9 and two seconds after the original frame, from pid 124. It advances from
            // the replacement baseline, not from the original one.
            SnapshotAcceptance replacementContinuation = replacementProducer with
            {
                Sequence = replacementProducer.Sequence + 1,
                GeneratedAtUtc = replacementProducer.GeneratedAtUtc?.AddSeconds(1.0)
            };
            bool replacementAcceptedAfterRefusal = SensorSnapshotAcceptance.ObserveAdvancement(
                ref originalProducerAdvancement, replacementContinuation, out SnapshotAcceptance continuationResult);
            bool sameProducer = originalProducerAdvancement?.ProducerPid == replacementProducer.ProducerPid;
            bool replacementReset = replacementRefused
                && !replacementResult.Accepted
                && sameProducer
                && replacementAcceptedAfterRefusal
                && continuationResult.Accepted;
            lines.Add((replacementReset ? "PASS" : "FAIL")
                + ": a producer change resets the two-frame proof");

            // The baseline is sequence 7, and newerFrame keeps sequence 7 with a later timestamp.
            // The call must return false and give a result that is not Accepted.
            SnapshotAcceptance? samePayloadAdvancement = currentAcceptance;
            bool samePayloadRefused = !SensorSnapshotAcceptance.ObserveAdvancement(
                ref samePayloadAdvancement, newerFrame, out SnapshotAcceptance samePayloadResult)
                && !samePayloadResult.Accepted;
            lines.Add((samePayloadRefused ? "PASS" : "FAIL")
                + ": a non-advancing accepted frame is returned as pending, never success");
        }
        finally
        {
            // Only IOException and UnauthorizedAccessException are swallowed, so a locked
            // temporary directory cannot stop the report from being returned. Any other exception
            // still propagates.
            try { Directory.Delete(directory, recursive: true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // The report succeeds only if every collected line, including the extra capability and
        // advancement lines, starts with PASS.
        return new SensorSnapshotAcceptanceSelfTestReport(
            lines.TrueForAll(line => line.StartsWith("PASS", StringComparison.Ordinal)),
            lines);
    }

    /// <summary>
    /// Each string parameter is inserted raw as a JSON token, so callers pass quoted strings,
    /// numbers, null or whole arrays and objects as literal JSON text. The defaults give a snapshot
    /// in the supported schema, with an elevated host in "enhanced" mode, pid 123 and sequence 1.
    /// </summary>
    private static string Snapshot(
        string schema = "1", string ok = "true", string mode = "\"enhanced\"", string elevated = "true",
        string? sensors = null, string? convenience = null, DateTime? generatedAtUtc = null,
        string pid = "123", string sequence = "1")
    {
        // The default sensor row has type Other and type Load. It makes the array non-empty
        // without exposing any CPU, GPU, fan or storage reading that would need a convenience
        // mapping.
        sensors ??= "[{\"HardwareType\":\"Other\",\"SensorType\":\"Load\",\"SensorName\":\"Control\",\"Value\":1}]";
        convenience ??= "{\"cpu\":{},\"gpus\":[],\"storage\":[]}";
        // Doubled braces in the interpolated string produce literal JSON braces. The "o"
        // round-trip format writes generatedAtUtc as ISO 8601, and the source and error fields
        // never change.
        return
$"{{\n  \"schemaVersion\": {schema},\n  \"source\": \"QuateRenSensorHost\",\n  \"host\": {{ \"mode\": {mode}, \"elevated\": {elevated} }},\n  \"pid\": {pid},\n  \"sequence\": {sequence},\n  \"generatedAtUtc\": \"{(generatedAtUtc ?? DateTime.UtcNow):o}\",\n  \"ok\": {ok},\n  \"error\": null,\n  \"sensors\": {sensors},\n  \"convenience\": {convenience}\n}}";
    }

    /// <summary>
    /// Writes the JSON, sets the file's last write time, then asks CheckAt for a verdict at the
    /// chosen now. It returns the acceptance so callers can inspect Capabilities or Reason, and
    /// required passes a prior capability set through to CheckAt.
    /// </summary>
    private static SnapshotAcceptance Check(
        string name, string json, bool expected, List<string> lines, string path, bool stale = false,
        DateTime? newerThanUtc = null, SensorSnapshotCapabilities required = SensorSnapshotCapabilities.None,
        DateTime? clockUtc = null, DateTime? fileWrittenUtc = null)
    {
        // clockUtc pins now for the boundary cases. Otherwise the real time is read once, so the
        // file time and the CheckAt time use the same instant.
        DateTime now = clockUtc ?? DateTime.UtcNow;
        File.WriteAllText(path, json);
        // stale takes precedence over fileWrittenUtc and sets the write time ten minutes before
        // now. With neither set, the write time equals now.
        File.SetLastWriteTimeUtc(path, stale ? now.AddMinutes(-10) : (fileWrittenUtc ?? now));
        var acceptance = SensorSnapshotAcceptance.CheckAt(
            path, now, newerThanUtc, null, required);
        // A case passes when the verdict matches the expectation, so an expected refusal with any
        // reason counts as PASS. Cases needing a specific reason check it separately.
        bool passed = acceptance.Accepted == expected;
        lines.Add($"{(passed ? "PASS" : "FAIL")}: {name} — accepted={acceptance.Accepted}; {acceptance.Reason}");
        return acceptance;
    }
}
