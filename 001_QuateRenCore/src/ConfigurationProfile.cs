/*
 * Immutable records for GPU fan curve settings and their allowed ranges, plus a command and result
 * pair whose process identities pair a pid with a start time in UTC ticks.
 */
#nullable enable

using System;

namespace QuateRen.Core
{
    /// <summary>
    /// Record equality compares the Points array by reference, not by its elements.
    /// </summary>
    public sealed record GpuFanSettings(
        GpuFanPoint[] Points,
        bool? ZeroRpm,
        string? ControlMode = null);

    public sealed record GpuFanPoint(int Temperature, int Percent);

    public sealed record GpuFanLimits(
        int Minimum,
        int Maximum,
        int Step,
        int MinimumTemperature,
        int MaximumTemperature,
        int TemperatureStep);

    /// <summary>
    /// Equality needs both fields to match, so the same Pid with different StartUtcTicks is a
    /// different process.
    /// </summary>
    public sealed record GpuFanProcess(int Pid, long StartUtcTicks);

    public sealed record GpuFanOwner(GpuFanProcess Process, string Session);

    public sealed record GpuFanCommand(
        string Adapter,
        string Mode,
        string RequestId,
        DateTime IssuedUtc,
        int Protocol = 1,
        GpuFanOwner? Owner = null,
        GpuFanProcess? Writer = null,
        DateTime? TestDeadlineUtc = null,
        string? ExpectedTestRequestId = null);

    /// <summary>
    /// State defaults to "failed" even when Ok is true, unless the caller passes another value.
    /// </summary>
    public sealed record GpuFanResult(
        bool Ok,
        string Adapter,
        string Mode,
        string? RequestId,
        string? Detail,
        string State = "failed");
}
