/*
 * Declares four plain enums that together describe a diagnostic event: the stage reached, the
 * hardware component involved, the fault kind and the outcome. Members take implicit values from
 * zero in declaration order, so reordering or inserting members changes any stored numeric values.
 */
using System;

namespace QuateRen.Core;

/// <summary>
/// Closed vocabulary of root diagnostic stages.
/// </summary>
public enum DiagnosticStage
{
    Started,
    PriorHistory,
    ComputerOpen,
    Discovery,
    AmdProviderOpen,
    DisplayFramesOpen,
    GameFramesOpen,
    Cycle,
    DisplayFramesRead,
    LhmPoll,
    HardwareUpdate,
    HardwareReadout,
    AmdPoll,
    Merge,
    Convenience,
    FanSessionAttach,
    FanTick,
    SnapshotSubmit,
    SnapshotPublisher,
    CycleComplete,
    Exiting,
    GuardianState,
    RecoveryRequested,
    RecoveryValidation,
    OwnerFence,
    RecoveryLease,
    RecoveryOpen,
    RecoveryAttach,
    RestoreOriginal,
    VerifyRestored,
    RecoveryComplete
}

public enum DiagnosticComponent
{
    /// <summary>
    /// As the zero member, None is what an unset DiagnosticComponent field holds by default.
    /// </summary>
    None,
    Motherboard,
    SuperIO,
    Cpu,
    Memory,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Storage,
    Network,
    Cooler,
    EmbeddedController,
    Other
}

/// <summary>
/// Apart from None and Other, member names match .NET exception type names.
/// </summary>
public enum DiagnosticFault
{
    /// <summary>
    /// Zero member, so an unset fault reads as None.
    /// </summary>
    None,
    IOException,
    UnauthorizedAccessException,
    InvalidDataException,
    JsonException,
    InvalidOperationException,
    ArgumentException,
    Win32Exception,
    SecurityException,
    Other
}

public enum DiagnosticOutcome
{
    Enter,
    Returned,
    Success,
    Failed,
    OwnerExited,
    OwnerStalled,
    RestoreRequested,
    ChipPresent,
    ChipMissingNoLibraryReason,
    ChipMissingRejectedProbe,
    NoMotherboard,
    Ready,
    Blocked,
    Recovering,
    Recovered,
    Stopped,
    Waiting
}
