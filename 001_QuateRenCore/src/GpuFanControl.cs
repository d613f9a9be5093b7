/*
 * Applies and undoes GPU fan-curve changes as journaled transactions. Execute validates the
 * command, reads the journal from the store, and refuses to act if the journal is for another
 * adapter, is no longer "owned", or is held by another owner. AUTO writes the journal's Baseline
 * back and clears the journal only after the readback confirms it. The manual modes build a curve
 * with Profile from the Baseline, save the journal with Pending set before the single write, and
 * verify the readback. On failure the card is read again: this transaction's own partial change is
 * rolled back, and any other change latches a "conflict" state that blocks later commands.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace QuateRen.Core;

/// <summary>
/// Baseline holds the card's settings before the first owned change, and Last holds the last
/// verified result. Pending is set only between saving the journal and a confirmed write. Any
/// RecoveryState other than "owned" makes Execute refuse every later command for this journal.
/// </summary>
public sealed record GpuFanJournal(
    string Adapter,
    GpuFanSettings Baseline,
    GpuFanSettings Last,
    string Mode,
    GpuFanSettings? Pending = null,
    int Protocol = 1,
    GpuFanOwner? Owner = null,
    GpuFanProcess? Writer = null,
    string RecoveryState = "owned",
    DateTime? TestDeadlineUtc = null,
    string? TestRequestId = null);

public sealed class GpuFanOwnershipConflictException : InvalidOperationException
{
    public GpuFanOwnershipConflictException(string message) : base(message) { }
}

public sealed class GpuFanResetRequiredException : InvalidOperationException
{
    public GpuFanResetRequiredException(string message) : base(message) { }
}

public interface IGpuFanDevice
{
    GpuFanLimits Limits { get; }
    bool CanRestoreFanState { get; }
    GpuFanSettings Read();
    void Write(GpuFanSettings settings, GpuFanSettings? expected = null);

    /// <summary>Write only while the active temporary test has not expired.</summary>
    void WriteBounded(GpuFanSettings settings, GpuFanSettings? expected, DateTime? deadline)
    {
        // A null deadline means no limit; otherwise the check runs before the write, so an expired
        // test never reaches the device.
        GpuFanControl.RequireTestTime(deadline, DateTime.UtcNow);
        Write(settings, expected);
    }
}

public static partial class GpuFanControl
{
    /// <summary>
    /// The request age must fall in [-2, 10] seconds, so a command issued 11 s ago fails and one
    /// stamped 1 s in the future passes. A test deadline is allowed only for a non-auto mode with a
    /// valid owner, and only 0 to 30 s after IssuedUtc. ExpectedTestRequestId is allowed only with
    /// "auto".
    /// </summary>
    public static bool ValidCommand(GpuFanCommand command, DateTime now)
    {
        // A null or empty value fails, as does one that is longer than the limit or contains any
        // control character.
        bool Nonblank(string? value, int limit) => value is { Length: > 0 and var length } && length <= limit &&
            !value.Any(char.IsControl);
        var actionValid = Nonblank(command.Adapter, 512) && command.Mode is "auto" or "smart" or "aggressive" or "full" &&
            Guid.TryParseExact(command.RequestId, "N", out _);
        var ageSeconds = (now - command.IssuedUtc).TotalSeconds;
        return actionValid && command.Protocol == 1 && command.IssuedUtc.Kind == DateTimeKind.Utc &&
            ageSeconds >= -2 && ageSeconds <= 10 &&
            (command.TestDeadlineUtc is not { } deadline ||
                (command.Mode != "auto" && ValidOwner(command.Owner) &&
                deadline.Kind == DateTimeKind.Utc &&
                (deadline - command.IssuedUtc).TotalSeconds is > 0 and <= 30)) &&
            (command.ExpectedTestRequestId is null ||
                (command.Mode == "auto" && Guid.TryParseExact(command.ExpectedTestRequestId, "N", out _)));
    }

    public static void RequireTestTime(DateTime? deadline, DateTime now)
    {
        // A time equal to the deadline already counts as expired.
        if (deadline is { } value && now >= value) throw new InvalidOperationException(
            "The temporary GPU test expired; no further test write is allowed.");
    }

    /// <summary>
    /// Returns false, even after the deadline, unless the deadline is UTC and TestRequestId parses
    /// as an "N"-format GUID.
    /// </summary>
    public static bool TestExpired(GpuFanJournal journal, DateTime now) =>
        journal.TestDeadlineUtc is { Kind: DateTimeKind.Utc } deadline && now >= deadline &&
        Guid.TryParseExact(journal.TestRequestId, "N", out _);

    /// <summary>
    /// The points are compared element by element and in order, so the same points in a different
    /// order are not the same.
    /// </summary>
    public static bool Same(GpuFanSettings a, GpuFanSettings b) =>
        a.ZeroRpm == b.ZeroRpm && a.ControlMode == b.ControlMode && a.Points.SequenceEqual(b.Points);

    /// <summary>
    /// Each of the three parts may match either side on its own. For example, target points with
    /// the old ZeroRpm and mode still count as a half-applied owned write.
    /// </summary>
    public static bool IsOwnedTransition(GpuFanSettings value, GpuFanSettings before, GpuFanSettings target)
    {
        var pointsMatch = value.Points.SequenceEqual(before.Points) || value.Points.SequenceEqual(target.Points);
        var zeroRpmMatch = value.ZeroRpm == before.ZeroRpm || value.ZeroRpm == target.ZeroRpm;
        var modeMatch = value.ControlMode == before.ControlMode || value.ControlMode == target.ControlMode;
        return pointsMatch && zeroRpmMatch && modeMatch;
    }

    /// <summary>
    /// Needs a positive Pid and start time plus an "N"-format session GUID; a null owner or process
    /// fails.
    /// </summary>
    public static bool ValidOwner(GpuFanOwner? owner) => owner?.Process is { Pid: > 0, StartUtcTicks: > 0 } &&
        Guid.TryParseExact(owner.Session, "N", out _);

    /// <summary>
    /// Applies only to an "owned" journal with a valid owner. With a Pending write, it also needs a
    /// recorded writer that is no longer alive, and then it is always true. Without one, it is true
    /// when the owner is gone, the test has expired, or the caller reports an elapsed deadline.
    /// </summary>
    public static bool RecoveryRequired(GpuFanJournal journal, bool ownerAlive, bool writerAlive,
        DateTime? now = null, bool deadlineElapsed = false) =>
        journal.RecoveryState == "owned" && ValidOwner(journal.Owner) && (journal.Pending is null ||
            (journal.Writer is { Pid: > 0, StartUtcTicks: > 0 } && !writerAlive)) &&
        (journal.Pending is not null || !ownerAlive || TestExpired(journal, now ?? DateTime.UtcNow) ||
            deadlineElapsed);

    /// <summary>
    /// The limits are checked first, then the curve must have 2 to 16 points.
    /// </summary>
    public static void Validate(GpuFanSettings settings, GpuFanLimits limits)
    {
        if (settings is null || limits.Minimum < 0 || limits.Maximum > 100 || limits.Maximum <= limits.Minimum ||
            limits.Step <= 0 || limits.Step > limits.Maximum - limits.Minimum ||
            limits.TemperatureStep <= 0 || limits.MinimumTemperature < 0 ||
            limits.MaximumTemperature > 200 || limits.MaximumTemperature <= limits.MinimumTemperature ||
            settings.Points is not { Length: >= 2 and <= 16 })
            throw new InvalidDataException("Invalid GPU fan settings or driver limits.");
        // Starting at -1 lets the first point pass the ordering checks, since the temperature and
        // percent ranges are already bounded at or above zero.
        var temperatureBefore = -1;
        var percentBefore = -1;
        foreach (var point in settings.Points)
        {
            // Temperatures must strictly increase and percents must not decrease, and both must
            // sit on a grid anchored at their minimums. For example, with Minimum 0 and Step 5, a
            // percent of 37 fails because 37 % 5 = 2.
            if (point.Temperature < limits.MinimumTemperature || point.Temperature > limits.MaximumTemperature ||
                (point.Temperature - limits.MinimumTemperature) % limits.TemperatureStep != 0 ||
                point.Temperature <= temperatureBefore || point.Percent < limits.Minimum ||
                point.Percent > limits.Maximum || (point.Percent - limits.Minimum) % limits.Step != 0 ||
                point.Percent < percentBefore)
                throw new InvalidDataException("The GPU fan curve is invalid or not safely increasing.");
            temperatureBefore = point.Temperature;
            percentBefore = point.Percent;
        }
    }

    /// <summary>
    /// One journaled fan transaction. A manual mode stores the original settings and the pending
    /// target before its single write, then verifies the readback; a failed write is rolled back
    /// when only this transaction changed the card, and any other change latches a conflict that
    /// no later command overwrites. AUTO writes the stored original back only while the card still
    /// shows what this helper left there.
    /// </summary>
    public static GpuFanResult Execute(GpuFanCommand command, DateTime now, IGpuFanDevice device, IGpuFanStore store)
    {
        GpuFanResult Result(bool ok, string detail, string state = "failed") =>
            new(ok, command.Adapter, command.Mode, command.RequestId, detail, state);
        // Nothing has touched the store or the device yet when an invalid or stale command is
        // rejected.
        if (!ValidCommand(command, now)) return Result(false, "The fan request is invalid or expired; the GPU was not touched.");
        GpuFanJournal? journal;
        try { journal = store.Read(); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { return Result(false, $"The fan recovery journal could not be read ({exception.Message}); the GPU was not touched."); }
        if (journal is not null)
        {
            if (journal.Adapter != command.Adapter)
                return Result(false, "The recovery journal belongs to another GPU; nothing was replayed.");
            if (journal.RecoveryState != "owned")
                return Result(false, "An earlier fan state could not be verified or was changed outside this helper; it is left as it is.",
                    journal.RecoveryState);
            // A journal without an owner accepts any caller. Otherwise the owner records must be
            // equal.
            if (journal.Owner is not null && journal.Owner != command.Owner)
                return Result(false, "Another live owner holds this GPU's fan setting.", "owned");
        }
        // An expected test id that no longer matches the journal, including the case where there
        // is no journal, means a newer command replaced the test.
        if (command.ExpectedTestRequestId is not null && journal?.TestRequestId != command.ExpectedTestRequestId)
            return Result(false, "The expired test was superseded; no setting was overwritten.", "superseded");
        if (!device.CanRestoreFanState)
        {
            // Marking the journal "mode-unverified" makes later commands stop at the RecoveryState
            // check. A failure to save that state is ignored because the result is already a
            // failure.
            try { if (command.Mode == "auto" && journal is not null) store.Save(journal with { RecoveryState = "mode-unverified" }); }
            catch (Exception exception) when (IsPersistenceFailure(exception)) { }
            return Result(false, "This driver connection cannot restore the fan state it would change.", "mode-unverified");
        }

        // Saving "conflict" latches the block: the RecoveryState check rejects every later command
        // for this journal.
        GpuFanResult Conflict(GpuFanJournal owned, string detail)
        {
            try { store.Save(owned with { RecoveryState = "conflict" }); }
            catch (Exception exception) when (IsPersistenceFailure(exception))
            { return Result(false, detail + " The conflict could not be saved: " + exception.Message, "conflict-unpersisted"); }
            return Result(false, detail + " The external setting is kept and fan control stays blocked.", "conflict");
        }

        if (command.Mode == "auto")
        {
            // With no journal, nothing is owned, so AUTO succeeds without touching the device.
            if (journal is null) return Result(true, "No fan change is owned; the driver keeps its own settings.", "unchanged");
            var observed = device.Read();
            // The card is accepted if it shows Last, the Baseline, or a mix of Last and Pending
            // left by an interrupted write. Anything else is treated as an external change.
            if (!Same(observed, journal.Last) && !Same(observed, journal.Baseline) &&
                !(journal.Pending is { } target && IsOwnedTransition(observed, journal.Last, target)))
                return Conflict(journal, "The fan settings were changed outside this helper.");
            try
            {
                // The observed settings are passed as the expected value for the write.
                device.Write(journal.Baseline, observed);
                // If the readback does not confirm, the journal stays in place so a later AUTO can
                // retry.
                if (!Same(device.Read(), journal.Baseline)) return Result(false, "The driver did not confirm the original fan settings; the journal is kept.", "pending");
                // The journal is cleared only after the restore has been read back and confirmed.
                store.Clear();
                return Result(true, "The original fan settings were restored and verified.", "restored");
            }
            catch (GpuFanOwnershipConflictException exception) { return Conflict(journal, exception.Message); }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            { return Result(false, "Restoring the original fan settings failed (" + exception.Message + "); the journal is kept.", "pending"); }
        }

        // A manual mode never starts while an earlier write is still unresolved.
        if (journal?.Pending is not null) return Result(false, "An earlier fan change is still being recovered.", "pending");
        var before = device.Read();
        // Unlike AUTO, a manual mode accepts only the exact state it last verified.
        if (journal is not null && !Same(before, journal.Last))
            return Conflict(journal, "The fan settings were changed outside this helper.");
        GpuFanSettings next;
        // The curve is built from the Baseline, not the current state, so repeating "aggressive"
        // does not add 20 a second time.
        try { next = Profile(journal?.Baseline ?? before, device.Limits, command.Mode); }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException)
        { return Result(false, exception.Message, "unsupported"); }
        // A first change starts a journal whose Baseline and Last are both the current settings.
        var pending = (journal ?? new GpuFanJournal(command.Adapter, before, before, "auto")) with
        {
            Pending = next, Owner = command.Owner, Writer = command.Writer, TestDeadlineUtc = command.TestDeadlineUtc,
            TestRequestId = command.TestDeadlineUtc is null ? null : command.RequestId,
        };
        // The journal with Pending is persisted before any write, so if saving fails the card is
        // never changed.
        try { store.Save(pending); }
        catch (Exception exception) when (IsPersistenceFailure(exception))
        { return Result(false, "The original fan settings could not be saved, so nothing was written: " + exception.Message); }

        string state = "failed";
        Exception failure;
        try
        {
            // The settings read just before are passed as the expected state.
            device.WriteBounded(next, before, command.TestDeadlineUtc);
            var after = device.Read();
            if (Same(after, next))
            {
                // If this save throws, the general catch treats it as a failure, and the rollback
                // path below puts the previous settings back.
                store.Save(pending with { Mode = command.Mode, Last = after, Pending = null });
                return Result(true, "The driver confirmed the requested fan settings.", "verified");
            }
            // The device gave no error, but the readback does not show the requested settings.
            failure = new InvalidOperationException("The driver reported success but the fan settings did not change.");
        }
        catch (GpuFanOwnershipConflictException exception) { return Conflict(pending, exception.Message); }
        catch (GpuFanResetRequiredException exception) { failure = exception; state = "unsupported"; }
        catch (Exception exception) when (exception is not OutOfMemoryException) { failure = exception; }

        // The card is read again: untouched means nothing to undo, this transaction's own partial
        // change is rolled back, anything else is someone else's and is left alone.
        try
        {
            // This reads the card again after the write failed or could not be confirmed.
            var current = device.Read();
            // A journal that existed before this command still holds the original settings, so it
            // is saved back; only this command's own new journal is cleared.
            void Unwind() { if (journal is null) store.Clear(); else store.Save(journal); }
            if (Same(current, before)) { Unwind(); return Result(false, failure.Message + " Nothing was changed.", state); }
            // A state that is not made from before and next can only come from outside this
            // transaction.
            if (!IsOwnedTransition(current, before, next))
                return Conflict(pending, failure.Message + " The fan settings were changed outside this helper.");
            // The current settings are passed as the expected value, so a change made in the
            // meantime can still raise an ownership conflict.
            device.Write(before, current);
            // An unconfirmed rollback keeps the saved Pending journal. Later manual commands then
            // stop as "pending", and AUTO can still restore the Baseline.
            if (!Same(device.Read(), before)) return Result(false, failure.Message + " The rollback was not confirmed; recovery is pending.", state);
            Unwind();
            return Result(false, failure.Message + " The partial change was rolled back.", state);
        }
        catch (GpuFanOwnershipConflictException exception) { return Conflict(pending, exception.Message); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { return Result(false, failure.Message + " The rollback failed (" + exception.Message + "); recovery is pending.", state); }
    }

    /// <summary>
    /// Only these storage and permission errors are treated as save failures. Other exceptions from
    /// the store are not caught here.
    /// </summary>
    private static bool IsPersistenceFailure(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or System.Security.SecurityException;

    /// <summary>
    /// Builds the new curve from the baseline, with both the input and the output checked by
    /// Validate.
    /// </summary>
    public static GpuFanSettings Profile(GpuFanSettings baseline, GpuFanLimits limits, string mode)
    {
        Validate(baseline, limits);
        if (mode is not ("smart" or "aggressive" or "full")) throw new ArgumentException("Unknown GPU fan mode.");
        // Align the exposed maximum to the driver step.
        var maximum = limits.Minimum + ((limits.Maximum - limits.Minimum) / limits.Step) * limits.Step;
        // Rounds up to the next step and caps at maximum. With Minimum 0 and Step 3, a value of 40
        // becomes (40 + 2) / 3 * 3 = 42.
        int Round(int value) => Math.Min(maximum,
            limits.Minimum + ((Math.Max(0, value - limits.Minimum) + limits.Step - 1) / limits.Step) * limits.Step);
        var points = baseline.Points.Select(point => {
            // The floor rises linearly from 45° to 90°, using integer division. With Minimum 0 and
            // maximum 99, 60° gives 99 * 15 / 45 = 33.
            var minimum = point.Temperature <= 45 ? limits.Minimum :
                point.Temperature >= 90 ? maximum :
                limits.Minimum + (maximum - limits.Minimum) * (point.Temperature - 45) / 45;
            // The extra 20 is added before rounding, and Round then caps the result at maximum.
            if (mode == "aggressive") minimum += 20;
            if (mode == "full") minimum = maximum;
            // The baseline percent is used when it is higher than the floor, so the curve is never
            // lowered.
            return point with { Percent = Round(Math.Max(point.Percent, minimum)) };
        }).ToArray();
        // The hottest point is always set to the full aligned maximum.
        points[^1] = points[^1] with { Percent = maximum };
        // A null ZeroRpm stays null; any other value is set to false.
        var settings = new GpuFanSettings(points, baseline.ZeroRpm == null ? null : false, baseline.ControlMode);
        Validate(settings, limits);
        return settings;
    }
}
