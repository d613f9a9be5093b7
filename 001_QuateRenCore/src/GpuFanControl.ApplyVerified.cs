/*
 * Applies one GPU fan command as a guarded transaction over a device and a persistent store. Phase
 * 1 reads the fan state, builds the target settings and checks them against the driver limits. The
 * code then takes the adapter's ownership lock and operation lock, reconciles any stored journal
 * with the live reading, and persists an intent journal. After that it acquires writer presence,
 * re-reads to detect outside changes, commits trust, and performs a bounded write that must be
 * read back as equal to the target. Failures go through one catch that either records the
 * uncommitted intent for reset recovery or attempts a restore through a separate runner identity
 * (Timed). Every time check uses `now` plus one stopwatch, against a short command deadline and a
 * longer test deadline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace QuateRen.Core;
public static partial class GpuFanControl
{
    /// <summary>Apply the fail-closed ownership and restore-until-observed transaction.</summary>
    public static GpuFanResult ApplyVerified(GpuFanCommand command, IGpuFanDevice device, IGpuFanStore store,
        DateTime now, Stopwatch? elapsed = null)
    {
        // Time() advances the caller's `now` by the stopwatch's elapsed time, so every deadline
        // comparison below shares one base. A stopwatch passed in by the caller already counts
        // time spent before this call.
        elapsed ??= Stopwatch.StartNew();
        DateTime Time() => now + elapsed.Elapsed;
        // The state defaults to "failed". Callers pass other states such as "conflict" or
        // "failed-unrecovered" so a caller can tell recoverable outcomes apart.
        GpuFanResult Result(bool ok, string detail, string? state = "failed") =>
            new(ok, command.Adapter, command.Mode, command.RequestId, detail, state);
        // Conflict saves the journal marked "conflict". A null journal or a save that throws an
        // I/O, access or security error instead returns "conflict-unpersisted", with nothing new
        // written.
        GpuFanResult Conflict(GpuFanJournal? journal, string detail)
        {
            try
            {
                if (journal is null) throw new IOException("No transaction is available to record the conflict.");
                store.Save(journal with { RecoveryState = "conflict" });
                return Result(false, detail +
                    " Ownership is conflicted; the recovery block was saved. No newer settings were overwritten.",
                    "conflict");
            }
            catch (Exception saveException) when (saveException is IOException or UnauthorizedAccessException or
                System.Security.SecurityException)
            {
                return Result(false, detail + " Conflict detected, but its recovery block could not be saved. " +
                    "Earlier recovery data was retained; review is required before any retry.",
                    "conflict-unpersisted");
            }
        }
        // The command is validated against the caller's `now` before the device is touched, so a
        // rejected command performs no read.
        if (!ValidCommand(command, now))
            return Result(false, "The GPU fan command is malformed, expired, or not bounded to one accepted test.");
        GpuFanSettings before;
        GpuFanSettings target;
        GpuFanSettings after;
        GpuFanLimits limits;
        DateTime Deadline, ExpectedDeadline;
        try
        {
            before = device.Read();
            limits = device.Limits;
            // Phase 1 is capped at 3000 ms of stopwatch time. The cap is checked here after the
            // read and again at the end of the phase.
            if (elapsed.ElapsedMilliseconds > 3000)
                return Result(false, "Phase 1 exceeded its 3000 ms safety deadline; no transaction was started.");
            // BaselineRestoreTest keeps the current settings with ControlMode 0. "auto" clears the
            // curve points and the zero-RPM flag but keeps the current ControlMode. Any other mode
            // builds a profile from the reading and the driver limits.
            target = command.BaselineRestoreTest ? before with { ControlMode = 0 }
                : command.Mode == "auto" ? new GpuFanSettings([], null, before.ControlMode)
                : Profile(before, limits, command.Mode);
            Validate(target, limits);
            // The command deadline is `now` plus the smaller of CommandTimeoutMs and whatever
            // remains of a 2000 ms budget. Example: with 300 ms elapsed and a 5000 ms timeout the
            // window is 1700 ms; with an 800 ms timeout it is 800 ms. Past 2000 ms the window is
            // 0, so the first checkedAt test later throws.
            Deadline = now + TimeSpan.FromMilliseconds(Math.Min(command.CommandTimeoutMs, Math.Max(0,
                2000 - elapsed.ElapsedMilliseconds)));
            // Without a declared test deadline, writes are still cut off five minutes after `now`.
            ExpectedDeadline = command.TestDeadlineUtc ?? now + TimeSpan.FromMinutes(5);
            RequireTestTime(command.TestDeadlineUtc, Time());
            if (elapsed.ElapsedMilliseconds > 3000) throw new TimeoutException(
                "Phase 1 exceeded its 3000 ms safety deadline.");
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or TimeoutException)
        {
            return Result(false, $"Unsafe GPU fan state or driver limits: {exception.Message}");
        }
        // An auto restore is refused when zero-RPM is on and no curve point is above 0 percent.
        if (command.Mode == "auto" && before.ZeroRpm == true && !before.Points.Any(point => point.Percent > 0))
            return Result(false, "Restoring zero-RPM's impossible 0 percent floor is refused.");
        // This is checked before any lock is taken, so a driver that cannot restore is rejected
        // without touching ownership state.
        if (!device.CanRestoreFanState)
            return Result(false, "This driver cannot restore the original settings; no fan write was performed.");
        FanOwnershipLock? ownershipLock;
        // A null lock means another process holds ownership. An I/O, access or security exception
        // from the store is reported as ownership being unavailable.
        try { ownershipLock = store.TryAcquireOwnership(command.Adapter); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            System.Security.SecurityException)
        { return Result(false, $"Exclusive GPU ownership is unavailable: {exception.Message}"); }
        // The using block releases ownership on every exit, including each early return below. The
        // operation lock is released separately in the inner finally.
        using (ownershipLock)
        {
        if (ownershipLock is null)
            return Result(false, "Another process owns this GPU's exclusive fan-control session.");
        // These are declared outside the try so the catch and the finally can see how far the
        // transaction got. A non-null intendedOwner means the intent journal was saved but not yet
        // committed by Trust.
        FanOwnershipOperationLock? operationLock = null;
        GpuFanJournal? pending = null;
        GpuFanJournal? intendedOwner = null;
        FanWriterPresence? writerPresence = null;
        GpuFanOwner? priorOwner = null;
        try
        {
            if (Time() >= ExpectedDeadline)
                return Result(false, "No further GPU test write is allowed at the declared test deadline.");
            var session = Guid.NewGuid().ToString("N");
            // The owner identity is tied to a fresh session GUID. If it cannot be captured, the
            // IOException goes to the catch while intendedOwner is still null.
            var ownerIdentity = Environment.ProcessPath is { Length: > 0 } processPath
                ? Results.ProcessIdentity.Capture(processPath, Results.ProcessIdentity.Safe(547), session)
                : null;
            if (ownerIdentity == null) throw new IOException("The owner process identity could not be captured.");
            var owner = new GpuFanOwner(ownerIdentity, session);
            // The ownership record that existed before this call is kept so the unknown-restore
            // path can hand it to ClearOwnership.
            priorOwner = store.LoadOwnership(command.Adapter);
            operationLock = store.TryAcquireOperation(command.Adapter);
            if (operationLock == null)
                return Result(false, "A bounded recovery operation is in progress for this adapter.");
            // When an owned committed transaction is recovered, the stored journal is ignored and
            // a fresh one is built below from the current reading.
            var recovered = store.RecoverCommittedIfOwned(command.Adapter, before, owner);
            var journal = recovered.Committed ? null : store.Load(command.Adapter);
            if (Time() >= ExpectedDeadline)
                return Result(false, "No further GPU test write is allowed at the declared test deadline.");
            operationLock.AssertHeld();
            // A stored baseline that differs from the live reading is treated as an outside
            // change. Only a fresh-baseline test or a transition recognised as owned may continue.
            if (journal is not null &&
                !GpuFanControl.Same(journal.Baseline, before) && !command.FreshBaselineTest &&
                !GpuFanControl.IsOwnedTransition(before, journal.Baseline, target))
            {
                return Conflict(journal,
                    "The GPU was changed externally since the stored baseline; Baseline Default only inspected it.");
            }
            // A stored test request blocks this command unless ReplaceRequestId names it. If the
            // same request id arrives again without a replacement, it is reported as already
            // consumed.
            if (journal?.TestRequestId is not null && command.ReplaceRequestId != journal.TestRequestId)
            {
                var replayed = command.ReplaceRequestId is null &&
                    string.Equals(journal.TestRequestId, command.RequestId, StringComparison.Ordinal);
                return Result(false, replayed ? "This accepted GPU test request was already consumed. Generate a new request to replace it."
                    : "A GPU test transaction is in progress; request a replacement with explicit intent to supersede it.");
            }
            // A new journal starts with both baseline and last set to the current reading, mode
            // "auto" and protocol 3.
            journal ??= new(command.Adapter, before, before, "auto", Protocol: 3, Owner: owner);
            if (intendedOwner is null)
            {
                // The first intent save records the target as Pending with no writer and state
                // "owned". TestRequestId is set only when the command carries a test deadline.
                var observed = journal with { Protocol = 3, Mode = command.Mode, Pending = target, Owner = owner,
                    Writer = null, RecoveryState = "owned", TestDeadlineUtc = command.TestDeadlineUtc,
                    TestRequestId = command.TestDeadlineUtc is null ? null : command.RequestId };
                intendedOwner = observed;
                pending = observed;
                store.Save(observed);
            }
            // Two limits apply before any lock or write: the command deadline, and a 5-second
            // window measured from `now`.
            var checkedAt = Time();
            if (checkedAt >= Deadline) throw new TimeoutException(
                "Command authority was exhausted before lock/write.");
            if (checkedAt - now > TimeSpan.FromSeconds(5))
                throw new TimeoutException("Command authority expired before the start-window proof.");
            var remaining = Deadline - checkedAt;
            var writer = Environment.ProcessPath is { Length: > 0 } writerPath
                ? Results.ProcessIdentity.Capture(writerPath, safeIntent: 547)
                : null;
            if (writer is null) throw new IOException("The writer process identity could not be captured.");
            // The second save adds the writer identity and passes the operation lock. A false
            // return is treated as an ownership conflict rather than an I/O failure.
            pending = pending! with { Writer = writer };
            if (!store.Save(pending, operationLock))
                throw new GpuFanOwnershipConflictException(
                    "The ownership intent could not be persisted before the write deadline.");
            Thread.Sleep(50);
            checkedAt = Time();
            // Remaining authority is recomputed after the 50 ms pause. At least 100 ms must be
            // left before waiting for the writer lock.
            remaining = Deadline - checkedAt;
            if (remaining < TimeSpan.FromMilliseconds(100))
                throw new TimeoutException("Authority expired before the writer acquired its exclusive lock.");
            operationLock.AssertHeld();
            // The writer wait is bounded by the remaining authority and must match the writer
            // identity just persisted. A null result means another writer is present.
            writerPresence = store.AcquireWriter(command.Adapter, remaining, requestId: command.RequestId,
                expectedWriter: pending.Writer);
            operationLock.AssertHeld();
            if (writerPresence is null)
                throw new GpuFanOwnershipConflictException(
                    "A writer for this adapter is already present; this command performed no write.");
            checkedAt = Time();
            remaining = Deadline - checkedAt;
            if (remaining < TimeSpan.FromMilliseconds(100))
                throw new TimeoutException("Authority expired before trust was committed.");
            GpuFanSettings current;
            try { current = device.Read(); }
            catch (Exception exception) when (exception is InvalidOperationException or IOException or
                OperationCanceledException or ArgumentException)
            {
                // Waiting for writer absence and then nulling writerPresence keeps the finally
                // block from waiting on the same presence again. The pending journal is deleted
                // because nothing was written.
                store.WaitPresenceAbsent(writerPresence, writerPresence.NoGroupHandlesBestEffort
                    ? command.RequestId : null, remaining);
                writerPresence = null;
                store.DeletePending(command.Adapter, pending);
                return Result(false, $"The fan state could not be read before tamper detection: {exception.Message}");
            }
            // The live reading, with ControlMode zeroed for baseline-restore tests, must equal the
            // pending settings. A mismatch is reported as a change by another process, and the
            // pending journal is discarded.
            if (!GpuFanControl.Same(command.BaselineRestoreTest ? current with { ControlMode = 0 } : current,
                    pending.Pending!))
            {
                store.WaitPresenceAbsent(writerPresence, writerPresence.NoGroupHandlesBestEffort
                    ? command.RequestId : null, remaining);
                writerPresence = null;
                store.DeletePending(command.Adapter, pending);
                return Result(false, "The GPU was changed by another process before this command wrote.");
            }
            operationLock?.AssertHeld();
            // Both steps run under the operation lock. If either reports failure, it becomes a
            // conflict before any write happens.
            if (!store.Trust(command.Adapter, pending, current, operationLock) ||
                !store.TransferWriterToRunner(command.Adapter, pending, command.RequestId, operationLock))
                throw new GpuFanOwnershipConflictException(
                    "The ownership intent could not be atomically committed before its deadline.");
            operationLock.AssertHeld();
            // Clearing intendedOwner after the commit sends later failures to the journal-reload
            // path in the catch instead of re-recording the intent.
            intendedOwner = null;
            checkedAt = Time();
            remaining = Deadline - checkedAt;
            if (remaining < TimeSpan.FromMilliseconds(100) || checkedAt >= ExpectedDeadline)
                throw new TimeoutException(checkedAt >= ExpectedDeadline
                    ? "The GPU test expired before its guarded write could start."
                    : "Authority expired between intent and write.");
            // A write whose outcome is unknown triggers an immediate restore of the reading taken
            // just before the write. For baseline-restore tests that restore uses
            // IntelligentAutoMode as the ControlMode.
            try { writerPresence.RunGuardedWrite(() => device.WriteBounded(target, pending.Pending, ExpectedDeadline)); }
            catch (Exception exception) when (IsUnknownFanWrite(exception))
            {
                // Ambiguity is not commit safety: try baseline, and retain evidence if recovery fails.
                try
                {
                    remaining = Deadline - Time();
                    if (remaining < TimeSpan.FromMilliseconds(100) || Time() >= ExpectedDeadline)
                        throw new TimeoutException("No bounded time remained to restore the baseline.");
                    var restored = command.BaselineRestoreTest ? current with { ControlMode = FanControlSetup.IntelligentAutoMode } : current;
                    writerPresence.RunGuardedWrite(() => device.WriteBounded(restored, before, Deadline));
                    store.WaitPresenceAbsent(writerPresence, writerPresence.NoGroupHandlesBestEffort
                        ? command.RequestId : null, remaining);
                    writerPresence = null;
                    store.DeletePending(command.Adapter, pending);
                    return Result(false, "The driver did not confirm the fan write; the observed baseline was restored.");
                }
                catch (Exception recoveryException) when (IsUnknownFanWrite(recoveryException))
                {
                    // The owner for the needs-reset journal comes from the pending journal first,
                    // then the stored ownership, then this call's owner.
                    var recoveryOwner = pending.Owner ?? store.LoadOwnership(command.Adapter) ?? owner;
                    // Preserve exact pre-write evidence; a later read/list only observes ambiguity.
                    var preservedJournal = pending;
                    // If the persisted writer no longer matches a presence that is still owned,
                    // with the same start ticks, the pending journal is deleted and a reset is
                    // reported. Otherwise the pre-write journal is kept as evidence.
                    if (preservedJournal.Writer is { Pid: > 0 } ambiguousWriter &&
                        (!writerPresence.StillOwned || writer.StartUtcTicks != ambiguousWriter.StartUtcTicks))
                    {
                        store.WaitPresenceAbsent(writerPresence, writerPresence.NoGroupHandlesBestEffort
                            ? command.RequestId : null, remaining);
                        writerPresence = null;
                        store.DeletePending(command.Adapter, preservedJournal);
                        return Result(false,
                            $"The driver did not confirm the fan write, and restore retained an unknown or externally " +
                            $"changed writer identity. Original evidence was preserved: {recoveryException.Message}",
                            "failed-unrecovered-ambiguous-needs-reset");
                    }
                    // The preserved journal drops the pending target and the test fields, so a
                    // later command is not blocked as a replay of this request.
                    store.Save(preservedJournal with { Mode = "auto", Pending = null, RecoveryState = "needs-reset",
                        Owner = recoveryOwner, Writer = pending.Writer ?? store.CurrentWriter(),
                        TestDeadlineUtc = null, TestRequestId = null });
                    return Result(false,
                        "The driver did not confirm the fan write, and bounded best-effort recovery was not verified. " +
                        $"Original baseline/transaction evidence was preserved: {recoveryException.Message}",
                        "failed-unrecovered-ambiguous-needs-reset");
                }
            }
            checkedAt = Time();
            remaining = Deadline - checkedAt;
            // The read-back must happen within both deadlines and must equal the target. A
            // mismatch is raised as a TimeoutException so it goes through the same recovery catch.
            if (remaining < TimeSpan.FromMilliseconds(100) || checkedAt >= ExpectedDeadline)
                throw new TimeoutException("The acknowledged write was not verified within the bounded deadline.");
            if (!GpuFanControl.Same(after = device.Read(), target))
            throw new TimeoutException("The acknowledged driver setting was not observed.");
            store.WaitPresenceAbsent(writerPresence, writerPresence.NoGroupHandlesBestEffort
                ? command.RequestId : null, remaining);
            writerPresence = null;
        }
        catch (Exception exception) when (exception is OperationCanceledException or TimeoutException or
            InvalidOperationException or IOException or NotSupportedException or
            UnauthorizedAccessException or System.Security.SecurityException or ObjectDisposedException or
            ArgumentException or FormatException or GpuFanOwnershipConflictException)
        {
            // The FIRST persisted state may be owned+pending too. Inspect its lock before reading,
            // else a second process can race its start proof and overwrite the intent baseline.
            if (intendedOwner is not null)
            {
                // Before the uncommitted intent is rewritten, the operation lock must still be
                // held. Losing it is recorded as a conflict instead of saving over another
                // process's journal.
                try { operationLock?.AssertHeld(); }
                catch (GpuFanOwnershipConflictException)
                { return Conflict(intendedOwner, "This write did not own the persistent ownership lock."); }
                try
                {
                    // The uncommitted intent is re-saved with the target pending and state
                    // "needs-reset", so recovery knows which write may have started.
                    var preserved = intendedOwner with { Mode = command.Mode, Pending = target,
                        RecoveryState = "needs-reset" };
                    store.Save(preserved);
                    return Result(false, $"{exception.Message} Exclusive ownership was recorded for reset recovery.",
                        "failed-recovery-required");
                }
                catch (Exception saveException) when (IsRecoveryPersistenceFailure(saveException))
                { return Result(false, $"{exception.Message} Its initial recovery block could not be persisted: {saveException.Message}", "failed-unrecovered"); }
            }
            try
            {
                operationLock?.AssertHeld();
                // After a commit, the stored journal is reloaded. A journal whose owner is not
                // valid is reported as a conflict instead of being restored.
                var currentJournal = store.Load(command.Adapter);
                if (currentJournal is not null && !GpuFanControl.ValidOwner(currentJournal.Owner))
                    return Conflict(currentJournal,
                        "Matching settings are bound to a missing or invalid owner; ownership was fail-closed.");
                return Timed(currentJournal, true, cleanup: false);
            }
            catch (GpuFanOwnershipConflictException)
            {
                return Conflict(store.Load(command.Adapter), "This write did not own the persistent ownership lock.");
            }
            catch (Exception cleanupException) when (IsRecoveryPersistenceFailure(cleanupException))
            {
                return Result(false, $"{exception.Message} Its intent/recovery block could not be persisted for cleanup: {cleanupException.Message}", "failed-unrecovered");
            }
            // Timed restores the journal's baseline through a runner identity. Its result state
            // records whether the restore is known to have happened, is unknown, or was blocked.
            GpuFanResult Timed(GpuFanJournal? reported, bool unverified, bool cleanup)
            {
                // With no journal there is nothing to restore from; the outcome is
                // "failed-unrecovered" when unverified.
                if (reported is null) return Result(false, exception.Message,
                    unverified ? "failed-unrecovered" : null);
                // The owner is passed to recovery only when it fails validation; a valid owner
                // passes null. A committed recovery replaces the journal used below.
                if (store.RecoverCommittedIfOwned(command.Adapter, reported.Baseline, GpuFanControl.ValidOwner(reported.Owner) ? null : reported.Owner, out var recovered).Committed)
                    reported = recovered;
                var ambiguous = false;
                try
                {
                    // A journal that still has a pending target throws into the outer restore
                    // catch instead of being restored over.
                    if (reported.Pending is not null) throw new TimeoutException(
                        "A prior transaction remains in progress; restore was not bypassed.");
                    if (!device.CanRestoreFanState)
                        throw new InvalidOperationException("The prior state cannot be restored by this driver.");
                    // When the live reading matches the journal's last settings, those stored
                    // settings are used; otherwise a second live read is used.
                    var current = GpuFanControl.Same(device.Read(), reported.Last) ? reported.Last
                        : device.Read();
                    if (cleanup && !GpuFanControl.Same(current, reported.Last))
                        throw new GpuFanOwnershipConflictException(
                            "The GPU changed externally; exclusive ownership cleanup retained the last known writer.");
                    operationLock?.AssertHeld();
                    var priorWriter = reported.Writer;
                    const int maxProbeMs = 5000;
                    // The restore lease is what remains of 5000 ms of stopwatch time, floored at
                    // 0. Example: 4200 ms elapsed leaves an 800 ms lease; 4950 ms leaves 50 ms,
                    // which is under 100 and throws.
                    var restoreLease = Math.Max(0, maxProbeMs - (int)elapsed.ElapsedMilliseconds);
                    if (restoreLease < 100) throw new TimeoutException("No bounded time remained to restore.");
                    // The runner identity is tagged with this request id and created with an
                    // inheritable handle. A missing runner, or one in a mixed-privilege session,
                    // is refused.
                    using var runner = Environment.ProcessPath is { Length: > 0 } restorePath
                        ? Results.ProcessIdentity.Create(restorePath, Results.ProcessIdentity.MakeDescriptor(
                            "fan-write",
                            new Dictionary<string, string?> { [Results.ProcessIdentity.RequestTag] =
                                command.RequestId }), includeKernelStart: true, inheritHandle: true)
                        : null;
                    if (runner is not { } validRunner || runner.MixedPrivilegeSession)
                        throw new IOException("The exact restore runner could not be created.");
                    store.SaveRestoreWriter(command.Adapter, reported, runner);
                    FanWriterPresence? runnerPresence = null;
                    var restoreCommandId = $"{command.RequestId}:restore";
                    var remainingOwned = false;
                    // RunRestore takes a writer lock under the restore command id. Failing to get
                    // it marks the outcome ambiguous. It then writes the baseline, registers the
                    // pending restore, and repeats the write bounded by the lease. The presence is
                    // released in the finally on every path.
                    void RunRestore()
                    {
                        runnerPresence = store.AcquireWriter(command.Adapter,
                            TimeSpan.FromMilliseconds(restoreLease), requestId: restoreCommandId,
                            expectedWriter: runnerPresence?.Identity ?? runner.ToIdentity(),
                            inheritedHandles: [runner.InheritedHandleValue!.Value]);
                        if (runnerPresence is null)
                        {
                            ambiguous = true;
                            throw new IOException("The restore runner could not acquire an exclusive lock.");
                        }
                        try
                        {
                            device.Write(reported.Baseline, current);
                            FanControlSetup.RegisterPendingRestore(reported, reported.Baseline,
                                restoreCommandId, ownershipIsTransferred: true);
                            device.WriteBounded(reported.Baseline, current, Time() + TimeSpan.FromMilliseconds(restoreLease));
                        }
                        finally { runnerPresence.Dispose(); runnerPresence = null; }
                    }
                    // These exception types are handled by the first catch below, which reports a
                    // conflict with the prior writer put back in the journal.
                    static bool IsVerifiedNoWrite(Exception restoreException) =>
                        restoreException is OperationCanceledException or TimeoutException or
                            InvalidOperationException or ObjectDisposedException or ArgumentException or
                            FormatException or NotSupportedException;
                    try
                    {
                        // When the runner has no group handles, a writer presence is taken first
                        // under the runner's identity.
                        if (runner.NoGroupHandlesBestEffort) runnerPresence = store.AcquireWriter(
                            command.Adapter, TimeSpan.FromMilliseconds(restoreLease),
                            expectedWriter: runner.ToIdentity());
                        // Before the runner executes, the journal is saved with mode "auto", no
                        // pending target, and the runner as writer.
                        store.Save(reported with { Mode = "auto", Pending = null, Writer = runner.ToIdentity() });
                        runner.RunWithInheritedHandleBestEffort(RunRestore);
                    }
                    catch (Exception runnerException) when (IsVerifiedNoWrite(runnerException))
                    {
                        return Conflict(reported with { Mode = "auto", Pending = null,
                            Writer = priorWriter, Owner = reported.Owner },
                            $"{exception.Message} Isolated restore runner did not start and no restore write was run: {runnerException.Message}");
                    }
                    catch (Exception runnerException) when (IsUnknownFanWrite(runnerException))
                    {
                        ambiguous = true;
                        try
                        {
                            // Asking StillOwned may itself throw. In that case only the pre-write
                            // journal is recorded, as a conflict.
                            remainingOwned = runnerPresence?.StillOwned == true;
                        }
                        catch (LockedWriterProofException proof)
                        {
                            return Conflict(reported with { Mode = "auto", Pending = null, Writer = priorWriter,
                                RecoveryState = "conflict", Owner = reported.Owner, TestDeadlineUtc = null,
                                TestRequestId = null },
                                $"{exception.Message} Restore outcome is unknown, and its lock proof is unavailable; " +
                                $"only exact pre-write evidence was journaled. {proof.Message}");
                        }
                        // A process handle that was reported as not transferred means the runner's
                        // lock cannot be counted as still owned.
                        if (runner.ProcessHandleTransferred is { } transferred && !transferred)
                            remainingOwned = false;
                        if (!remainingOwned)
                        {
                            runnerPresence = null;
                            // When ownership is not retained, the store waits up to 5000 ms to
                            // adopt a verified exit of the runner's identity.
                            store.AcquireWriter(command.Adapter, TimeSpan.FromMilliseconds(maxProbeMs),
                                adoptVerifiedExitAndCount: true, expectedWriter: runner.ToIdentity());
                        }
                        store.ClearOwnership(command.Adapter, command.ReplaceRequestId, priorOwner);
                        return Result(false,
                            $"{exception.Message} Restore outcome is unknown, and only verified no-write evidence marked the session unowned.",
                            "failed-unrecovered");
                    }
                    finally
                    {
                        runnerPresence?.Dispose();
                    }
                    // Reaching here means RunRestore finished without an exception, so the
                    // baseline write went through the runner.
                    return Result(false, exception.Message + " The last observed settings were restored before the write barrier.",
                        "failed-restored");
                }
                catch (Exception restoreException)
                {
                    // With unverified false, the restore failure is reported without touching
                    // ownership.
                    if (!unverified) return Result(false, exception.Message + " Transaction cleanup failed: " + restoreException.Message);
                    // If the live settings still equal the journal's last settings, ownership is
                    // cleared and the outcome is "failed-released".
                    if (cleanup && reported.Last is { } last &&
                        GpuFanControl.Same(GpuFanControl.Same(device.Read(), last) ? last : device.Read(), last))
                    {
                        var owner = store.LoadOwnership(command.Adapter) ?? reported.Owner;
                        store.ClearOwnership(command.Adapter, command.ReplaceRequestId, owner);
                        return Result(false, exception.Message + " Matching settings released cleanly; verified ownership was cleared.",
                            "failed-released");
                    }
                    try
                    {
                        operationLock?.AssertHeld();
                        // An ambiguous restore keeps the journal as it stands. Otherwise the
                        // journal is saved as a conflict, which blocks further automatic changes.
                        return ambiguous
                            ? Result(false,
                                exception.Message + " Restore outcome is unknown; original journal evidence was preserved for precise recovery.",
                                "failed-unrecovered-ambiguous-needs-reset")
                            : Conflict(reported, exception.Message +
                                " Ownership became ambiguous; automatic mutation and other GPU auto/stop requests are blocked.");
                    }
                    catch (GpuFanOwnershipConflictException)
                    {
                        return Conflict(store.Load(command.Adapter), exception.Message +
                            " This write does not own the persistent ownership lock; automatic mutation and other GPU auto/stop requests are blocked.");
                    }
                    catch (Exception saveException)
                    when (IsRecoveryPersistenceFailure(saveException) && !ambiguous)
                    {
                        return Result(false, exception.Message +
                            " The first ownership-block persist also failed; no unproved external mutation was possible: " +
                            saveException.Message, "failed-unrecovered");
                    }
                    catch (Exception saveException) when (IsRecoveryPersistenceFailure(saveException)) { return Result(false, exception.Message + " Recovery ownership could not be persisted: " + saveException.Message); }
                }
            }
        }
        finally { operationLock?.Dispose();
        // This waits only for a presence left set by an exception path, up to 5000 ms. The request
        // id is passed only in "auto" mode.
        if (writerPresence is not null) store.WaitPresenceAbsent(writerPresence, command.Mode == "auto" ?
            command.RequestId : null, TimeSpan.FromMilliseconds(5000)); }
        // This runs only after a verified write. The final journal records the read-back as Last
        // and clears the pending target, owner and writer.
        try { pending = pending! with { Mode = command.Mode, Last = after, Pending = null,
            Owner = null, Writer = null, TestDeadlineUtc = command.TestDeadlineUtc,
            TestRequestId = command.TestDeadlineUtc is null ? null : command.RequestId }; store.Save(pending); }
        catch (Exception exception) when (IsRecoveryPersistenceFailure(exception))
        { return Result(true, $"The fan setting was verified, but its trusted state could not be saved: {exception.Message}", "verified-warning"); }
        return Result(true, "The driver confirmed the requested fan settings.");
        }
    }

    /// <summary>
    /// Only I/O, access and security exceptions count as persistence failures. Other exception
    /// types from a save propagate out of the handlers that use this test.
    /// </summary>
    static bool IsRecoveryPersistenceFailure(Exception exception) => exception is
        IOException or UnauthorizedAccessException or System.Security.SecurityException;
    /// <summary>
    /// These are the exception types after which a write may or may not have reached the driver, so
    /// callers restore or preserve evidence instead of assuming no change.
    /// </summary>
    static bool IsUnknownFanWrite(Exception exception) => exception is
        OperationCanceledException or TimeoutException or InvalidOperationException or
        ObjectDisposedException or ArgumentException or FormatException or NotSupportedException;
}
