/*
 * Reads a machine-wide sensor capability record from a JSON file and self-tests snapshot
 * capability discovery and runtime acceptance. Read maps the file's string fields onto enum values
 * and falls back to an Unknown record with a DateTime.MinValue stamp when the file is missing or
 * cannot be read or parsed. The self-test first runs SensorSnapshotAcceptance.DiscoverCapabilities
 * over synthetic in-memory snapshots. It then writes scratch snapshot files, so that CheckAt
 * judges them by both payload time and file write time. Each case adds one PASS or FAIL line, and
 * the report succeeds only when every line passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace QuateRen.Core
{
    /// <summary>
    /// The durable, machine-wide answer to one question: what does this machine actually sense. The
    /// record that says "Enhanced sensors were declined" or "this build has no enhanced sensor
    /// bridge" survives the process, because a fresh snapshot with no CPU temperature is otherwise
    /// indistinguishable between "suppressed" and "not supported".
    /// </summary>
    public sealed record SensorCapabilityRecord(
        SensorCapabilityState State,
        string Detail,
        DateTime StampUtc,
        SensorActivationPath Activation = SensorActivationPath.Unrecorded)
    {
        /// <summary>
        /// Shared by the Declined, Failed and Unavailable headlines, so changing it changes all
        /// three sentences at once.
        /// </summary>
        public const string LostReadings = "CPU package temperature, CPU package power, motherboard fan RPM and disk health";

        /// <summary>
        /// The sentence the banner and the System tab show. It names WHAT is missing, which is the
        /// thing the user can act on; "Enhanced sensors declined" alone is not.
        /// </summary>
        public string Headline => State switch
        {
            SensorCapabilityState.Enhanced    => "Enhanced sensors active.",
            SensorCapabilityState.Declined    => $"Enhanced sensors declined — {LostReadings} are unavailable.",
            SensorCapabilityState.Failed      => $"Enhanced sensors failed to install — {LostReadings} are unavailable.",
            SensorCapabilityState.Unavailable => $"This build has no enhanced sensor bridge — {LostReadings} are unavailable.",
            _                                 => "Enhanced sensor state unknown.",
        };

        /// <summary>
        /// Enhanced and Unknown both yield false; only the three states that name lost readings
        /// count as degraded.
        /// </summary>
        public bool IsDegraded =>
            State is SensorCapabilityState.Declined
                  or SensorCapabilityState.Failed
                  or SensorCapabilityState.Unavailable;
    }

    public static class SensorCapability
    {
        /// <summary>
        /// Resolved through CrystalPaths.Runtime on every Read; nothing is cached between calls.
        /// </summary>
        public const string FileLeaf = "sensor-capability.json";

        public static SensorCapabilityRecord Read()
        {
            try
            {
                var path = CrystalPaths.Runtime(FileLeaf);
                // A missing file gives the same Unknown/MinValue record as a corrupt one, so
                // callers cannot tell the two apart from the result.
                if (!File.Exists(path))
                    return new SensorCapabilityRecord(SensorCapabilityState.Unknown, "", DateTime.MinValue);

                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var root = doc.RootElement;
                // Matching is exact and case-sensitive: "Enhanced" or a numeric state falls to
                // Unknown, as does a missing property, because Str returns null for it.
                var state = Str(root, "state") switch
                {
                    "enhanced"    => SensorCapabilityState.Enhanced,
                    "declined"    => SensorCapabilityState.Declined,
                    "failed"      => SensorCapabilityState.Failed,
                    "unavailable" => SensorCapabilityState.Unavailable,
                    _             => SensorCapabilityState.Unknown,
                };
                // RoundtripKind keeps a trailing "Z" as DateTimeKind.Utc; a null or unparsable
                // value makes TryParse return false, giving DateTime.MinValue.
                var stamp = DateTime.TryParse(Str(root, "stampUtc"), null,
                    DateTimeStyles.RoundtripKind, out var t) ? t : DateTime.MinValue;
                // Any activation value other than the two exact strings, including a missing one,
                // is recorded as Unrecorded.
                var activation = Str(root, "activation") switch
                {
                    "customer"    => SensorActivationPath.Customer,
                    "development" => SensorActivationPath.Development,
                    _             => SensorActivationPath.Unrecorded,
                };
                // A missing or non-string detail becomes an empty string, so Detail is never null
                // here.
                return new SensorCapabilityRecord(state, Str(root, "detail") ?? "", stamp, activation);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                // Only I/O, JSON and access failures are absorbed; any other exception type
                // propagates to the caller.
                return new SensorCapabilityRecord(SensorCapabilityState.Unknown, "", DateTime.MinValue);
            }
        }

        /// <summary>
        /// Returns null unless the element is an object holding the property as a JSON string, so a
        /// wrong root shape or wrong value type reads the same as absence.
        /// </summary>
        private static string? Str(JsonElement o, string name) =>
            o.ValueKind == JsonValueKind.Object &&
            o.TryGetProperty(name, out var v) &&
            v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;
    }

    /// <summary>
    /// Result of the capability-discovery self-test: overall success and one PASS/FAIL line per case.
    /// </summary>
    public sealed record SensorCapabilityDiscoverySelfTestReport(
        bool Success,
        IReadOnlyList<string> Lines);

    public static class SensorCapabilityDiscoverySelfTest
    {
        /// <summary>
        /// Runs <see cref="SensorSnapshotAcceptance.DiscoverCapabilities"/> against synthetic
        /// snapshots: disk health status, lifespan and legacy percentage coverage, invalid and
        /// missing storage evidence, an invalid snapshot shape and aggregate GPU coverage. It then
        /// writes scratch snapshots to check runtime acceptance for freshness, future timestamps
        /// and producer identity/sequence. Reading a snapshot NEVER rewrites it.
        /// </summary>
        public static SensorCapabilityDiscoverySelfTestReport Run()
        {
            var lines = new List<string>();
            // A fixed UTC instant makes every payload timestamp, file time and freshness check
            // deterministic regardless of the real clock.
            var now = new DateTime(2026, 9, 1, 12, 0, 0, DateTimeKind.Utc);

            // For each Disk case, true means discovery must report exactly StorageHealth and false
            // exactly None; the default sensor row must add no other flag for a true case to pass.
            Disk("Windows health status supplies coverage without a raw health row or a percentage",
                "[{\"name\":\"Disk\",\"healthState\":\"healthy\",\"remainingLifePercent\":null,\"healthPercent\":null}]", true, null, lines, now);
            Disk("warning status remains usable health evidence",
                "[{\"name\":\"Disk\",\"healthState\":\"warning\"}]", true, null, lines, now);
            Disk("critical status remains usable health evidence",
                "[{\"name\":\"Disk\",\"healthState\":\"critical\"}]", true, null, lines, now);
            Disk("remaining lifespan supplies coverage without manufacturing health status",
                "[{\"name\":\"Disk\",\"healthState\":\"unknown\",\"remainingLifePercent\":73,\"healthPercent\":null}]", true, null, lines, now);
            Disk("zero remaining lifespan is measured coverage, not missing data",
                "[{\"name\":\"Disk\",\"remainingLifePercent\":0}]", true, null, lines, now);
            Disk("one hundred percent remaining lifespan remains valid",
                "[{\"name\":\"Disk\",\"remainingLifePercent\":100}]", true, null, lines, now);
            Disk("legacy measured health percentage retains coverage",
                "[{\"name\":\"Disk\",\"healthPercent\":82}]", true, null, lines, now);
            // Supplies a raw Storage/Level/Health row beside a valid mapped status; the two
            // together are expected to keep coverage.
            Disk("raw health and mapped status agree on coverage",
                "[{\"name\":\"Disk\",\"healthState\":\"warning\"}]", true,
                "[{\"HardwareType\":\"Storage\",\"SensorType\":\"Level\",\"SensorName\":\"Health\",\"Value\":1}]", lines, now);
            Disk("unknown status with absent lifespan does not claim health coverage",
                "[{\"name\":\"Disk\",\"healthState\":\"unknown\",\"remainingLifePercent\":null,\"healthPercent\":null}]", false, null, lines, now);
            Disk("missing storage evidence does not claim health coverage",
                "[]", false, null, lines, now);
            Disk("invalid categorical status does not claim health coverage",
                "[{\"name\":\"Disk\",\"healthState\":\"good\"}]", false, null, lines, now);
            Disk("text is not a measured lifespan percentage",
                "[{\"name\":\"Disk\",\"remainingLifePercent\":\"73\"}]", false, null, lines, now);
            Disk("negative lifespan does not claim health coverage",
                "[{\"name\":\"Disk\",\"remainingLifePercent\":-1}]", false, null, lines, now);
            Disk("out-of-range legacy percentage does not claim health coverage",
                "[{\"name\":\"Disk\",\"healthPercent\":101}]", false, null, lines, now);
            Disk("non-finite numeric overflow does not claim health coverage",
                "[{\"name\":\"Disk\",\"remainingLifePercent\":1e999}]", false, null, lines, now);
            Disk("invalid storage row shape does not claim health coverage",
                "[1,null]", false, null, lines, now);
            Disk("a valid status is not erased by absent or invalid lifespan",
                "[{\"name\":\"Disk\",\"healthState\":\"warning\",\"remainingLifePercent\":-1}]", true, null, lines, now);
            // The same raw row paired with an "unknown" mapped status must yield None, so the raw
            // row alone cannot grant coverage.
            Disk("raw health without its valid mapping is rejected",
                "[{\"name\":\"Disk\",\"healthState\":\"unknown\"}]", false,
                "[{\"HardwareType\":\"Storage\",\"SensorType\":\"Level\",\"SensorName\":\"Health\",\"Value\":1}]", lines, now);
            // Passing "[]" for sensors replaces the default row, and that empty list must override
            // an otherwise valid healthy status.
            Disk("an empty raw sensor list cannot be made valid by mapped storage",
                "[{\"name\":\"Disk\",\"healthState\":\"healthy\"}]", false, "[]", lines, now);
            // A root that is an array, not an object, is expected to produce no capability at all.
            using (var root = JsonDocument.Parse("[]"))
            {
                Expect("invalid snapshot shape reports no coverage",
                    SensorSnapshotAcceptance.DiscoverCapabilities(root.RootElement) == SensorSnapshotCapabilities.None,
                    "array root", lines);
            }
            // Two adapters each carry one of temperature or power; the expected result is the
            // union of both flags, proving coverage is aggregated across GPUs.
            using (var gpuDoc = JsonDocument.Parse(Snapshot(now,
                "[{\"HardwareType\":\"GpuAmd\",\"HardwareIdentifier\":\"/gpu/0\",\"SensorType\":\"Temperature\",\"SensorName\":\"GPU Core\",\"Value\":45}," +
                "{\"HardwareType\":\"GpuAmd\",\"HardwareIdentifier\":\"/gpu/1\",\"SensorType\":\"Power\",\"SensorName\":\"GPU Package\",\"Value\":35}]",
                "[]",
                "[{\"name\":\"GPU A\",\"coreTempC\":45,\"powerW\":null},{\"name\":\"GPU B\",\"coreTempC\":null,\"powerW\":35}]")))
            {
                var capabilities = SensorSnapshotAcceptance.DiscoverCapabilities(gpuDoc.RootElement);
                Expect("GPU coverage is the machine aggregate, not a selected-adapter claim",
                    capabilities == (SensorSnapshotCapabilities.GpuTemperature | SensorSnapshotCapabilities.GpuPower),
                    $"coverage={capabilities}; GPU A has temperature only, GPU B power only", lines);
            }

            // Exercise the real payload path through the real runtime freshness acceptance, entirely
            // within a scratch snapshot. The file is removed before this proof returns.
            var directory = Path.Combine(Path.GetTempPath(), "cco-capability-discovery-" + Guid.NewGuid().ToString("N"));
            // A fresh GUID-named directory keeps concurrent runs from sharing the scratch file.
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "sensors.snapshot.json");
            try
            {
                Runtime("fresh status-only disk satisfies required storage coverage", now, now,
                    "[{\"name\":\"Disk\",\"healthState\":\"healthy\"}]", true);
                Runtime("fresh lifespan-only disk satisfies required storage coverage", now, now,
                    "[{\"name\":\"Disk\",\"remainingLifePercent\":73}]", true);
                Runtime("unknown disk evidence cannot satisfy required storage coverage", now, now,
                    "[{\"name\":\"Disk\",\"healthState\":\"unknown\"}]", false);
                // Payload generated 11 seconds before now with a fresh file time; the case expects
                // RuntimeFreshnessLimit to reject it on payload age alone.
                Runtime("stale disk payload remains rejected even when the file timestamp is fresh",
                    now.AddSeconds(-11), now,
                    "[{\"name\":\"Disk\",\"healthState\":\"healthy\"}]", false);
                // The reverse: the payload is fresh but the file's write time is 11 seconds old,
                // and rejection is still expected.
                Runtime("stale disk file remains rejected even when its payload timestamp is fresh", now,
                    now.AddSeconds(-11),
                    "[{\"name\":\"Disk\",\"healthState\":\"healthy\"}]", false);
                // A payload stamped 3 seconds after now is expected to fail the future-timestamp
                // allowance.
                Runtime("future disk evidence beyond the two-second allowance remains rejected", now.AddSeconds(3), now,
                    "[{\"name\":\"Disk\",\"healthState\":\"healthy\"}]", false);
                // A pid of 0 with otherwise valid storage must still be rejected.
                Runtime("health coverage cannot bypass the producer identity check", now, now,
                    "[{\"name\":\"Disk\",\"healthState\":\"healthy\"}]", false, "0");
                // Keeps pid 123 but sets sequence to 0, which must also be rejected.
                Runtime("health coverage cannot bypass the producer sequence check", now, now,
                    "[{\"name\":\"Disk\",\"healthState\":\"healthy\"}]", false, "123", "0");
            }
            finally
            {
                // A cleanup failure is recorded as a FAIL line, so it makes the whole report
                // unsuccessful.
                try { File.Delete(path); Directory.Delete(directory); }
                catch (IOException cleanupFailure) { Expect("scratch cleanup", false, cleanupFailure.Message, lines); }
                catch (UnauthorizedAccessException cleanupFailure) { Expect("scratch cleanup", false, cleanupFailure.Message, lines); }
            }

            // An empty line list counts as failure, so a run that recorded nothing can never
            // report success.
            return new SensorCapabilityDiscoverySelfTestReport(
                lines.Count > 0 && lines.TrueForAll(static line => line.StartsWith("PASS", StringComparison.Ordinal)),
                lines);

            // Every Runtime case overwrites the same scratch path, so the cases must run one after
            // another.
            void Runtime(
                string name,
                DateTime generated,
                DateTime written,
                string storage,
                bool expected,
                string pid = "123",
                string sequence = "1")
            {
                // The pid and sequence strings are inserted into the JSON unquoted, so they become
                // numbers.
                File.WriteAllText(path,
                    Snapshot(generated, "[{\"HardwareType\":\"Other\",\"SensorType\":\"Load\",\"SensorName\":\"Control\",\"Value\":1}]", storage, "[]", pid, sequence));
                // Set after writing, because the write itself would stamp the real current time
                // onto the file.
                File.SetLastWriteTimeUtc(path, written);
                // The fixed now, not the clock, is passed, so payload and file ages are measured
                // against the synthetic instant.
                var result = SensorSnapshotAcceptance.CheckAt(path, now, null, SensorSnapshotTiming.RuntimeFreshnessLimit, SensorSnapshotCapabilities.StorageHealth);
                Expect(name, result.Accepted == expected, $"accepted={result.Accepted}; {result.Reason}", lines);
            }
        }

        /// <summary>
        /// The $$ raw string keeps single braces as literal JSON and uses double braces as holes;
        /// sensors, storage and gpus are spliced in as raw JSON, and generated uses the "o"
        /// round-trip format.
        /// </summary>
        private static string Snapshot(
            DateTime generated,
            string sensors,
            string storage,
            string gpus = "[]",
            string pid = "123",
            string sequence = "1") =>
            $$"""
            {
              "schemaVersion":1,"source":"QuateRenSensorHost","ok":true,
              "pid":{{pid}},"sequence":{{sequence}},"generatedAtUtc":"{{generated:o}}",
              "host":{"mode":"enhanced","elevated":true},
              "sensors":{{sensors}},
              "convenience":{"cpu":{},"gpus":{{gpus}},"storage":{{storage}}}
            }
            """;

        /// <summary>
        /// Run's success check depends on each line starting with the exact "PASS" prefix produced
        /// here.
        /// </summary>
        private static void Expect(string name, bool passed, string detail, List<string> lines) =>
            lines.Add($"{(passed ? "PASS" : "FAIL")}: {name} — {detail}");

        private static void Disk(
            string name,
            string storage,
            bool expected,
            string? sensors,
            List<string> lines,
            DateTime now)
        {
            // When no sensors are given, a single Other/Load row stands in so that the sensor list
            // is not empty.
            using var doc = JsonDocument.Parse(Snapshot(now, sensors ?? "[{\"HardwareType\":\"Other\",\"SensorType\":\"Load\",\"SensorName\":\"Control\",\"Value\":1}]", storage));
            // Captured before discovery and compared afterwards, so each case also asserts the
            // snapshot text is unchanged.
            var raw = doc.RootElement.GetRawText();
            var actual = SensorSnapshotAcceptance.DiscoverCapabilities(doc.RootElement);
            var required = expected ? SensorSnapshotCapabilities.StorageHealth : SensorSnapshotCapabilities.None;
            Expect(name, actual == required && doc.RootElement.GetRawText() == raw, $"coverage={actual}; expected={required}; snapshot unchanged", lines);
        }
    }
}
