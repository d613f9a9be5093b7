/*
 * Positional records that only carry fan-control data (channels, the owning process, sensor
 * samples and control outcomes), with no behavior or shared state.
 */
using System;
using System.Collections.Generic;

namespace QuateRen.SensorHost;

internal sealed record MotherboardFanChannel(
    string Name,
    string ControlId,
    string FanId,
    bool Eligible = true,
    bool IsPump = false,
    int MinimumSafePercent = 0);

internal sealed record MotherboardFanOwner(int Pid, long StartUtcTicks, string ExecutableSha256);

/// <summary>
/// Record equality compares ObservedPercents by reference, so samples holding different dictionary
/// instances with identical contents are unequal.
/// </summary>
internal sealed record MotherboardFanSample(
    DateTime TimestampUtc,
    double? CpuTemp,
    double? GpuTemp,
    IReadOnlyDictionary<string, double> ObservedPercents,
    double? TrustedThermalLimitC = null);

internal sealed record MotherboardFanControlResult(
    string State,
    string Reason,
    bool RequestAccepted,
    bool ThermalLatched,
    bool RecoveryPending,
    long Sequence);
