using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;

namespace QuateRen.SensorInstaller;

/// <summary>
/// Kernel object identity for a canonical sensor-store root. File IDs are meaningful
/// only within a single volume.
/// </summary>
internal readonly record struct SensorStoreObjectIdentity(uint VolumeSerialNumber, ulong FileIndex);

/// <summary>
/// Named artefact paths outside canonical child names. They permit cleanup of product
/// rows whose stores are already absent without guessing a different location.
/// </summary>
internal sealed record SensorStoreRecoveryPaths(
    string CommonDataRoot,
    string ProductRoot,
    string SensorRoot,
    string UserRoot);

/// <summary>
/// A provider-visible observation. Absence deliberately carries no identity.
/// </summary>
internal sealed record SensorStoreRootObservation(
    string Path,
    SensorStoreObjectIdentity Identity,
    byte[] SecurityDescriptor);

/// <summary>
/// Proof available after guarded disposition. <see cref="BackupPath"/> is non-null
/// only if this control plane renamed an inspected corrupt root. The idle-guardian
/// evidence path is the single OEM-profile exception: its authority-backed control
/// scaffold may be archived, but every managed guardian executable is deleted outright.
/// </summary>
internal sealed record SensorStoreRecoveryResult(
    SensorStoreRootDisposition InitialDisposition,
    bool Recovered,
    string? BackupPath,
    SensorStoreObjectIdentity OriginalIdentity,
    string? RetiredGuardianEvidencePath = null);

/// <summary>
/// Injectable OS and mutation surface. Policy remains pure and testable while
/// adapters are constructed separately.
/// </summary>
internal sealed record SensorStoreRecoveryAdapter(
    Action VerifyRegisterPayload,
    Func<IDisposable> AcquireSerialization,
    Action RequireTasksAbsent,
    Action RequireKnownProcessesAbsent,
    /// <summary>
    /// Opens and verifies the root after machine-object Write_DAC has been explicitly
    /// disabled. This deliberately grants no permission to resume a broken swap protocol.
    /// </summary>
    Func<ISensorStoreRecoveryLease> OpenRoot,
    Action CreateAndVerifyFreshStore,
    /// <summary>
    /// Stops at most the verified stock user-logon task and protected managed watchdog,
    /// then deletes their discrete canonical executables from the exact held object only.
    /// A missing lone guardian is accepted as already cleaned; every physical content
    /// object whose path still exists must satisfy its exact-hash deletion-safety
    /// proof before deletion, while only the authority-written idle scaffold is archived. Unknown processes and tasks still make disposition
    /// blocked. The caller-held serialization token is supplied so the adapter may
    /// retire the guardian only while still holding the exact held root, which itself
    /// waits out any shutdown repair lease; no lock is reacquired here.
    /// </summary>
    Func<ISensorStoreRecoveryLease, IDisposable, string?>? RetireIdleGuardian = null);

/// <summary>
/// A held, verified sensor-store root that may be renamed to a unique backup.
/// </summary>
internal interface ISensorStoreRecoveryLease : IDisposable
{
    /// <summary>
    /// Captured at open time; the path, kernel identity and security descriptor describe the object
    /// this lease holds, not whatever later sits at that path.
    /// </summary>
    SensorStoreRootObservation Observation { get; }

    /// <summary>
    /// Null until RenameToUniqueBackup succeeds, so a caller can tell a held but unrenamed root
    /// from one already moved aside.
    /// </summary>
    string? BackupPath { get; }

    /// <summary>
    /// Returns the new backup path; the name must not collide with an existing entry, so no earlier
    /// backup is overwritten.
    /// </summary>
    string RenameToUniqueBackup();
}

/// <summary>
/// A distinguishable stop surfaced past the BlockedForReview/NeedsReview catches:
/// either a policy refusal (guarded disposition, task/process refusal) that
/// must mark setup blocked, or a backup-rename failure that must warn instead.
/// </summary>
internal sealed class SensorStoreRecoveryException : Exception
{
    /// <summary>
    /// PolicyRefusal must be chosen by the thrower, because catch sites use it alone to pick
    /// between marking setup blocked and warning.
    /// </summary>
    public SensorStoreRecoveryException(
        string message, bool policyRefusal, string? backupPath = null,
        Exception? innerException = null) : base(message, innerException)
    {
        // Kept separate from the message text so handlers never have to parse the message to learn
        // the outcome.
        PolicyRefusal = policyRefusal;
        // Set when the rename failed after a backup location was known, letting the warning name
        // where the corrupt root may sit.
        BackupPath = backupPath;
    }

    /// <summary>True for guarded-disposition, task or process refusals → blocked;
    /// false when only a backup rename failed → warn.</summary>
    public bool PolicyRefusal { get; }

    /// <summary>
    /// Null for policy refusals, which stop before any rename is tried.
    /// </summary>
    public string? BackupPath { get; }
}

/// <summary>What guarded disposition found at the sensor-store root before any recovery.</summary>
internal enum SensorStoreRootDisposition
{
    Healthy,
    NeedsReview,
    BlockedForReview,
}
