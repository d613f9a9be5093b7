using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace QuateRen.Core;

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
        GpuFanControl.RequireTestTime(deadline, DateTime.UtcNow);
        Write(settings, expected);
    }
}

public static partial class GpuFanControl
{
    public static bool ValidCommand(GpuFanCommand command, DateTime now)
    {
        // Rejects null, empty, over-limit and control-character text, so an adapter name cannot
        // carry line breaks into logs or journal keys.
        bool Nonblank(string? value, int limit) => value is { Length: > 0 and var length } && length <= limit &&
            !value.Any(char.IsControl);
        var actionValid = Nonblank(command.Adapter, 512) && command.Mode is "auto" or "smart" or "aggressive" or "full" &&
            Guid.TryParseExact(command.RequestId, "N", out _);
        var ageSeconds = (now - command.IssuedUtc).TotalSeconds;
        // Commands are accepted only inside a window from 2 seconds in the future to 10 seconds
        // old, so a replayed or clock-skewed command is refused. A temporary test needs a non-auto
        // mode, a valid owner and a UTC deadline at most 30 seconds after issue; an expected test
        // id is allowed only on an "auto" command.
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
        // The deadline is exclusive: a write at exactly the deadline is already refused, and a
        // null deadline never blocks.
        if (deadline is { } value && now >= value) throw new InvalidOperationException(
            "The temporary GPU test expired; no further test write is allowed.");
    }

    /// <summary>
    /// Expiry counts only for a UTC deadline paired with a well-formed request id, so a
    /// half-written test record never triggers recovery on its own.
    /// </summary>
    public static bool TestExpired(GpuFanJournal journal, DateTime now) =>
        journal.TestDeadlineUtc is { Kind: DateTimeKind.Utc } deadline && now >= deadline &&
        Guid.TryParseExact(journal.TestRequestId, "N", out _);

    public static bool Same(GpuFanSettings a, GpuFanSettings b) =>
        a.ZeroRpm == b.ZeroRpm && a.ControlMode == b.ControlMode && a.Points.SequenceEqual(b.Points);

    /// <summary>
    /// Each field is checked separately against before and target, so a state where some fields
    /// changed and others did not still counts as this process's own partial write rather than an
    /// external change.
    /// </summary>
    public static bool IsOwnedTransition(GpuFanSettings value, GpuFanSettings before, GpuFanSettings target)
    {
        var pointsMatch = value.Points.SequenceEqual(before.Points) || value.Points.SequenceEqual(target.Points);
        var zeroRpmMatch = value.ZeroRpm == before.ZeroRpm || value.ZeroRpm == target.ZeroRpm;
        var modeMatch = value.ControlMode == before.ControlMode || value.ControlMode == target.ControlMode;
        return pointsMatch && zeroRpmMatch && modeMatch;
    }

    /// <summary>
    /// Both process id and start time must be positive, because a reused pid alone cannot tell a
    /// restarted process from the original owner.
    /// </summary>
    public static bool ValidOwner(GpuFanOwner? owner) => owner?.Process is { Pid: > 0, StartUtcTicks: > 0 } &&
        Guid.TryParseExact(owner.Session, "N", out _);

    /// <summary>
    /// Recovery applies only to an "owned" journal with a valid owner. With a pending write it
    /// waits until the recorded writer is known dead; without one it runs when the owner died, the
    /// test expired or the caller reports an elapsed deadline.
    /// </summary>
    public static bool RecoveryRequired(GpuFanJournal journal, bool ownerAlive, bool writerAlive,
        DateTime? now = null, bool deadlineElapsed = false) =>
        journal.RecoveryState == "owned" && ValidOwner(journal.Owner) && (journal.Pending is null ||
            (journal.Writer is { Pid: > 0, StartUtcTicks: > 0 } && !writerAlive)) &&
        (journal.Pending is not null || !ownerAlive || TestExpired(journal, now ?? DateTime.UtcNow) ||
            deadlineElapsed);

    public static void Validate(GpuFanSettings settings, GpuFanLimits limits)
    {
        // Limits are checked before the points, because the step arithmetic below divides by Step
        // and TemperatureStep and would throw on zero.
        if (settings is null || limits.Minimum < 0 || limits.Maximum > 100 || limits.Maximum <= limits.Minimum ||
            limits.Step <= 0 || limits.Step > limits.Maximum - limits.Minimum ||
            limits.TemperatureStep <= 0 || limits.MinimumTemperature < 0 ||
            limits.MaximumTemperature > 200 || limits.MaximumTemperature <= limits.MinimumTemperature ||
            settings.Points is not { Length: >= 2 and <= 16 })
            throw new InvalidDataException("Invalid GPU fan settings or driver limits.");
        // Starting at -1 lets a first point at 0 degrees or 0 percent pass the ordering checks.
        var temperatureBefore = -1;
        var percentBefore = -1;
        foreach (var point in settings.Points)
        {
            // Temperatures must rise strictly and percents must not fall, and both must sit on the
            // driver grid counted from the minimum. For example, with Minimum 30 and Step 5, 45
            // passes and 47 fails.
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

    public static GpuFanSettings Profile(GpuFanSettings baseline, GpuFanLimits limits, string mode)
    {
        Validate(baseline, limits);
        if (mode is not ("smart" or "aggressive" or "full")) throw new ArgumentException("Unknown GPU fan mode.");
        // Align the exposed maximum to the driver step.
        var maximum = limits.Minimum + ((limits.Maximum - limits.Minimum) / limits.Step) * limits.Step;
        // Rounds up to the next grid step and caps at the aligned maximum. For example, with
        // Minimum 30 and Step 15, 50 becomes 60.
        int Round(int value) => Math.Min(maximum,
            limits.Minimum + ((Math.Max(0, value - limits.Minimum) + limits.Step - 1) / limits.Step) * limits.Step);
        var points = baseline.Points.Select(point => {
            // The floor rises linearly from the minimum at 45 degrees to the maximum at 90. For
            // example, with a range of 30 to 90 at 60 degrees, the floor is 30 + 60*15/45 = 50.
            var minimum = point.Temperature <= 45 ? limits.Minimum :
                point.Temperature >= 90 ? maximum :
                limits.Minimum + (maximum - limits.Minimum) * (point.Temperature - 45) / 45;
            // The +20 may exceed the maximum; Round caps it.
            if (mode == "aggressive") minimum += 20;
            if (mode == "full") minimum = maximum;
            // Taking the max with the baseline percent means a profile never runs the fan slower
            // than the card's own curve at that point.
            return point with { Percent = Round(Math.Max(point.Percent, minimum)) };
        }).ToArray();
        // The hottest point is always forced to full aligned speed, whatever the baseline held.
        points[^1] = points[^1] with { Percent = maximum };
        // Zero-RPM is turned off where the driver exposes it, and left null where it does not.
        var settings = new GpuFanSettings(points, baseline.ZeroRpm == null ? null : false, baseline.ControlMode);
        // The curve is revalidated because the floors can make percents non-decreasing only after
        // rounding.
        Validate(settings, limits);
        return settings;
    }
}
