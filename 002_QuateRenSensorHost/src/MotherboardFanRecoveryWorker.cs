/*
 * Runs the guardian process that restores motherboard fan registers when the collector owning them
 * dies or stalls. Each loop reads the protected journal, writes its own status with a rising
 * sequence and probes the per-user writer mutex, exiting with 0 once the app is gone, the mutex is
 * free and nothing is pending. While recovery is pending it validates the journal, counts a rising
 * owner heartbeat sequence as progress and checks that the recorded owner is still the same
 * process instance. When ShouldRecover says so, it kills a live owner, takes the writer mutex,
 * restores and verifies the recorded baseline and marks the journal no longer pending. Any failure
 * ends the guardian with exit code 1.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using LibreHardwareMonitor.Hardware;
using QuateRen.Core;

namespace QuateRen.SensorHost;

/// <summary>Reads a protected fan record that another process may be replacing at that moment.</summary>
internal static class FanRecordRetry
{
    /// <summary>
    /// At most three reads; only I/O failures (a sharing violation during an atomic replace, a leaf
    /// briefly missing) are retried, with <paramref name="delay"/> between. Access and data errors
    /// are final on the first read.
    /// </summary>
    internal static T Read<T>(Func<T> read, Action delay)
    {
        // Attempts 1 and 2 swallow an IOException and call delay, while the third attempt's
        // exception propagates; three failures give two delays and then a throw.
        // FileNotFoundException is an IOException and is retried the same way.
        for (int attempt = 1; ; attempt++)
        {
            try { return read(); }
            catch (IOException) when (attempt < 3) { delay(); }
        }
    }
}

/// <summary>
/// `--mode=mobo-fan-recovery`: the guardian beside the protected collector. While the collector
/// owns motherboard fans its journal says RecoveryPending; when the owner dies or stops making
/// progress, the guardian fences it, attaches the reviewed controller itself and writes the
/// original registers back, then retires once the app is gone and nothing is pending.
/// </summary>
internal static class MotherboardFanRecoveryWorker
{
    /// <summary>
    /// Six seconds, used both as the limit on owner progress and as the wait allowed for a restore
    /// request.
    /// </summary>
    private static readonly TimeSpan ProgressDeadline = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Retirement needs all three conditions: the app gone, the writer mutex free and no pending
    /// journal.
    /// </summary>
    internal static bool CanRetire(bool appExited, bool collectorOwnsFans, bool recoveryPending) =>
        appExited && !collectorOwnsFans && !recoveryPending;

    /// <summary>
    /// Example: owner alive, progress 3 s ago and a restore request 7 s old gives true; with the
    /// request only 5 s old it gives false.
    /// </summary>
    internal static bool ShouldRecover(bool ownerAlive, TimeSpan withoutProgress, bool restoreRequested, TimeSpan sinceRequest) =>
        !ownerAlive || withoutProgress > ProgressDeadline || (restoreRequested && sinceRequest > ProgressDeadline);

    /// <summary>Checks a pending journal end to end without changing it; throws on the first flaw.</summary>
    internal static Nct6687DrBaseline ValidatePendingJournal(JsonObject journal, string machineKey)
    {
        // Round-tripping the JSON object through ParseProtectedState applies the same parsing that
        // the collector uses on its journal.
        var state = MotherboardFanControlCore.ParseProtectedState(journal.ToJsonString(MotherboardFanControlFiles.JsonOptions));
        if (state.MachineKey != machineKey) throw new InvalidDataException("The fan journal belongs to another machine.");
        if (!state.RecoveryPending || state.ControlIds.Length == 0) throw new InvalidDataException("The fan journal holds no pending recovery.");
        var baseline = JsonSerializer.Deserialize<Nct6687DrBaseline>(state.BaselineJson, MotherboardFanControlFiles.JsonOptions)
            ?? throw new InvalidDataException("The original fan settings are missing.");
        Nct6687DrFanAdapter.ValidateRecoverySnapshot(baseline);
        // The machine key is checked against both the journal and the baseline's identity, and the
        // hardware digest and ordered control list must also match the baseline, so a journal
        // mixed from different records is rejected.
        if (baseline.Identity.MachineId != machineKey) throw new InvalidDataException("The original fan settings belong to another machine.");
        if (state.HardwareIdentity != MotherboardFanControlCore.Digest(JsonSerializer.Serialize(baseline.Identity)))
            throw new InvalidDataException("The journal's hardware identity is not the one its original settings record.");
        if (!state.ControlIds.SequenceEqual(baseline.ControlIds, StringComparer.Ordinal))
            throw new InvalidDataException("The journal's controls differ from its original settings.");
        return baseline;
    }

    /// <summary>The controller attached now must be the reviewed library on the same hardware the journal recorded.</summary>
    internal static void ValidateAttachedRecoveryIdentity(Nct6687DrIdentity attached, Nct6687DrIdentity recorded, string recordedDigest)
    {
        // The library hash is checked first, and the digest comparison ignores the case of hex
        // letters.
        if (attached.AssemblySha256 != Nct6687DrFanAdapter.LibrarySha256)
            throw new InvalidOperationException("Only the reviewed current library may perform recovery.");
        if (!string.Equals(MotherboardFanControlCore.Digest(JsonSerializer.Serialize(recorded)), recordedDigest, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The recorded hardware identity digest does not match.");
        if (!Nct6687DrFanAdapter.RecoveryIdentityMatches(attached, recorded))
            throw new InvalidOperationException("The attached controller is not the one the journal recorded.");
    }

    /// <summary>The owner record is this journal's live owner, current and not from the future; never throws.</summary>
    internal static bool OwnerHeartbeatMatches(JsonObject journal, JsonObject owner, DateTime now)
    {
        try
        {
            // Each field must be a non-empty string in the journal and an equal string,
            // case-sensitive, in the owner record.
            foreach (var field in new[] { "epoch", "machineKey", "hardwareIdentity", "ownerExecutableSha256", "baselineSha256" })
                if ((string?)journal[field] is not { Length: > 0 } expected || (string?)owner[field] != expected) return false;
            if ((int?)journal["ownerPid"] != (int?)owner["ownerPid"] ||
                (long?)journal["ownerStartUtcTicks"] != (long?)owner["ownerStartUtcTicks"] ||
                (long?)owner["sequence"] < (long?)journal["sequence"]) return false;
            // Accepts a heartbeat at most 4 s old and at most 2 s ahead: at now = 12:00:05,
            // heartbeats from 12:00:01 to 12:00:07 pass.
            var age = now - owner["heartbeatUtc"]!.GetValue<DateTime>().ToUniversalTime();
            return age <= TimeSpan.FromSeconds(4) && age >= TimeSpan.FromSeconds(-2);
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or JsonException or NullReferenceException)
        {
            return false;
        }
    }

    /// <summary>Kills exactly the process behind this handle and waits for its exit; never this process.</summary>
    internal static void FenceExactProcess(Process process)
    {
        // Refuses this process's own id, so a journal naming the guardian can never make it kill
        // itself.
        if (process.Id == Environment.ProcessId) throw new InvalidOperationException("The guardian never terminates itself.");
        if (!process.HasExited) process.Kill();
        // Waits up to 10 s for the exit; a process still running after that stops recovery with an
        // exception.
        if (!process.WaitForExit(10_000)) throw new InvalidOperationException("The fenced process did not exit.");
    }

    internal static bool ProcessInstanceMatches(Process process, int pid, long startUtcTicks, string executablePath, string executableSha256)
    {
        try
        {
            // Refresh drops cached process details so that HasExited and StartTime are read fresh.
            process.Refresh();
            // Matches only when the pid, the UTC start ticks and the main module path
            // (case-insensitive) all agree, and the file's current SHA-256 equals the recorded
            // hash. Run passes the guardian's own executable path, so an owner started from
            // another executable does not match.
            return !process.HasExited && process.Id == pid &&
                process.StartTime.ToUniversalTime().Ticks == startUtcTicks &&
                string.Equals(process.MainModule?.FileName, executablePath, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(executablePath))), executableSha256,
                    StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal static int Run()
    {
        // Sequence of the guardian status, raised on every status write.
        long sequence = 0;
        try
        {
            using var recorder = SensorFlightRecorder.Start("guardian", protectedMode: true);
            string directory = SensorDataPaths.ProtectedDataDirectory;
            string machine = NativeFanControlProtocol.ReadMachineKey();
            string executable = Environment.ProcessPath ?? throw new IOException("The guardian executable is unknown.");
            var self = GpuFanRecovery.CurrentProcess();
            string selfSha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(executable)));
            // A missing file gives null; other I/O errors left after the retries, and parse
            // errors, propagate and block the guardian.
            JsonObject? ReadObject(string leaf)
            {
                try
                {
                    return FanRecordRetry.Read(() => JsonNode.Parse(
                        MotherboardFanHostSession.ReadProtected(Path.Combine(directory, leaf)))!.AsObject(), () => Thread.Sleep(50));
                }
                catch (FileNotFoundException) { return null; }
            }
            void Status(string state, string epoch, string detail) => MotherboardFanControlFiles.WriteAtomic(directory, MotherboardFanControlFiles.Guardian,
                JsonSerializer.Serialize(new MotherboardFanGuardianStatus
                {
                    Pid = self.Pid, StartUtcTicks = self.StartUtcTicks, ExecutableSha256 = selfSha, Sequence = ++sequence,
                    HeartbeatUtc = DateTime.UtcNow, State = state, Epoch = epoch, Detail = detail,
                }, MotherboardFanControlFiles.JsonOptions), sealProtected: true);

            SensorFlightRecorder.Note(DiagnosticStage.GuardianState, outcome: DiagnosticOutcome.Ready, contractWrite: true);
            // Time since the owner last made progress; restarted when nothing is pending, when the
            // epoch changes or when the owner's sequence rises.
            var progress = Stopwatch.StartNew();
            // Started when a restore request file first appears and cleared when it disappears.
            Stopwatch? requested = null;
            // Highest owner sequence seen in this epoch; -1 makes the first matching heartbeat
            // count as progress.
            long lastOwnerSequence = -1;
            string? lastEpoch = null;
            while (true)
            {
                var journal = ReadObject(MotherboardFanControlFiles.Journal);
                // Pending only when recoveryPending is literally true; a missing journal counts as
                // not pending.
                bool pending = journal?["recoveryPending"]?.GetValue<bool>() == true;
                Status("ready", (string?)journal?["epoch"] ?? "", "");
                using (var writer = new Mutex(false, MotherboardFanControlFiles.WriterMutexName(SensorDataPaths.CurrentUserSid)))
                {
                    // A zero-wait probe: if this thread takes the mutex it releases it at once,
                    // and if it cannot, another holder has it, which counts as the collector
                    // owning fans.
                    bool held = TryHold(writer);
                    if (held) writer.ReleaseMutex();
                    bool collectorOwnsFans = !held;
                    if (CanRetire(!AppProcessLifetime.IsPresent(), collectorOwnsFans, pending))
                    {
                        SensorFlightRecorder.Note(DiagnosticStage.GuardianState, outcome: DiagnosticOutcome.Stopped, force: true);
                        return 0;
                    }
                }
                // Progress counts only while something is pending, and a new collector session
                // (a new epoch) starts its owner sequence again from 0.
                if (!pending) { progress.Restart(); Thread.Sleep(500); continue; }
                if ((string?)journal!["epoch"] != lastEpoch)
                {
                    lastEpoch = (string?)journal["epoch"];
                    lastOwnerSequence = -1;
                    progress.Restart();
                }

                // A flawed pending journal throws here and ends the guardian with exit 1 instead
                // of restoring from it.
                var baseline = ValidatePendingJournal(journal!, machine);
                var owner = ReadObject(MotherboardFanControlFiles.Owner);
                bool ownerCurrent = owner is not null && OwnerHeartbeatMatches(journal!, owner, DateTime.UtcNow);
                // Progress needs a heartbeat that matches this journal and a sequence above any
                // seen, so a stale or mismatched owner record does not restart the clock.
                if (ownerCurrent && (long)owner!["sequence"]! > lastOwnerSequence)
                {
                    lastOwnerSequence = (long)owner["sequence"]!;
                    progress.Restart();
                }
                // The owner counts as alive only if its pid still names the same process instance,
                // so a reused pid fails the match.
                using var ownerProcess = TryProcess((int)journal!["ownerPid"]!);
                bool ownerAlive = ownerProcess is not null && ProcessInstanceMatches(ownerProcess, (int)journal["ownerPid"]!,
                    (long)journal["ownerStartUtcTicks"]!, executable, (string)journal["ownerExecutableSha256"]!);
                bool restoreRequested = File.Exists(Path.Combine(directory, MotherboardFanControlFiles.RestoreRequest));
                if (restoreRequested) requested ??= Stopwatch.StartNew(); else requested = null;
                if (!ShouldRecover(ownerAlive, progress.Elapsed, restoreRequested, requested?.Elapsed ?? TimeSpan.Zero))
                {
                    Thread.Sleep(500);
                    continue;
                }

                SensorFlightRecorder.Note(DiagnosticStage.RecoveryRequested, force: true);
                Status("recovering", (string)journal["epoch"]!, "");
                SensorFlightRecorder.Note(DiagnosticStage.RecoveryValidation, outcome: DiagnosticOutcome.Success);
                // A live but stalled owner is killed first so that it cannot keep writing
                // registers during the restore.
                if (ownerAlive) { SensorFlightRecorder.Note(DiagnosticStage.OwnerFence, related: ownerProcess!.Id); FenceExactProcess(ownerProcess); }
                using var lease = new Mutex(false, MotherboardFanControlFiles.WriterMutexName(SensorDataPaths.CurrentUserSid));
                // Waits up to 10 s for the writer mutex; if the fenced owner held it, it comes
                // back abandoned, which TryHold treats as held.
                if (!TryHold(lease, 10_000)) throw new InvalidOperationException("The fan writer lease could not be taken.");
                SensorFlightRecorder.Note(DiagnosticStage.RecoveryLease, outcome: DiagnosticOutcome.Success);
                // Only the motherboard group is enabled, and the finally block closes the library
                // and releases the lease whether or not the restore succeeds.
                var computer = new Computer { IsMotherboardEnabled = true };
                try
                {
                    SensorFlightRecorder.Note(DiagnosticStage.RecoveryOpen);
                    computer.Open();
                    SensorFlightRecorder.Note(DiagnosticStage.RecoveryAttach);
                    if (!Nct6687DrFanAdapter.TryAttach(computer, machine, out var adapter, out var reason))
                        throw new InvalidOperationException(reason);
                    // The restore runs only after the attached controller has been shown to be the
                    // reviewed library on the recorded hardware.
                    ValidateAttachedRecoveryIdentity(adapter!.Identity, baseline.Identity, (string)journal["hardwareIdentity"]!);
                    SensorFlightRecorder.Note(DiagnosticStage.RestoreOriginal);
                    adapter.Restore(baseline, baseline.ControlIds);
                    SensorFlightRecorder.Note(DiagnosticStage.VerifyRestored);
                    // A failed verification throws, so the journal is never marked complete.
                    if (!adapter.VerifyRestored(baseline, baseline.ControlIds))
                        throw new InvalidOperationException("The original fan settings could not be verified.");
                }
                finally { computer.Close(); lease.ReleaseMutex(); }
                // The journal is rewritten with RecoveryPending false and a sequence one higher,
                // so the next loop sees nothing pending and may retire.
                var state = MotherboardFanControlCore.ParseProtectedState(journal.ToJsonString(MotherboardFanControlFiles.JsonOptions));
                MotherboardFanControlFiles.WriteAtomic(directory, MotherboardFanControlFiles.Journal, JsonSerializer.Serialize(
                    state with { RecoveryPending = false, Sequence = state.Sequence + 1, HeartbeatUtc = DateTime.UtcNow },
                    MotherboardFanControlFiles.JsonOptions), sealProtected: true);
                SensorFlightRecorder.Note(DiagnosticStage.RecoveryComplete, outcome: DiagnosticOutcome.Recovered, force: true);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Every failure, including a flawed journal or a failed restore, ends the guardian
            // here with exit code 1.
            SensorFlightRecorder.Note(DiagnosticStage.GuardianState, outcome: DiagnosticOutcome.Blocked, error: ex, force: true);
            Console.Error.WriteLine("motherboard fan guardian blocked: " + ex.GetType().Name + ": " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Zero wait by default; an AbandonedMutexException means this thread now owns the mutex, so it
    /// returns true.
    /// </summary>
    private static bool TryHold(Mutex mutex, int milliseconds = 0)
    {
        try { return mutex.WaitOne(milliseconds); }
        catch (AbandonedMutexException) { return true; }
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id, which becomes null
    /// here.
    /// </summary>
    private static Process? TryProcess(int pid)
    {
        try { return Process.GetProcessById(pid); }
        catch (ArgumentException) { return null; }
    }
}
