/*
 * Runs a self-test suite for the motherboard fan recovery guardian against synthetic records and
 * one throwaway child process, printing a PASS or FAIL line for each check. Every result,
 * including those from the helper suites that are handed the local Check, lands in one
 * passed/failed tally. One shared protected-state fixture is serialized into fresh JSON copies,
 * and each copy is tampered in a single way to drive journal validation, legacy retirement and
 * owner-heartbeat matching. A real PowerShell child then exercises process binding and fencing.
 * ExpectRejection turns the expected validation exceptions into true.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuateRen.Core;

namespace QuateRen.SensorHost;

/// <summary>
/// Run returns 0 when every check passed and 1 otherwise; ExpectRejection is the shared helper for
/// checks that must throw.
/// </summary>
internal static class MotherboardFanRecoveryChecks
{
    internal static int Run()
    {
        // Both counters are captured by the local Check closure, so every nested suite that
        // receives Check adds to the same totals used in the final summary.
        int passed = 0, failed = 0;
        // Writes the result line and counts it; nothing here stops on failure, so later checks
        // still run after a FAIL.
        void Check(string name, bool ok)
        {
            Console.WriteLine((ok ? "PASS " : "FAIL ") + "motherboard guardian " + name);
            if (ok) passed++; else failed++;
        }
        // Prefixes diagnostic sub-checks so their lines are distinguishable while still counting
        // toward the same totals.
        void Diagnostic(string name, bool ok) => Check("diagnostics " + name, ok);
        // Of the four flag combinations tried, only (true, false, false) is expected to permit
        // retirement; any other true flag keeps the worker in place.
        Check("stays until durable fan recovery is complete after app exit",
            !MotherboardFanRecoveryWorker.CanRetire(true, false, true));
        Check("stays while collector cleanup owns fan hardware",
            !MotherboardFanRecoveryWorker.CanRetire(true, true, false));
        Check("remains available while app runs",
            !MotherboardFanRecoveryWorker.CanRetire(false, false, false));
        Check("retires only after app, collector and recovery are finished",
            MotherboardFanRecoveryWorker.CanRetire(true, false, false));
        // The recorder suite reports each of its own checks through Diagnostic and must also
        // return 0 for this summary check to pass.
        Check("bounded diagnostic history survives service replacement without hardware access",
            SensorFlightRecorderChecks.Run(Diagnostic) == 0);

        // One attempts counter is reset before each retry fixture so the check can assert exactly
        // how many times Read invoked the reader.
        int attempts = 0;
        // The reader throws an IOException with a specific HResult on calls one and two and
        // returns 7 on call three. Passing needs Read to retry that HResult and succeed on the
        // third attempt; the second argument is an empty callback.
        int retryResult = FanRecordRetry.Read<int>(() =>
        {
            if (++attempts < 3) throw new IOException("fixture replacement", unchecked((int)0x80070020));
            return 7;
        }, () => { });
        Check("atomic replacement sharing failures reread fresh bytes within three attempts",
            retryResult == 7 && attempts == 3);

        attempts = 0;
        bool failClosed = false;
        try
        {
            // The reader always throws with a different HResult; the IOException must escape after
            // exactly three attempts, so Read caps retries at three and returns no value.
            FanRecordRetry.Read<int>(() => { attempts++; throw new IOException("fixture lock", unchecked((int)0x80070021)); }, () => { });
        }
        catch (IOException) { failClosed = true; }
        Check("persistent record lock fails closed without caching a heartbeat",
            failClosed && attempts == 3);

        attempts = 0;
        bool security = false;
        try
        {
            // An UnauthorizedAccessException must propagate after a single attempt, meaning Read
            // does not retry this type.
            FanRecordRetry.Read<int>(() => { attempts++; throw new UnauthorizedAccessException("fixture ACL"); }, () => { });
        }
        catch (UnauthorizedAccessException) { security = true; }
        Check("record security rejection is never retried or accepted", security && attempts == 1);

        attempts = 0;
        bool malformed = false;
        // InvalidDataException is likewise expected to surface on the first attempt with no retry.
        try { FanRecordRetry.Read<int>(() => { attempts++; throw new InvalidDataException("fixture malformed"); }, () => { }); }
        catch (InvalidDataException) { malformed = true; }
        Check("invalid records cannot borrow previous healthy state", malformed && attempts == 1);

        attempts = 0;
        // FileNotFoundException on the first call followed by 9 on the second means Read treats a
        // missing file as retryable, expecting two attempts.
        retryResult = FanRecordRetry.Read<int>(() =>
        {
            if (++attempts == 1) throw new FileNotFoundException("fixture replaced leaf");
            return 9;
        }, () => { });
        Check("replaced leaf is reopened rather than treated as uninstalled", retryResult == 9 && attempts == 2);

        // The Detail text carries an exception message, and the expected reason keeps only the
        // state and the exception type name, with the message text dropped.
        var guardian = new MotherboardFanGuardianStatus
        {
            SchemaVersion = 1, Pid = 123, StartUtcTicks = 1, Sequence = 1,
            State = "blocked", Detail = "IOException: private path must not be exported"
        };
        Check("watchdog rejection retains only a bounded safe failure category",
            MotherboardFanControlCore.GuardianRejectionReason(guardian, DateTime.UtcNow, "", "",
                (_, _) => true, -1) == "guardian-state-blocked-IOException");

        // Captured once so the owner start time, the heartbeat, and later OwnerHeartbeatMatches
        // calls all measure against the same instant.
        var now = DateTime.UtcNow;
        MotherboardEmptySessionChecks.Run(Check);
        // A 64-character machine key, the same length as the digest strings used for other fields.
        var machine = new string('A', 64);
        var identity = new Nct6687DrIdentity(machine, "MSI", "PRO X870E-P WIFI (MS-7E70)", "2.0",
            "/lpc/nct6687dr/0", "NCT6687DR", 0x92, 0x2E, 0x296,
            "1D76DE7080BCAA8B568AC2A5D4F36F35D07954B57CF24007E0669A5B707C640E");
        // A schema-default baseline with one control and two saved registers, reused as the
        // template for most journal fixtures below.
        var baseline = new Nct6687DrBaseline
        {
            Identity = identity,
            ControlIds = ["/lpc/nct6687dr/0/control/0"],
            Registers = new Dictionary<ushort, byte> { [0xA00] = 0, [0xA28] = 91 }
        };
        // The same options must be used everywhere a digest is compared, because differently
        // formatted JSON would hash differently.
        var options = MotherboardFanControlFiles.JsonOptions;
        string baselineJson = JsonSerializer.Serialize(baseline, options);
        // A pending-recovery journal. HardwareIdentity hashes the identity serialized without
        // options, whereas BaselineJson uses options, so each digest must be recomputed the same
        // way when a fixture is rebuilt. The owner started one minute before now, with heartbeat
        // at now and sequence 7.
        var state = new MotherboardFanProtectedState
        {
            Epoch = Guid.NewGuid().ToString("N"), MachineKey = machine,
            HardwareIdentity = MotherboardFanControlCore.Digest(JsonSerializer.Serialize(identity)),
            BaselineJson = baselineJson,
            BaselineSha256 = MotherboardFanControlCore.Digest(baselineJson),
            ControlIds = baseline.ControlIds, OwnerPid = 1234,
            OwnerStartUtcTicks = now.AddMinutes(-1).Ticks, OwnerExecutableSha256 = new string('C', 64),
            RecoveryPending = true, HeartbeatUtc = now, Sequence = 7
        };
        // Returns a fresh mutable copy on every call, so tampering with one fixture never leaks
        // into another or into current.
        JsonObject Fields() => JsonNode.Parse(JsonSerializer.Serialize(state, options))!.AsObject();
        // Rebuilds a journal from a snapshot, rederiving the hardware digest, baseline bytes,
        // baseline digest and control list. Every outer hash is therefore consistent, and only the
        // snapshot's own content can cause rejection.
        JsonObject BuildJournal(Nct6687DrBaseline snapshot)
        {
            string snapshotJson = JsonSerializer.Serialize(snapshot, options);
            string journalJson = JsonSerializer.Serialize(state with
            {
                HardwareIdentity = MotherboardFanControlCore.Digest(JsonSerializer.Serialize(snapshot.Identity)),
                BaselineJson = snapshotJson,
                BaselineSha256 = MotherboardFanControlCore.Digest(snapshotJson),
                ControlIds = snapshot.ControlIds
            }, options);
            return JsonNode.Parse(journalJson)!.AsObject();
        }
        var current = Fields();
        // Runs outside any catch. If the untouched journal were rejected, the exception would
        // escape Run, so the true check below is reached only on acceptance.
        MotherboardFanRecoveryWorker.ValidatePendingJournal(current, machine);
        Check("accepts only a complete current-machine original-register journal", true);
        // Every field is unchanged except the machine key passed in, so the rejection comes only
        // from the machine mismatch.
        Check("rejects a journal copied from another PC", ExpectRejection(() =>
            MotherboardFanRecoveryWorker.ValidatePendingJournal(Fields(), new string('D', 64))));
        // The embedded baseline's machineId is changed and its digest recomputed, leaving the
        // identity mismatch as the only reason to reject.
        var wrongBaseline = Fields();
        var copiedBaseline = JsonNode.Parse(baselineJson)!.AsObject();
        copiedBaseline["identity"]!["machineId"] = new string('E', 64);
        wrongBaseline["baselineJson"] = copiedBaseline.ToJsonString();
        wrongBaseline["baselineSha256"] = MotherboardFanControlCore.Digest(copiedBaseline.ToJsonString());
        Check("rejects copied baseline identity even with a recomputed content hash", ExpectRejection(() =>
            MotherboardFanRecoveryWorker.ValidatePendingJournal(wrongBaseline, machine)));
        // Replaces the stored hardware digest while the embedded identity stays the same, so the
        // two no longer agree.
        var wrongBoard = Fields(); wrongBoard["hardwareIdentity"] = new string('F', 64);
        Check("rejects hardware identity which differs from the actual saved identity", ExpectRejection(() =>
            MotherboardFanRecoveryWorker.ValidatePendingJournal(wrongBoard, machine)));
        // Keeps the baseline bytes but breaks their recorded digest.
        var changed = Fields(); changed["baselineSha256"] = new string('F', 64);
        Check("rejects altered baseline bytes before process fencing", ExpectRejection(() =>
            MotherboardFanRecoveryWorker.ValidatePendingJournal(changed, machine)));
        // Appends the existing control id a second time, producing two identical entries.
        var duplicate = Fields(); duplicate["controlIds"]!.AsArray().Add(baseline.ControlIds[0]);
        Check("rejects duplicate control identities", ExpectRejection(() =>
            MotherboardFanRecoveryWorker.ValidatePendingJournal(duplicate, machine)));
        // Swaps in a single different control id, so the journal roster no longer equals the
        // baseline's roster.
        var mismatchedRoster = Fields();
        mismatchedRoster["controlIds"] = new JsonArray("/lpc/nct6687dr/0/control/1");
        Check("rejects valid journal controls which differ from the original baseline before process fencing",
            ExpectRejection(() => MotherboardFanRecoveryWorker.ValidatePendingJournal(mismatchedRoster, machine)));
        // An empty baseline string for a pending recovery must throw one of the exceptions
        // ExpectRejection accepts.
        var noBaseline = Fields(); noBaseline["baselineJson"] = "";
        Check("rejects pending recovery without complete original settings", ExpectRejection(() =>
            MotherboardFanRecoveryWorker.ValidatePendingJournal(noBaseline, machine)));
        // Each iteration corrupts one aspect of the baseline: schema set to 3, an extra register
        // key 123, or register key 2560 (0xA00, saved as 0) changed to 1. The digest is recomputed
        // so only the content is at fault.
        foreach (string field in new[] { "schema", "register", "manual" })
        {
            var bad = Fields();
            var originalRaw = JsonNode.Parse(baselineJson)!.AsObject();
            if (field == "schema") originalRaw["schema"] = 3;
            else if (field == "register") originalRaw["registers"]!.AsObject()["123"] = 1;
            else originalRaw["registers"]!.AsObject()["2560"] = 1;
            bad["baselineJson"] = originalRaw.ToJsonString();
            bad["baselineSha256"] = MotherboardFanControlCore.Digest(originalRaw.ToJsonString());
            Check("rejects malformed original " + field + " before process termination", ExpectRejection(() =>
                MotherboardFanRecoveryWorker.ValidatePendingJournal(bad, machine)));
        }
        // A schema-2 baseline with two controls and four registers, used to show the second schema
        // is accepted alongside the first.
        string[] directIds = [baseline.ControlIds[0], "/lpc/nct6687dr/0/control/10"];
        var directBaseline = new Nct6687DrBaseline
        {
            Schema = 2, Identity = identity, ControlIds = directIds,
            Registers = new Dictionary<ushort, byte>
            {
                [0xA00] = 0, [0xA28] = 91, [0x80F] = 1, [0x265] = 77
            }
        };
        // The outer control list and baseline digest are rewritten to match the schema-2 baseline,
        // keeping the rest of the current journal.
        var directJournal = Fields();
        string directJson = JsonSerializer.Serialize(directBaseline, options);
        directJournal["controlIds"] = new JsonArray(directIds.Select(id => JsonValue.Create(id)!)
            .ToArray());
        directJournal["baselineJson"] = directJson;
        directJournal["baselineSha256"] = MotherboardFanControlCore.Digest(directJson);
        // Must not throw; a throw would abort Run before the following check records a result.
        MotherboardFanRecoveryWorker.ValidatePendingJournal(directJournal, machine);
        Check("accepts exact CPU and direct chassis schema-two recovery without weakening schema-one validation", true);
        // Two baselines crossed with two recorded library digests give four checks. The check
        // label calls the first digest current and the other legacy.
        foreach (var original in new[] { baseline, directBaseline })
            foreach (string recordedDigest in new[]
            {
                "1D76DE7080BCAA8B568AC2A5D4F36F35D07954B57CF24007E0669A5B707C640E",
                "984B539048880D37257A5EDEAB36378152C54943069F400D68A34565292D35DA"
            })
            {
                // A with-expression copies the identity and changes only the recorded library
                // digest.
                var recordedIdentity = original.Identity with { AssemblySha256 = recordedDigest };
                var historical = new Nct6687DrBaseline
                {
                    Schema = original.Schema, Identity = recordedIdentity,
                    ControlIds = original.ControlIds.ToArray(),
                    Registers = new Dictionary<ushort, byte>(original.Registers)
                };
                // BuildJournal rederives every outer digest from the historical snapshot, so
                // validation sees an internally consistent journal.
                var raw = BuildJournal(historical);
                string rawText = raw.ToJsonString(options);
                // Both validations must pass without throwing. Afterwards the check requires the
                // JSON text to be unchanged and baselineJson to equal the snapshot's exact
                // serialization, so validation may not rewrite the journal.
                MotherboardFanRecoveryWorker.ValidatePendingJournal(raw, machine);
                MotherboardFanRecoveryWorker.ValidateAttachedRecoveryIdentity(
                    identity, recordedIdentity, raw["hardwareIdentity"]!.GetValue<string>());
                Check($"schema-{original.Schema} reviewed {(recordedDigest == "1D76DE7080BCAA8B568AC2A5D4F36F35D07954B57CF24007E0669A5B707C640E" ? "current" : "legacy")} recovery preserves original baseline bytes and both digests",
                    raw.ToJsonString(options) == rawText &&
                    raw["baselineJson"]!.GetValue<string>() == JsonSerializer.Serialize(historical, options));
            }
        // A third library digest is treated as the installed predecessor, yielding three checks
        // per baseline.
        foreach (var original in new[] { baseline, directBaseline })
        {
            var installedIdentity = original.Identity with
            {
                AssemblySha256 = "1A088D6264487401C7E11B4D9A1FF4E05BDBD693757BABEF8F77F15F4EAA84A9"
            };
            var predecessor = new Nct6687DrBaseline
            {
                Schema = original.Schema, Identity = installedIdentity,
                ControlIds = original.ControlIds.ToArray(),
                Registers = new Dictionary<ushort, byte>(original.Registers)
            };
            // before is the serialized journal, used both to detect mutation and as the source for
            // the completed copy.
            var raw = BuildJournal(predecessor);
            string before = raw.ToJsonString(options);
            Check($"installed predecessor schema-{original.Schema} pending recovery keeps its exact baseline",
                !ExpectRejection(() =>
                {
                    MotherboardFanRecoveryWorker.ValidatePendingJournal(raw, machine);
                    MotherboardFanRecoveryWorker.ValidateAttachedRecoveryIdentity(
                        identity, installedIdentity, raw["hardwareIdentity"]!.GetValue<string>());
                }) &&
                raw.ToJsonString(options) == before);
            // The predecessor journal is reread from its saved text and marked complete, which is
            // the case expected to allow retirement.
            var completed = JsonSerializer.Deserialize<MotherboardFanProtectedState>(before, options)!
                with { RecoveryPending = false };
            // The lambda assigns retired, so the check needs both no exception and a true result.
            bool retired = false;
            Check($"installed predecessor schema-{original.Schema} completed session can retire",
                !ExpectRejection(() => retired = MotherboardFanHostSession.CanRetireCompletedLegacyJournal(
                    completed, identity, machine)) && retired);
            // Here the attached adapter is the predecessor identity itself, which must be refused
            // even though it matches the recorded identity.
            Check($"installed predecessor schema-{original.Schema} cannot authorize a loaded old library",
                ExpectRejection(() => MotherboardFanRecoveryWorker.ValidateAttachedRecoveryIdentity(
                    installedIdentity, installedIdentity, raw["hardwareIdentity"]!.GetValue<string>())));
        }
        // The identity labeled legacy by the checks above, with its digest computed the same way
        // as HardwareIdentity.
        var legacyIdentity = identity with
        { AssemblySha256 = "984B539048880D37257A5EDEAB36378152C54943069F400D68A34565292D35DA" };
        var legacyDigest = MotherboardFanControlCore.Digest(JsonSerializer.Serialize(legacyIdentity));
        // The legacy identity may appear as the recorded original but never as the newly attached
        // adapter.
        Check("recovery compatibility never accepts a legacy library as the newly attached adapter",
            ExpectRejection(() => MotherboardFanRecoveryWorker.ValidateAttachedRecoveryIdentity(
                legacyIdentity, legacyIdentity, legacyDigest)));
        // The recorded identity is legitimate but the hardware digest passed with it does not
        // match.
        Check("recovery compatibility refuses a forged original identity digest",
            ExpectRejection(() => MotherboardFanRecoveryWorker.ValidateAttachedRecoveryIdentity(
                identity, legacyIdentity, new string('F', 64))));
        // Ten variants, each differing from identity in exactly one field, so each check isolates
        // one field of the attached identity.
        Nct6687DrIdentity[] legacyMismatches =
        [
            identity with { MachineId = new string('B', 64) },
            identity with { BoardManufacturer = "Other maker" },
            identity with { BoardProduct = "Other motherboard" },
            identity with { BoardVersion = "1.0" },
            identity with { HardwareId = "/lpc/nct6687dr/1" },
            identity with { Chip = "NCT6796DR" },
            identity with { Revision = 0x91 },
            identity with { RegisterPort = 0x4E },
            identity with { DataPort = 0xA10 },
            identity with { AssemblySha256 = new string('F', 64) }
        ];
        // The label picks the first field that differs. Because each entry changes one field only,
        // this names the changed one, with the library as the fallback.
        for (int i = 0; i < legacyMismatches.Length; i++)
        {
            var altered = legacyMismatches[i];
            Check("legacy recovery rejects changed attached " + (
                    altered.MachineId != identity.MachineId ? "machine" :
                    altered.BoardManufacturer != identity.BoardManufacturer ? "manufacturer" :
                    altered.BoardProduct != identity.BoardProduct ? "board" :
                    altered.BoardVersion != identity.BoardVersion ? "board version" :
                    altered.HardwareId != identity.HardwareId ? "controller ID" :
                    altered.Chip != identity.Chip ? "chip" :
                    altered.Revision != identity.Revision ? "revision" :
                    altered.RegisterPort != identity.RegisterPort ? "register port" :
                    altered.DataPort != identity.DataPort ? "data port" : "library"),
                ExpectRejection(() => MotherboardFanRecoveryWorker.ValidateAttachedRecoveryIdentity(
                    altered, legacyIdentity, legacyDigest)));
        }
        // The recorded digest here matches neither of the digests accepted above.
        var unreviewed = identity with { AssemblySha256 = new string('F', 64) };
        // The hardware digest is computed honestly from unreviewed, so the rejection must come
        // from the library digest itself.
        Check("recovery compatibility refuses an arbitrary recorded library even with its matching digest",
            ExpectRejection(() => MotherboardFanRecoveryWorker.ValidateAttachedRecoveryIdentity(
                identity, unreviewed, MotherboardFanControlCore.Digest(
                    JsonSerializer.Serialize(unreviewed)))));
        var unreviewedBaseline = new Nct6687DrBaseline
        {
            Identity = unreviewed, ControlIds = baseline.ControlIds,
            Registers = new Dictionary<ushort, byte>(baseline.Registers)
        };
        // Because BuildJournal recomputes every outer digest, only the unreviewed library can
        // cause this rejection.
        Check("unreviewed historical library is rejected before process fencing even with recomputed " +
               "journal digests", ExpectRejection(() =>
            MotherboardFanRecoveryWorker.ValidatePendingJournal(BuildJournal(unreviewedBaseline), machine)));
        var completedLegacyBaseline = new Nct6687DrBaseline
        {
            Identity = legacyIdentity, ControlIds = baseline.ControlIds,
            Registers = new Dictionary<ushort, byte>(baseline.Registers)
        };
        // Round-trips through JSON and marks the journal complete, producing a completed legacy
        // journal.
        var completedLegacy = JsonSerializer.Deserialize<MotherboardFanProtectedState>(
            BuildJournal(completedLegacyBaseline).ToJsonString(options), options)! with { RecoveryPending = false };
        // Serialized before the call so the check can confirm that retirement leaves the record's
        // bytes unchanged.
        string completedLegacyBefore = JsonSerializer.Serialize(completedLegacy, options);
        Check("completed reviewed legacy session can retire without rewriting its audit record",
            MotherboardFanHostSession.CanRetireCompletedLegacyJournal(completedLegacy, identity, machine) &&
            completedLegacyBefore == JsonSerializer.Serialize(completedLegacy, options));
        // No controls and empty baseline fields, so the stored hardware digest is the only binding
        // to the controller.
        var emptyLegacy = completedLegacy with
        { ControlIds = Array.Empty<string>(), BaselineJson = "", BaselineSha256 = "" };
        Check("completed legacy startup with no captured baseline binds every controller field through its old digest",
            MotherboardFanHostSession.CanRetireCompletedLegacyJournal(emptyLegacy, identity, machine));
        // A journal recorded under the current identity is expected to return false rather than
        // throw, so it stays in place.
        Check("current completed journal is retained for the unchanged strict controller path",
            !MotherboardFanHostSession.CanRetireCompletedLegacyJournal(
                state with { RecoveryPending = false }, identity, machine));
        // Still pending, so it returns false; a pending legacy journal is not retired.
        Check("pending legacy journal remains guardian-only and cannot retire into new authority",
            !MotherboardFanHostSession.CanRetireCompletedLegacyJournal(
                completedLegacy with { RecoveryPending = true }, identity, machine));
        // Each remaining retirement check changes one input and expects one of ExpectRejection's
        // exception types rather than a false result.
        Check("completed legacy retirement rejects a forged hardware identity", ExpectRejection(() =>
            MotherboardFanHostSession.CanRetireCompletedLegacyJournal(
                completedLegacy with { HardwareIdentity = new string('F', 64) }, identity, machine)));
        Check("completed legacy retirement rejects a forged baseline digest", ExpectRejection(() =>
            MotherboardFanHostSession.CanRetireCompletedLegacyJournal(
                completedLegacy with { BaselineSha256 = new string('F', 64) }, identity, machine)));
        Check("completed legacy retirement rejects another machine's protected session", ExpectRejection(() =>
            MotherboardFanHostSession.CanRetireCompletedLegacyJournal(
                completedLegacy with { MachineKey = new string('E', 64) }, identity, machine)));
        // Without a baseline, the changed data port can only be detected through the old hardware
        // digest.
        Check("completed legacy retirement rejects changed physical ports even without a captured baseline",
            ExpectRejection(() => MotherboardFanHostSession.CanRetireCompletedLegacyJournal(
                emptyLegacy, identity with { DataPort = 0xA10 }, machine)));
        Check("completed legacy retirement cannot use a legacy adapter as current authority", ExpectRejection(() =>
            MotherboardFanHostSession.CanRetireCompletedLegacyJournal(
                completedLegacy, legacyIdentity, machine)));
        // The control list now names a control that the embedded baseline does not have.
        Check("completed legacy retirement rejects journal and baseline control mismatch", ExpectRejection(() =>
            MotherboardFanHostSession.CanRetireCompletedLegacyJournal(
                completedLegacy with { ControlIds = [directIds[1]] }, identity, machine)));

        // Two identical copies with heartbeat at now must match, establishing the baseline for the
        // single-field mismatches below.
        Check("matches a fresh exact owner epoch baseline and sequence",
            MotherboardFanRecoveryWorker.OwnerHeartbeatMatches(current, Fields(), now));
        foreach (string field in new[] { "epoch", "machineKey", "hardwareIdentity",
                                          "ownerExecutableSha256", "baselineSha256" })
        {
            var other = Fields();
            // Epoch gets a new well-formed GUID, and the other fields get a 64-character value
            // that differs from the fixture, so each fails only on inequality.
            other[field] = field == "epoch" ? Guid.NewGuid().ToString("N") : new string('D', 64);
            Check("rejects owner " + field + " mismatch",
                !MotherboardFanRecoveryWorker.OwnerHeartbeatMatches(current, other, now));
        }
        var wrongPid = Fields(); wrongPid["ownerPid"] = 9999;
        Check("rejects owner PID mismatch", !MotherboardFanRecoveryWorker.OwnerHeartbeatMatches(current, wrongPid, now));
        // Start ticks moved from one minute ago to now imitate a different process that reused the
        // same PID.
        var wrongStart = Fields(); wrongStart["ownerStartUtcTicks"] = now.Ticks;
        Check("rejects reused owner start time", !MotherboardFanRecoveryWorker.OwnerHeartbeatMatches(current, wrongStart, now));
        // Sequence 6 is below the journal's 7, so the heartbeat is older than the journal.
        var stale = Fields(); stale["sequence"] = 6;
        Check("rejects owner heartbeat preceding the durable journal", !MotherboardFanRecoveryWorker.OwnerHeartbeatMatches(current, stale, now));
        // The cases bracket the accepted window: 5 s old and 3 s ahead are both refused, and a
        // heartbeat at now is accepted.
        var old = Fields(); old["heartbeatUtc"] = now.AddSeconds(-5);
        Check("rejects stale owner heartbeat", !MotherboardFanRecoveryWorker.OwnerHeartbeatMatches(current, old, now));
        var future = Fields(); future["heartbeatUtc"] = now.AddSeconds(3);
        Check("rejects future owner heartbeat", !MotherboardFanRecoveryWorker.OwnerHeartbeatMatches(current, future, now));
        // Across these cases the owner-wait and restore-wait durations each trigger recovery only
        // above 6 s; exactly 6 s does not. An exited owner, signalled by a false first argument,
        // recovers immediately.
        Check("missing heartbeat is not permission for immediate process termination",
            !MotherboardFanRecoveryWorker.ShouldRecover(true, TimeSpan.FromSeconds(1), false, TimeSpan.Zero));
        Check("does not fence a live progressing owner at the six-second boundary",
            !MotherboardFanRecoveryWorker.ShouldRecover(true, TimeSpan.FromSeconds(6), false, TimeSpan.Zero));
        Check("fences a wedged owner only after the bounded monotonic deadline",
            MotherboardFanRecoveryWorker.ShouldRecover(true, TimeSpan.FromSeconds(6.01), false, TimeSpan.Zero));
        Check("recovers a proved exited owner without waiting for a fake heartbeat",
            MotherboardFanRecoveryWorker.ShouldRecover(false, TimeSpan.Zero, false, TimeSpan.Zero));
        Check("allows ordinary automatic recovery before escalation",
            !MotherboardFanRecoveryWorker.ShouldRecover(true, TimeSpan.Zero, true, TimeSpan.FromSeconds(5)));
        Check("escalates an unacknowledged restore request after its separate deadline",
            MotherboardFanRecoveryWorker.ShouldRecover(true, TimeSpan.Zero, true, TimeSpan.FromSeconds(6.01)));
        // Fencing the test's own process must throw one of the accepted validation exceptions
        // instead of terminating it.
        using (var self = Process.GetCurrentProcess())
            Check("refuses self termination before invoking the operating system",
                ExpectRejection(() => MotherboardFanRecoveryWorker.FenceExactProcess(self)));
        // Any exception in the real-process section, including a failed start, is recorded as one
        // failing check named after the exception type.
        try
        {
            // PowerShell is located in the system folder and told to sleep for 30 s, giving a live
            // process that the checks below can inspect.
            string powerShell = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            var startInfo = new ProcessStartInfo(powerShell)
            {
                UseShellExecute = false, CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // ArgumentList avoids Windows command-line quoting differences.
            foreach (string argument in new[]
            {
                "-NoProfile", "-NonInteractive", "-Command", "Start-Sleep -Seconds 30"
            }) startInfo.ArgumentList.Add(argument);
            // Process.Start may return null; that case becomes an IOException and therefore a
            // recorded failure.
            using var child = Process.Start(startInfo)
                              ?? throw new IOException("Isolated process did not start.");
            try
            {
                // Hashes the executable's bytes as uppercase hex, the same form as the other
                // digests here.
                string executableDigest = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(powerShell)));
                // Converts the start time to UTC ticks so it can be compared with a recorded owner
                // start value.
                long startTicks = child.StartTime.ToUniversalTime().Ticks;
                Check("binds a real isolated process to PID start path and bytes",
                    MotherboardFanRecoveryWorker.ProcessInstanceMatches(child, child.Id, startTicks, powerShell,
                        executableDigest));
                // One tick earlier than the real start is enough to refuse the same PID.
                Check("rejects the previous start identity on the same real PID",
                    !MotherboardFanRecoveryWorker.ProcessInstanceMatches(child, child.Id, startTicks - 1,
                        powerShell, executableDigest));
                Check("rejects unrelated executable bytes on a real process",
                    !MotherboardFanRecoveryWorker.ProcessInstanceMatches(child, child.Id, startTicks,
                        powerShell, new string('0', 64)));
                // After FenceExactProcess returns, the retained handle must report the child as
                // exited.
                MotherboardFanRecoveryWorker.FenceExactProcess(child);
                Check("retained operating-system handle proves exact child exit before recovery",
                    child.HasExited);
                Check("exited process cannot satisfy fresh owner identity",
                    !MotherboardFanRecoveryWorker.ProcessInstanceMatches(child, child.Id, startTicks,
                        powerShell, executableDigest));
                // Confirms that fencing stopped only the child and not this process.
                using var selfAfter = Process.GetCurrentProcess();
                Check("exact child fencing leaves the test process alive",
                    !selfAfter.HasExited);
            }
            finally
            {
                // If a check throws before fencing, this ends the 30 s sleeper and waits up to 10
                // s so it does not outlive the run.
                if (!child.HasExited) { child.Kill(); child.WaitForExit(10000); }
            }
        }
        catch (Exception ex) { Check("real isolated process proof completed: " + ex.GetType().Name, false); }
        ProtectedFileLeaseChecks.Run(Check);
        // The summary counts checks from every suite that received Check, plus one result per
        // Check call here.
        Console.WriteLine($"Motherboard fan recovery guardian: {passed}/{passed + failed} passed; isolated process only; no hardware opened.");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Returns true only for the listed validation-style exception types and false when nothing
    /// throws. Other exceptions, such as IOException or UnauthorizedAccessException, propagate to
    /// the caller.
    /// </summary>
    internal static bool ExpectRejection(Action action)
    {
        try { action(); return false; }
        catch (Exception e) when (e is InvalidDataException or JsonException or InvalidOperationException or ArgumentException or FormatException)
        { return true; }
    }

}
