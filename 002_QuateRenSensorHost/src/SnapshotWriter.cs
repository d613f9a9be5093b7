#region

using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuateRen.Core;

#endregion

namespace QuateRen.SensorHost;

/// <summary>
///     Writes the canonical <see cref="SensorSnapshot" /> without ever exposing a half-written
///     contract to a reader.
/// </summary>
/// <remarks>
///     <para>
///         This is the producer side of the bridge contract. It publishes with the
///         temp-then-<c>Move</c> pattern: serialize to a sibling <c>.tmp</c>, then atomically
///         replace the target, so a reader only ever sees the previous complete document or a
///         new complete one.
///     </para>
///     <para>
///         It is synchronous on purpose: the sample → snapshot → publish pipeline is a strict
///         sequence, and the publish <c>Move</c> is microseconds on the same volume.
///     </para>
/// </remarks>
public static class SnapshotWriter
{
    /// <summary>How long the heartbeat window is.</summary>
    public static readonly TimeSpan LivenessWindow = TimeSpan.FromSeconds(5);

    /// <remarks>Shared no-BOM UTF-8 for the snapshot and the heartbeat.</remarks>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>
    ///     The single serializer for the backend snapshot contract. The relaxed encoder keeps
    ///     titles like <c>CPU Package</c> readable.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    /// <summary>
    ///     Takes an exclusive, delete-on-close lock file beside the snapshot. Returns <c>null</c>
    ///     and the reason when another process already holds it or it cannot be opened.
    /// </summary>
    /// <param name="snapshotPath">The file this host is about to write.</param>
    /// <param name="reason">Why the lease was or was not acquired.</param>
    public static FileStream? TryAcquireLifetimeLease(string snapshotPath, out string reason)
    {
        // The lock sits beside the snapshot, so two hosts pointed at the same snapshot path
        // contend for the same lock.
        var leasePath = snapshotPath + ".writer.lock";
        try
        {
            var directory = Path.GetDirectoryName(leasePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            // FileShare.None is what refuses a second holder: another process opening the same
            // path gets an IOException. DeleteOnClose removes the lock file when the returned
            // stream is disposed, so the caller must keep it open for the process lifetime.
            var lease = new FileStream(leasePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1,
                FileOptions.DeleteOnClose);
            reason = "exclusive writer lease acquired";
            return lease;
        }
        catch (IOException e)
        {
            reason = $"another process holds the writer lease ({e.GetType().Name})";
            return null;
        }
        catch (UnauthorizedAccessException e)
        {
            reason = $"writer lease is inaccessible ({e.GetType().Name})";
            return null;
        }
    }

    /// <summary>
    ///     Ownership precheck against the snapshot THIS host is about to claim, decided by the
    ///     evidence in the existing file:
    ///     <list type="bullet">
    ///         <item>
    ///             Missing snapshot → allowed; we are the only producer.
    ///         </item>
    ///         <item>
    ///             An existing file that does not parse → allowed; it is taken over.
    ///         </item>
    ///         <item>
    ///             A file locked mid-write → refused.
    ///         </item>
    ///         <item>
    ///             Snapshot whose heartbeat (<c>generatedAtUtc</c>, else the file's write time) is older
    ///             than <see cref="LivenessWindow" /> → the previous producer has stopped writing; allowed.
    ///         </item>
    ///         <item>
    ///             Snapshot whose writer PID is <em>this</em> process → allowed (restart).
    ///         </item>
    ///         <item>
    ///             Writer PID no longer exists → allowed; the previous producer is gone.
    ///         </item>
    ///         <item>
    ///             Snapshot within the window from a LIVE other producer → <b>refused with the one-line
    ///             reason naming the holder</b>, so a second writer of the contract file never appears.
    ///         </item>
    ///     </list>
    /// </summary>
    /// <param name="snapshotPath">The file this host is about to write.</param>
    /// <returns>A single verdict with the reason that drives either startup or the refusal log line.</returns>
    public static OwnershipVerdict CheckOwnership(string snapshotPath)
    {
        if (!File.Exists(snapshotPath))
            return new OwnershipVerdict(true, "no existing snapshot — this host is the only producer");

        // Another producer may rewrite the snapshot under us; open read/write/delete-shared and
        // parse the stream once.
        string? priorSource = null;
        int? priorPid = null;
        DateTime? heartbeat = null;
        try
        {
            using var stream = new FileStream(snapshotPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;
            if (root.TryGetProperty("source", out var spe) &&
                spe.ValueKind == JsonValueKind.String)
                priorSource = spe.GetString();
            if (root.TryGetProperty("pid", out var ppe) && ppe.TryGetInt32(out var pidValue))
                priorPid = pidValue;
            // AssumeUniversal with AdjustToUniversal reads a timestamp without an offset as UTC
            // and converts one with an offset to UTC, so the age below is a UTC-to-UTC difference.
            if (root.TryGetProperty("generatedAtUtc", out var gae) &&
                gae.ValueKind == JsonValueKind.String && DateTime.TryParse(gae.GetString(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var timestamp))
                heartbeat = timestamp;
        }
        catch (JsonException)
        {
            // Unparseable file: nothing in it can be attributed to a producer, so we take it over.
            return new OwnershipVerdict(true, "existing snapshot is unparseable — taking over");
        }
        catch (IOException)
        {
            // Racing a peer's write: this file belongs to a live producer, mid-write —
            // treat as live, not as takeable junk.
            return new OwnershipVerdict(false, "snapshot locked mid-write by another producer — retry, or --force");
        }

        // Without a parseable generatedAtUtc the file's write time stands in, e.g. a file last
        // written 7s ago is 7.0s old and is taken over against the 5s window.
        var age = DateTime.UtcNow - (heartbeat ?? File.GetLastWriteTimeUtc(snapshotPath));
        // Staleness is checked before the PID, so an old snapshot is taken over even when its PID
        // belongs to a live process.
        if (age > LivenessWindow)
            return new OwnershipVerdict(
                true,
                $"previous producer '{priorSource ?? "unknown"}' is stale ({age.TotalSeconds:0.0}s) — taking over");

        // A null priorPid never equals the current PID, so a snapshot without a pid skips this
        // check and the next one and is refused while fresh.
        if (priorPid == Environment.ProcessId)
            return new OwnershipVerdict(true, "we wrote it ourselves");

        if (priorPid is { } pid && !ProcessIsAlive(pid))
            return new OwnershipVerdict(true,
                $"previous producer '{priorSource ?? "unknown"}' (pid {pid}) is gone — taking over");

        // A fresh snapshot from another live producer: refuse to become a second writer.
        return new OwnershipVerdict(
            false,
            $"LIVE producer '{priorSource ?? "unknown"}' (pid {priorPid?.ToString(CultureInfo.InvariantCulture) ?? "?"}) " +
            $"wrote this snapshot {age.TotalSeconds:0.0}s ago. Refusing to become a second writer of a contract " +
            $"file (LESSONS 2026-07-24). Stop it, point this host at another runtime with CCO_RUNTIME, or pass --force.");
    }

    /// <summary>True if a process with <paramref name="pid" /> still exists.</summary>
    private static bool ProcessIsAlive(int pid)
    {
        try
        {
            // GetProcessById throws ArgumentException when no such process runs; the returned
            // handle is disposed at once because only its existence matters.
            using (Process.GetProcessById(pid))
            {
                return true;
            }
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    ///     Synchronous primitive. Returns <c>false</c> on I/O or JSON failure
    ///     (callers MUST check the result).
    /// </summary>
    public static bool Write(string path, SensorSnapshot snapshot) =>
        WriteDetailed(path, snapshot).Success;

    public static SnapshotWriteResult WriteDetailed(string path, SensorSnapshot snapshot)
    {
        string? temporary = null;
        try
        {
            var directory = Path.GetDirectoryName(path);
            // Process-private temp: two producers must never collide on one `.tmp`.
            temporary = $"{path}.{Environment.ProcessId}.tmp";
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(temporary, JsonSerializer.Serialize(snapshot, Json), Utf8NoBom);
            // Overwrite is true so an existing snapshot is replaced in one step instead of first
            // being deleted, which would leave readers a moment with no file.
            File.Move(temporary, path, true);
            return new SnapshotWriteResult(true, null, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
                                      or NotSupportedException or ArgumentException or System.Security.SecurityException)
        {
            return new SnapshotWriteResult(false, e.GetType().Name, e.Message);
        }
        finally
        {
            try
            {
                // After a successful Move the temp path no longer exists, so this only removes
                // leftovers from a failed write. Cleanup errors are swallowed so they cannot
                // replace the write result.
                if (temporary != null && File.Exists(temporary))
                    File.Delete(temporary);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    ///     Writes the liveness heartbeat — a FILE whose mtime the snapshot consumer watches
    ///     for stall diagnosis. Failure is silent: only the watchdog's view is lost.
    /// </summary>
    public static void Heartbeat(string runtimeDir)
    {
        try
        {
            // Non-atomic content write is deliberate: the consumer reads only this file's mtime.
            File.WriteAllText(Path.Combine(runtimeDir, "bridge.heartbeat"),
                DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture), Utf8NoBom);
        }
        catch (IOException)
        {
            // Health file, not the contract — never let a heartbeat write turn a good tick into a stop.
        }
        catch (UnauthorizedAccessException)
        {
            // Silent, as above.
        }
    }

    /// <summary>
    ///     True when ANY orb instance heartbeat is within <paramref name="timeout" />. Reads EVERY
    ///     per-instance heartbeat (and the legacy global <c>orbs.heartbeat</c>) and takes the newest,
    ///     so one live orb keeps the bridge up even if another instance died.
    /// </summary>
    public static bool AnyOrbHeartbeatFresh(string runtimeDir, TimeSpan timeout)
    {
        try
        {
            // MinValue marks that no heartbeat file was found at all; that case reports not fresh
            // rather than a huge age.
            DateTime newest = DateTime.MinValue;
            foreach (var p in Directory.EnumerateFiles(runtimeDir, "orbs.*.heartbeat"))
            {
                var mt = File.GetLastWriteTimeUtc(p);
                if (mt > newest) newest = mt;
            }

            var legacy = Path.Combine(runtimeDir, "orbs.heartbeat");
            if (File.Exists(legacy))
            {
                var mt = File.GetLastWriteTimeUtc(legacy);
                if (mt > newest) newest = mt;
            }

            if (newest == DateTime.MinValue) return false;
            // The boundary counts as fresh: a heartbeat exactly timeout old still returns true.
            return DateTime.UtcNow - newest <= timeout;
        }
        catch (IOException)
        {
            // Racing a concurrent removal (or a transient failure): the cue must not tear down the
            // bridge under a still-live orb. Fail LIVE.
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }
}

/// <summary>Typed result for new diagnostic callers; legacy <see cref="SnapshotWriter.Write"/> remains bool-compatible.</summary>
public sealed record SnapshotWriteResult(bool Success, string? ErrorType, string? Message);

public sealed record OwnershipVerdict(bool Allowed, string Reason);
