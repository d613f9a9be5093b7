/*
 * Offline self-checks for a GPU fan-control transaction layer, run against an in-memory fake
 * device and journal store, plus a real on-disk store in a temporary directory. Run builds
 * commands at one fixed instant and passes them to GpuFanControl.Execute. After each call it
 * inspects the fake's read and write counters, its current settings and the saved journal, and
 * tallies each result through the local Check helper. AmdFanDeviceChecks.Run reuses that helper,
 * so its results count in the same totals. The return value is 0 only when no check failed.
 */
using QuateRen.Core;

namespace QuateRen.SensorHost;

internal static class GpuFanControlChecks
{
    /// <summary>
    /// Scripted fake fan device. Current is a field so checks can overwrite it to simulate another
    /// tool retuning the fan between calls. The bool flags inject faults into Write at fixed points
    /// in its sequence, and Reads and Writes let checks assert how much hardware access a path
    /// made.
    /// </summary>
    internal sealed class Device(GpuFanSettings initial, GpuFanLimits limits) : IGpuFanDevice
    {
        internal GpuFanSettings Current = initial;
        internal int Reads, Writes;
        internal bool FailFirstWrite, FailAllWrites, PartialWrite, IgnoreFirstWrite;
        internal bool ExternalOnWrite, ExternalAfterFailedWrite, ExternalDuringRollback;
        public GpuFanLimits Limits { get; } = limits;
        public bool CanRestoreFanState { get; set; } = true;
        public GpuFanSettings Read()
        {
            Reads++;
            return Current;
        }

        /// <summary>
        /// The step order matters to the assertions. The ExternalOnWrite swap happens before the
        /// expected-state comparison, so that conflict throws without counting a write. The other
        /// faults happen after Writes++, and ExternalDuringRollback fires only on the second write,
        /// which follows a rejected first write.
        /// </summary>
        public void Write(GpuFanSettings settings, GpuFanSettings? expected = null)
        {
            static GpuFanSettings External() => new([
                new GpuFanPoint(30, 25), new GpuFanPoint(50, 35), new GpuFanPoint(70, 55), new GpuFanPoint(90, 85)
            ], true);
            if (this.ExternalOnWrite) { this.ExternalOnWrite = false; this.Current = External(); }
            if (expected != null && !GpuFanControl.Same(this.Current, expected))
                throw new GpuFanOwnershipConflictException("Fixture ownership changed.");
            Writes++;
            if (this.ExternalDuringRollback && Writes == 2)
            {
                this.Current = External();
                throw new GpuFanOwnershipConflictException("Fixture external change immediately before rollback.");
            }

            // Changes the device and then reports the submission as failed, with Writes already at
            // 1.
            if (this.ExternalAfterFailedWrite) { this.ExternalAfterFailedWrite = false; this.Current = External(); throw new IOException("Fixture external change after a failed submission."); }

            if (FailAllWrites || (FailFirstWrite && Writes == 1))
            {
                // A partial rejection applies the requested curve but keeps the old zero-RPM flag.
                // The device then differs from the baseline, so the caller has a rollback to
                // perform.
                if (PartialWrite) Current = settings with { ZeroRpm = Current.ZeroRpm };
                throw new InvalidOperationException("Fixture driver rejected request.");
            }
            // Emulate a driver OK that left the exact readback unchanged.
            if (IgnoreFirstWrite && Writes == 1) return;
            Current = settings;
        }
    }

    /// <summary>
    /// In-memory journal store. Saves counts every attempt, including failed ones, because the
    /// increment comes before the throw. FailConflictSave rejects only journals whose RecoveryState
    /// is "conflict", which lets a conflict be detected while its persistence fails.
    /// </summary>
    private sealed class Store : IGpuFanStore
    {
        internal GpuFanJournal? Journal;
        internal bool FailSave, FailConflictSave;
        internal int Saves;

