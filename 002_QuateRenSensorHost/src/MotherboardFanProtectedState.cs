/*
 * Two immutable records with init-only properties. One holds fan-control state: the baseline JSON
 * with its SHA-256 text, fault and latch flags, owner process identity, and a sequence with a
 * heartbeat time. The other holds a status snapshot with the same kind of process identity fields.
 */
using System;

namespace QuateRen.SensorHost;

internal sealed record MotherboardFanProtectedState
{
    public int SchemaVersion { get; init; } = 1;
    public string Epoch { get; init; } = "";
    public string HardwareIdentity { get; init; } = "";
    public string MachineKey { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array rather than null when not initialized.
    /// </summary>
    public string[] ControlIds { get; init; } = Array.Empty<string>();
    public string BaselineJson { get; init; } = "";
    public string BaselineSha256 { get; init; } = "";
    public bool RecoveryPending { get; init; }
    public bool ThermalLatched { get; init; }
    public bool Inhibited { get; init; }
    public string FirstFaultReason { get; init; } = "";
    public string FirstFaultControlId { get; init; } = "";
    /// <summary>
    /// Nullable, unlike HeartbeatUtc, so an unset time stays null instead of DateTime.MinValue.
    /// </summary>
    public DateTime? FirstFaultUtc { get; init; }
    public int OwnerPid { get; init; }
    public long OwnerStartUtcTicks { get; init; }
    public string OwnerExecutableSha256 { get; init; } = "";
    public long Sequence { get; init; }
    public DateTime HeartbeatUtc { get; init; }
}

internal sealed record MotherboardFanGuardianStatus
{
    public int SchemaVersion { get; init; } = 1;
    public int Pid { get; init; }
    public long StartUtcTicks { get; init; }
    public string ExecutableSha256 { get; init; } = "";
    public long Sequence { get; init; }
    public DateTime HeartbeatUtc { get; init; }
    /// <summary>
    /// Defaults to "blocked" whenever an initializer omits State.
    /// </summary>
    public string State { get; init; } = "blocked";
    public string Epoch { get; init; } = "";
    public string Detail { get; init; } = "";
}