        public GpuFanJournal? Read() => Journal;
        public void Save(GpuFanJournal journal)
        {
            Saves++;
            if (FailSave || (FailConflictSave && journal.RecoveryState == "conflict")) throw new IOException("Fixture journal write failed.");
            Journal = journal;
        }
        public void Clear() => Journal = null;
    }

    /// <summary>
    /// Returns 0 when every check passed and 1 otherwise. Each PASS or FAIL line is written to the
    /// console as it is decided.
    /// </summary>
    internal static int Run()
    {
        int passed = 0, failed = 0;
        // One fixed clock is used both for command IssuedUtc and as Execute's current time, so the
        // expiry checks below do not depend on wall time.
        DateTime now = new(2026, 10, 25, 19, 0, 0, DateTimeKind.Utc);
        void Check(string name, bool ok)
        {
            if (ok) ++passed; else ++failed;
            Console.WriteLine((ok ? "PASS " : "FAIL ") + name);
        }
        // Every command gets a fresh GUID request id, protocol 1 and an issue time equal to now.
        // Invalid variants are derived from it with `with`.
        GpuFanCommand Command(string mode) => new(
            "fixture:discrete-gpu",
            mode,
            Guid.NewGuid().ToString("N"),
            now,
            1);

        GpuFanSettings initial = new(new GpuFanPoint[]
            {
                new(30,20), new(50,30), new(70,50), new(90,80)
            }, true);
        GpuFanLimits limits = new(20, 100, 1, 25, 100, 1);

        // Non-throwing driver replies must retain the canonical helper's exact
        // status by adapter + request lifecycle, while preserving explicit states.
        {
            GpuFanResult activeOwner = new(false, "fixture:discrete-gpu", "auto", "same-request",
                "Another live owner/writer or an external-setting conflict prevents recovery.", "owned");
            // The input reply carries state "owned" and a detail that mentions a conflict. The
            // checks therefore require OwnedWatcherReply to rewrite the detail while keeping
            // adapter, request id and mode, not just pass the input through.
            GpuFanResult ownedWatcher = AmdWorker.OwnedWatcherReply(activeOwner, false);
            Check("confirmed same-owner watcher reports protected ownership without false conflict or restored claim",
                !ownedWatcher.Ok && ownedWatcher.State == "owned" && ownedWatcher.Adapter == activeOwner.Adapter
                && ownedWatcher.RequestId == activeOwner.RequestId && ownedWatcher.Mode == "auto"
                && ownedWatcher.Detail.Contains("watcher", StringComparison.OrdinalIgnoreCase)
                && !ownedWatcher.Detail.Contains("conflict", StringComparison.OrdinalIgnoreCase));

            GpuFanResult restoredReply = AmdWorker.OwnedWatcherReply(activeOwner, true);
            Check("completed replacement keeps exact query binding and reports verified restoration",
                restoredReply.Ok && restoredReply.State == "restored" && restoredReply.Adapter == activeOwner.Adapter
                && restoredReply.RequestId == activeOwner.RequestId && restoredReply.Mode == "auto"
                && restoredReply.Detail.Contains("verified", StringComparison.OrdinalIgnoreCase));
        }

        foreach (string mode in new[] { "smart", "aggressive", "full" })
        {
            Device d = new(initial, limits);
            Store s = new();
            GpuFanResult r = GpuFanControl.Execute(Command(mode), now, d, s);
            // Saves == 2 with a single write means one journal save happens before hardware is
            // touched and one after the write is verified.
            Check(mode + " requires durable baseline before write", r.Ok && d.Writes == 1 && s.Saves == 2 && s.Journal?.Baseline == initial);
            Check(mode + " keeps GPU temperature breakpoints and never lowers baseline cooling",
                d.Current.Points.Select(p => p.Temperature).SequenceEqual(initial.Points.Select(p => p.Temperature))
                && d.Current.Points.Zip(initial.Points).All(pair => pair.First.Percent >= pair.Second.Percent)
                && d.Current.Points[^1].Percent == 100
                && d.Current.ZeroRpm == false);
            // Reads >= 2 means at least one read before writing and one readback after it.
            Check(mode + " records only driver-verified success", s.Journal?.Mode == mode && s.Journal.Pending == null && d.Reads >= 2);
            GpuFanResult restored = GpuFanControl.Execute(Command("auto"), now, d, s);
            Check(mode + " AUTO restores exact curve and zero-RPM state", restored.Ok && GpuFanControl.Same(d.Current, initial) && s.Journal == null);
        }

        {
            Device unownedDevice = new(initial, limits);
            Store unownedStore = new();
            // With no journal there is nothing to restore. AUTO succeeds with no write and no
            // save.
            Check("AUTO without ownership leaves the driver unchanged", GpuFanControl.Execute(Command("auto"), now, unownedDevice, unownedStore).Ok && unownedDevice.Writes == 0 && unownedStore.Saves == 0);

            // Covers an unknown mode, another protocol, an empty adapter, a request id that is not
            // a fresh GUID, an issue time 11 s old or 3 s ahead, and DateTime.MaxValue. Each must
            // be refused before any read.
            foreach (GpuFanCommand bad in new[]
            {
                Command("stop"),
                Command("full") with { Protocol = 2 },
                Command("full") with { Adapter = "" },
                Command("full") with { RequestId = "old" },
                Command("full") with { IssuedUtc = now.AddSeconds(-11) },
                Command("full") with { IssuedUtc = now.AddSeconds(3) },
                Command("full") with { IssuedUtc = DateTime.MaxValue }
            })
            {
                Device bd = new(initial, limits);
                Store bs = new();
                Check("invalid/expired request never reads or writes hardware", !GpuFanControl.Execute(bad, now, bd, bs).Ok && bd.Reads == 0 && bd.Writes == 0);
            }

            Device rejected = new(initial, limits);
            Store rstore = new() { FailSave = true };
            Check("journal failure refuses before the first hardware write", !GpuFanControl.Execute(Command("full"), now, rejected, rstore).Ok && rejected.Writes == 0);

            foreach (bool partial in new[] { false, true })
            {
                Device bad = new(initial, limits) { FailFirstWrite = true, PartialWrite = partial };
                Store bs = new();
                GpuFanResult r = GpuFanControl.Execute(Command("full"), now, bad, bs);
                // A plain rejection leaves the device at its baseline, so only one write happens.
                // A partial one changes the curve, so a second write rolls it back.
                Check("rejected/partial command is never reported successful", !r.Ok && bad.Writes == (partial ? 2 : 1));
                Check("rejected/partial command rolls back exactly", GpuFanControl.Same(bad.Current, initial) && bs.Journal == null);
            }

            {
                Device noChange = new(initial, limits) { IgnoreFirstWrite = true };
                Store ns = new();
                Check("driver OK without readback change is rejected", !GpuFanControl.Execute(Command("full"), now, noChange, ns).Ok && GpuFanControl.Same(noChange.Current, initial));
            }

            {
                // Both the apply and its rollback fail, while the first write leaves a partial
                // change behind. This leaves Writes at 2 with a pending target in the journal.
                Device rollbackFailure = new(initial, limits) { FailAllWrites = true, PartialWrite = true };
                Store fs = new();
                Check("failed rollback retains recovery journal and pending target", !GpuFanControl.Execute(Command("full"), now, rollbackFailure, fs).Ok && fs.Journal?.Pending != null);
                rollbackFailure.FailAllWrites = false;
                // Writes stays at 2, so the refusal happens before any hardware write.
                Check("pending transaction refuses a new manual mode", !GpuFanControl.Execute(Command("smart"), now, rollbackFailure, fs).Ok && rollbackFailure.Writes == 2);
                Check("AUTO can finish pending recovery", GpuFanControl.Execute(Command("auto"), now, rollbackFailure, fs).Ok && fs.Journal == null && GpuFanControl.Same(rollbackFailure.Current, initial));
            }

            {
                Device external = new(initial, limits);
                Store xs = new();
                GpuFanControl.Execute(Command("full"), now, external, xs);
                // Simulates another tool retuning the fan after the successful apply. The journal
                // still describes the curve written by the apply.
                external.Current = new([
                    new GpuFanPoint(30, 25), new GpuFanPoint(50, 35), new GpuFanPoint(70, 55), new GpuFanPoint(90, 85)
                ], true);
                int before = external.Writes;
                Check("external fan tuning is not overwritten by AUTO", !GpuFanControl.Execute(Command("auto"), now, external, xs).Ok && external.Writes == before);
                // Points the stored journal at a different adapter, so its baseline no longer
                // matches the commanded device.
                xs.Journal = xs.Journal! with { Adapter = "fixture:other-gpu" };
                Check("another adapter's baseline cannot be replayed", !GpuFanControl.Execute(Command("auto"), now, external, xs).Ok && external.Writes == before);
            }

            {
                GpuFanSettings noZero = initial with { ZeroRpm = null };
                Device d = new(noZero, limits);
                Store s = new();
                Check("absent zero-RPM capability is preserved", GpuFanControl.Execute(Command("full"), now, d, s).Ok && d.Current.ZeroRpm == null);
            }

            {
                GpuFanSettings requested = initial with
                {
                    Points = new[] { new GpuFanPoint(30, 20), new GpuFanPoint(50, 32), new GpuFanPoint(70, 50), new GpuFanPoint(90, 80) }
                };
                // Profiling is done on a grid of step 3. Every percent must sit a multiple of 3
                // above 20, and the top point must be 98, because 98 - 20 = 78 = 3 × 26 while 100
                // - 20 = 80 is not divisible by 3.
                GpuFanSettings expected = GpuFanControl.Profile(requested, limits with { Step = 3 }, "aggressive");
                Check("requested output respects driver step and effective maximum",
                    expected.Points.All(p => (p.Percent - 20) % 3 == 0)
                    && expected.Points[^1].Percent == 98);
            }

            {
                // Competing modes cannot lose the original AUTO/curve recovery
                // target.
                Device d = new(initial with { ControlMode = "fixture-original-mode" }, limits);
                Store s = new();
                GpuFanProcess ownerProcess = new(123, 456);
                GpuFanOwner owner = new(ownerProcess, Guid.NewGuid().ToString("N"));
                GpuFanSettings expectedOriginal = initial with { ControlMode = "fixture-original-mode" };
                // Four manual modes run in a row under one owner. Each one must leave the journal
                // baseline equal to the state from before the first apply, including its
                // ControlMode.
                foreach (string mode in new[] { "smart", "aggressive", "full", "smart" })
                {
                    GpuFanResult changedModeResult = GpuFanControl.Execute(Command(mode) with
                    {
                        Owner = owner,
                        Writer = new GpuFanProcess(789, 1234)
                    }, now, d, s);
                    Check("mode sequence retains first original baseline and applicable mode: " + mode,
                        changedModeResult.Ok && GpuFanControl.Same(s.Journal!.Baseline, expectedOriginal));
                }

                int activeFullWrites = d.Writes;
                // Same process identity but a new session value. The check name treats this as a
                // competing session.
                GpuFanOwner competitor = owner with { Session = Guid.NewGuid().ToString("N") };
                GpuFanCommand competingAuto = Command("auto") with { Owner = competitor };
                Check("competing session cannot restore or overwrite a live owner's baseline",
                    !GpuFanControl.Execute(competingAuto, now, d, s).Ok && d.Writes == activeFullWrites);

                GpuFanCommand ownerAuto = Command("auto") with { Owner = owner };
                GpuFanResult modeRestore = GpuFanControl.Execute(ownerAuto, now, d, s);
                Check("AUTO restores original mode plus original curve and zero-RPM across mode changes",
                    modeRestore.Ok && modeRestore.State == "restored" && GpuFanControl.Same(d.Current, expectedOriginal));
            }

            {
                // A driver that cannot restore the fan state must not satisfy a
                // manual apply or an AUTO request.
                Device d = new(initial, limits) { CanRestoreFanState = false };
                Store s = new();
                GpuFanResult unsupported = GpuFanControl.Execute(Command("smart"), now, d, s);
                // The device cannot restore fan state, so a manual request is refused with
                // "mode-unverified" before any read or write and before a journal is created.
                Check("unrestorable fan-state connection blocks new manual writes before hardware access",
                    !unsupported.Ok && unsupported.State == "mode-unverified" && d.Reads == 0 && d.Writes == 0
                    && s.Journal == null);

                // Seeds a journal as if an earlier run had applied "full" on this device.
                s.Journal = new("fixture:discrete-gpu", initial, initial, "full");
                GpuFanResult legacyRecovery = GpuFanControl.Execute(Command("auto"), now, d, s);
                Check("limited legacy restoration never claims complete mode recovery or clears evidence",
                    !legacyRecovery.Ok && legacyRecovery.State == "mode-unverified"
                    && s.Journal?.RecoveryState == "mode-unverified");
                Check("unverifiable mode recovery cannot cause a repeated automatic write loop",
                    !GpuFanControl.RecoveryRequired(s.Journal, false, false, null, false));
            }

            {
                // A user/external tuner replacing the curve after a successful
                // CCO command must stop both replacement and automatic recovery.
                Device d = new(initial, limits);
                Store s = new();
                // ccoCurve keeps the curve this apply wrote, so it can be put back later to show
                // that a latched conflict ignores matching values.
                GpuFanControl.Execute(Command("full"), now, d, s);
                GpuFanSettings ccoCurve = d.Current;
                d.Current = initial with
                {
                    Points = new[] {
                        new GpuFanPoint(30, 25), new GpuFanPoint(50, 35), new GpuFanPoint(70, 55), new GpuFanPoint(90, 85)
                    }
                };
                int beforeConflict = d.Writes;
                GpuFanResult conflict = GpuFanControl.Execute(Command("auto"), now, d, s);
                // The conflict check tests State rather than Ok. Zero added writes proves the
                // external curve was left in place.
                Check("external tuning conflict is a durable explicit state with zero overwrite",
                    conflict.State == "conflict" && s.Journal?.RecoveryState == "conflict" && d.Writes == beforeConflict);
                d.Current = ccoCurve;
                GpuFanResult stillConflicted = GpuFanControl.Execute(Command("auto"), now, d, s);
                Check("conflict stays blocked even if values later happen to resemble CCO's curve", stillConflicted.State == "conflict" && d.Writes == beforeConflict);
                Check("conflicted ownership is excluded from automatic restoration",
                    !GpuFanControl.RecoveryRequired(s.Journal, false, false, null, false));
            }

            foreach (bool failedSubmission in new[] { false, true })
            {
                // An external change may appear just before the write or right
                // after a failed submission; either way it must be retained.
                Device d = new(initial, limits)
                {
                    ExternalOnWrite = !failedSubmission, ExternalAfterFailedWrite = failedSubmission
                };
                Store s = new();
                GpuFanResult r = GpuFanControl.Execute(Command("full"), now, d, s);
                Check("external change during write/rollback is retained rather than overwritten",
                    r.State == "conflict" && s.Journal?.RecoveryState == "conflict"
                    && d.Writes == (failedSubmission ? 1 : 0) && d.Current.Points[0].Percent == 25);
            }

            {
                GpuFanProcess ownerProcess = new(123, 456);
                GpuFanOwner owner = new(ownerProcess, Guid.NewGuid().ToString("N"));
                GpuFanJournal acknowledged = new(
                    "fixture:discrete-gpu",
                    initial,
                    initial,
                    "smart",
                    Owner: owner,
                    Writer: new GpuFanProcess(789, 1234));
                // Reading the first two bools as app alive and writer alive: with no pending
                // target, only a dead app (false) makes recovery required.
                Check("acknowledged override stays owned while the exact app process lives",
                    !GpuFanControl.RecoveryRequired(acknowledged, true, false, null, false));
                Check("confirmed app death triggers recovery for an acknowledged override",
                    GpuFanControl.RecoveryRequired(acknowledged, false, false, null, false));

                // Adding a pending target makes the writer's liveness matter too. Recovery is
                // required only when that writer is confirmed gone (second bool false).
                GpuFanJournal pending = acknowledged with { Pending = GpuFanControl.Profile(initial, limits, "full") };
                Check("live writing helper excludes a competing recovery writer",
                    !GpuFanControl.RecoveryRequired(pending, true, true, null, false));
                Check("app death still waits for the pending writing helper to exit before recovery",
                    !GpuFanControl.RecoveryRequired(pending, false, true, null, false));
                Check("confirmed pending writer death triggers recovery while app stays alive",
                    GpuFanControl.RecoveryRequired(pending, true, false, null, false));
                Check("unidentified legacy ownership cannot authorize automatic recovery",
                    !GpuFanControl.RecoveryRequired(pending with { Owner = null }, false, false, null, false));
                Check("missing pending writer identity cannot authorize automatic recovery",
                    !GpuFanControl.RecoveryRequired(pending with { Writer = null }, false, false, null, false));
                Check("unknown recovery schema state is retained rather than acted upon",
                    !GpuFanControl.RecoveryRequired(pending with { RecoveryState = "unknown" }, false, false, null, false));
                Check("external conflict cannot be cleared by automatic recovery",
                    !GpuFanControl.RecoveryRequired(pending with { RecoveryState = "conflict" }, false, false, null, false));

                foreach (bool persistFailure in new[] { false, true })
                {
                    // The first write is rejected after a partial change. The rollback write
                    // (Writes == 2) then sees an external change and throws an ownership conflict.
                    Device d = new(initial, limits) { FailFirstWrite = true, PartialWrite = true, ExternalDuringRollback = true };
                    Store s = new() { FailConflictSave = persistFailure };
                    GpuFanResult attributableConflict = GpuFanControl.Execute(Command("full"), now, d, s);
                    Check("rollback ownership conflict has an explicit persisted/unpersisted outcome: " + persistFailure,
                        !attributableConflict.Ok && attributableConflict.State
                        == (persistFailure ? "conflict-unpersisted" : "conflict"));
                    Check("rollback conflict retains the original baseline and pending target: " + persistFailure,
                        s.Journal is { Pending: not null } && GpuFanControl.Same(s.Journal!.Baseline, initial));
                    if (persistFailure)
                    {
                        // The conflict save failed, so the stored journal keeps its "owned" state.
                        // The reply must say the conflict could not be saved rather than claim a
                        // durable block.
                        Check("failed conflict save is never described as a durable block",
                            s.Journal!.RecoveryState == "owned" && attributableConflict.Detail.Contains("could not be saved", StringComparison.Ordinal));
                        continue;
                    }

                    Check("rollback conflict is durably latched", s.Journal!.RecoveryState == "conflict");
                    // Retries AUTO with the device showing either the baseline or the pending
                    // target. Neither may clear the latched conflict or cause a write.
                    foreach (GpuFanSettings external in new[] { initial, s.Journal.Pending! })
                    {
                        d.Current = external;
                        int writesBeforeConflictRetry = d.Writes;
                        GpuFanResult retry = GpuFanControl.Execute(Command("auto"), now, d, s);
                        Check("AUTO remains refused after rollback conflict even when external values resemble CCO", retry.State == "conflict"
                            && d.Writes == writesBeforeConflictRetry && s.Journal!.RecoveryState == "conflict");
                    }
                }

                // Shares the Check delegate, so these results are counted in the same passed and
                // failed totals.
                AmdFanDeviceChecks.Run(Check);
                // A fresh GUID-named temporary directory keeps separate runs from sharing journal
                // files or leases.
                string directory = Path.Combine(Path.GetTempPath(), "cco-gpu-fan-store-" + Guid.NewGuid().ToString("N"));
                try
                {
                    using (GpuFanStore store = new("fixture:gpu", directory))
                    {
                        Check("new disk journal has no fabricated baseline", store.Read() == null);
                        store.Save(new GpuFanJournal("fixture:gpu", initial, initial, "auto",
                            GpuFanControl.Profile(initial, limits, "full"), 1));
                        GpuFanJournal? durable = store.Read();
                        Check("disk journal retains exact original fan curve and pending recovery",
                            durable != null && GpuFanControl.Same(durable.Baseline, initial) && durable.Pending != null);
                        bool concurrent = false;
                        // Opening a second store for the same adapter while the first is still
                        // undisposed must throw IOException. That exception is the only outcome
                        // that sets concurrent.
                        try { using GpuFanStore competing = new("fixture:gpu", directory); }
                        catch (IOException) { concurrent = true; }
                        Check("disk lease refuses a concurrent command for the same physical GPU", concurrent);
                        using (GpuFanStore differentGpu = new("fixture:other-gpu", directory))
                            Check("separate physical GPUs do not share recovery state", differentGpu.Read() == null);
                    }
                    // The first store has been disposed, so reopening the same adapter must
                    // succeed and read the journal saved earlier.
                    using (GpuFanStore restart = new("fixture:gpu", directory))
                    {
                        Check("pending recovery survives process/store lifetime", restart.Read()?.Pending != null);
                        // Single assumes exactly one journal file. The other-adapter store only
                        // read and never saved, so it adds none.
                        string file = Directory.GetFiles(directory, "*.json").Single();
                        File.WriteAllText(file, "{broken");
                        Device blockedByCorruption = new(initial, limits);
                        Check("corrupt disk journal refuses before reading or writing the GPU",
                            !GpuFanControl.Execute(Command("full"), now, blockedByCorruption, restart).Ok
                            && blockedByCorruption.Reads == 0 && blockedByCorruption.Writes == 0);
                        restart.Clear();
                        Check("cleared recovery state is absent on disk", restart.Read() == null);
                    }

                    // Uses the same fault script as the in-memory rollback-conflict check, but
                    // with the real disk store.
                    Device conflicted = new(initial, limits) { FailFirstWrite = true, PartialWrite = true, ExternalDuringRollback = true };
                    using (GpuFanStore first = new("fixture:discrete-gpu", directory))
                        Check("rollback conflict is flushed into the actual disk journal", GpuFanControl.Execute(Command("full"), now, conflicted, first).State == "conflict");
                    using (GpuFanStore second = new("fixture:discrete-gpu", directory))
                    {
                        // Even if external values later match CCO's pending
                        // target, an attributable conflict remains latched.
                        conflicted.Current = second.Read()!.Pending!;
                        int before = conflicted.Writes;
                        Check("reopened disk conflict refuses AUTO even after values match the pending target", GpuFanControl.Execute(Command("auto"), now, conflicted, second).State == "conflict" && conflicted.Writes == before);
                    }
                }
                finally
                {
                    // Removes the files written in the temporary directory and then the directory
                    // itself, whether or not a check threw.
                    foreach (string filePath in Directory.GetFiles(directory)) File.Delete(filePath);
                    Directory.Delete(directory);
                }
            }
        }

        Console.WriteLine("GPU fan transaction offline checks: " + passed + " passed, " + failed + " failed.");
        // Result as a process exit code: 0 if no check failed, otherwise 1.
        return failed == 0 ? 0 : 1;
    }
}
