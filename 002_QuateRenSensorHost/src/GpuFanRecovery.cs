/*
 * Keeps a GPU fan override recoverable by a separate watcher process that restores automatic fan
 * control when the owner or the writer process goes away or a timed test runs out. A writer first
 * records an arm handoff (EnsureArmed → PrepareArm). It then launches a copy of the same
 * executable in watch mode and polls the adapter's watch status until that status names this exact
 * writer and request as "armed". The watcher (Run → Watch) holds an exclusive per-adapter lock
 * file, re-reads the journal and arm about every half second, and kills overdue writers. It then
 * calls RestoreOrphan, which runs another copy in command mode to set "auto". Throughout, a
 * process is identified by its PID plus its UTC start ticks, so a reused PID never matches.
 */
using System.Diagnostics;
using System.Text.Json;
using QuateRen.Core;

namespace QuateRen.SensorHost;

internal static partial class GpuFanRecovery
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so the parent, the child
    /// processes and the saved files all read and write the same JSON shape through this one
    /// options instance.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    internal static int RunInventory()
    {
        try
        {
            // Inventory is produced only for an "auto" request; any other mode returns exit code 2
            // with nothing on stdout.
            if (ReadRequest().Mode != "auto") return 2;
            Console.WriteLine(JsonSerializer.Serialize(
                new GpuFanInventoryEnvelope<int, IReadOnlyList<GpuFanRecoveryEntry>>(1, GpuFanStore.Inventory()), JsonOptions));
            return 0;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            // Only the exception type name reaches stderr, and the exit code 2 is the same one
            // used for a refused mode.
            Console.Error.WriteLine("GPU recovery inventory unavailable: " + ex.GetType().Name);
            return 2;
        }
    }

    internal static GpuFanProcess CurrentProcess()
    {
        using Process process = Process.GetCurrentProcess();
        // Start time is converted to UTC ticks so that Alive can compare it exactly against the
        // stored identity, whatever the local time zone.
        return new GpuFanProcess(process.Id, process.StartTime.ToUniversalTime().Ticks);
    }

    internal static bool Alive(GpuFanProcess? identity)
    {
        // Missing or non-positive identity fields count as not alive without looking up any
        // process.
        if (identity is null || identity.Pid <= 0 || identity.StartUtcTicks <= 0) return false;
        try
        {
            // GetProcessById throws ArgumentException when no process with that PID is running,
            // which the first catch treats as a definite exit.
            using var process = Process.GetProcessById(identity.Pid);
            // A live process whose start time differs is a different process that reuses the PID,
            // so it counts as not alive.
            return !process.HasExited &&
                process.StartTime.ToUniversalTime().Ticks == identity.StartUtcTicks;
        }
        catch (ArgumentException)
        {
            return false; // definite exit of the exact PID
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            return true; // indeterminate: never mistake lack of rights for owner exit
        }
    }

    /// <summary>
    /// Returns true only when the watch status is "armed" for exactly this owner, writer and
    /// request, the arm file still matches the command, and the watcher process is alive. The
    /// status timestamp must also be no more than 2 s in the future or 3 s in the past. Watch
    /// rewrites the status every 500 ms while armed, so a status written at 12:00:00.0 and read at
    /// 12:00:03.5 fails the window.
    /// </summary>
    internal static bool Armed(GpuFanCommand command, string? directory = null)
    {
        try
        {
            // The wide sharing flags let the watcher keep rewriting or replacing the status file
            // while it is being read here.
            using var stream = new FileStream(GpuFanStore.AdapterPath(command.Adapter, ".watch.json", directory),
                FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            // Anything over 4096 bytes is refused before parsing; any IO, JSON or access error
            // also yields false.
            if (stream.Length > 4096) return false;
            var status = JsonSerializer.Deserialize<GpuFanRecoveryStatus>(stream, JsonOptions);
            return status is not null &&
                status.State == "armed" &&
                status.Owner == command.Owner &&
                status.Writer == command.Writer &&
                status.RequestId == command.RequestId &&
                SameArm(ReadArm(command.Adapter, directory), command) &&
                Alive(status.Watcher) &&
                (DateTime.UtcNow - status.TimestampUtc).TotalSeconds is >= -2 and <= 3;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return false; }
    }

    internal static void PrepareArm(GpuFanCommand command, string? directory = null)
    {
        // The writer identity must be complete and its start ticks must fit a DateTime, because
        // later code builds a DateTime from them and compares them with live process start times.
        if (!GpuFanControl.ValidCommand(command, DateTime.UtcNow) ||
            !GpuFanControl.ValidOwner(command.Owner) ||
            command.Writer is null ||
            command.Writer.Pid <= 0 ||
            command.Writer.StartUtcTicks <= 0 ||
            command.Writer.StartUtcTicks > DateTime.MaxValue.Ticks)
        {
            throw new InvalidDataException("A valid writer/request identity is required before arming GPU recovery.");
        }

        var journal = GpuFanStore.ReadExisting(command.Adapter, directory);
        GpuFanControl.RequireTestTime(command.TestDeadlineUtc, DateTime.UtcNow);
        // An existing journal must be protocol 1, for the same adapter and owner, and in the
        // "owned" state. A non-auto command also needs no pending write and no test deadline in
        // that journal, so a second fan write cannot be armed on top of an unresolved one.
        if (journal is not null &&
            (journal.Protocol != 1 || journal.Adapter != command.Adapter || journal.Owner != command.Owner ||
             journal.RecoveryState != "owned" ||
             (command.Mode != "auto" && (journal.Pending is not null || journal.TestDeadlineUtc is not null))))
        {
            throw new InvalidOperationException("Existing GPU recovery must be resolved before arming a new writer.");
        }
        // The arm is handed to WriteRecord under the ".arm.json" suffix, the same record that
        // ReadArm, Armed and the watcher read back.
        WriteRecord(command.Adapter, ".arm.json", command, directory);
    }

    /// <summary>
    /// A missing file or directory means no arm and yields null. A present but oversized or
    /// malformed arm throws instead, so callers can tell "none" from "unusable".
    /// </summary>
    internal static GpuFanCommand? ReadArm(string adapter, string? directory = null)
    {
        string path = GpuFanStore.AdapterPath(adapter, ".arm.json", directory);
        FileStream? stream;
        try
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }

        using (stream)
        {
            if (stream.Length > 4096) throw new InvalidDataException("GPU recovery handoff is too large.");
            var command = JsonSerializer.Deserialize<GpuFanCommand>(stream, JsonOptions);
            // A test deadline must be UTC and lie more than 0 and at most 30 seconds after
            // IssuedUtc. For example, issued at 10:00:00, a deadline of 10:00:30 is accepted and
            // one of 10:00:31 is rejected. Because && binds tighter than ||, the deadline checks
            // apply only when a deadline is present.
            if (command is null ||
                command.Protocol != 1 ||
                command.Adapter != adapter ||
                !GpuFanControl.ValidOwner(command.Owner) ||
                command.Writer is null ||
                command.Writer.Pid <= 0 ||
                command.Writer.StartUtcTicks <= 0 ||
                command.Writer.StartUtcTicks > DateTime.MaxValue.Ticks ||
                !Guid.TryParseExact(command.RequestId, "N", out _) ||
                command.TestDeadlineUtc is DateTime deadline && (
                    deadline.Kind != DateTimeKind.Utc ||
                    (deadline - command.IssuedUtc).TotalSeconds is <= 0 or > 30))
            {
                throw new InvalidDataException("Invalid GPU recovery handoff.");
            }
            return command;
        }
    }

    /// <summary>
    /// A null arm never matches; the two deadline conditions together require both deadlines to be
    /// absent or both to be equal.
    /// </summary>
    private static bool SameArm(GpuFanCommand? arm, GpuFanCommand command) =>
        arm is not null &&
        arm.Adapter == command.Adapter &&
        arm.Owner == command.Owner &&
        arm.Writer == command.Writer &&
        arm.RequestId == command.RequestId &&
        (arm.TestDeadlineUtc is null) == (command.TestDeadlineUtc is null) &&
        (arm.TestDeadlineUtc is null || arm.TestDeadlineUtc == command.TestDeadlineUtc);

    /// <summary>
    /// Reconfirms a watcher for an auto request from a live owner. It returns false once a watcher
    /// reports "armed" for the committed arm, and true when recovery is already complete. Otherwise
    /// it throws, leaving the saved data in place.
    /// </summary>
    internal static bool EnsureOwnedWatcher(GpuFanCommand request, string? directory = null, Func<Process>? launch = null)
    {
        if (!GpuFanControl.ValidCommand(request, DateTime.UtcNow) ||
            request.Mode != "auto" ||
            !GpuFanControl.ValidOwner(request.Owner) ||
            !Alive(request.Owner.Process)) throw new InvalidOperationException("A fresh ownership check from the live owner is required.");
        GpuFanCommand committedArm;
        // The guard is disposed at the end of this block, before AwaitWatcher runs;
        // CompletedRecovery then constructs its own guard on each poll.
        using (var guard = new GpuFanStore(request.Adapter, directory))
        {
            var observed = guard.Read();
            committedArm = ReadArm(request.Adapter, directory);
            // The journal must be owned by the same owner with no pending write, and the arm must
            // either name the journal's writer or qualify as a later writer under
            // MatchesCommittedOrRolledBackWriter.
            if (observed is null ||
                observed.Protocol != 1 ||
                observed.Adapter != request.Adapter ||
                observed.Owner != request.Owner ||
                observed.RecoveryState != "owned" ||
                observed.Pending is not null ||
                committedArm is null ||
                committedArm.Owner != observed.Owner ||
                !MatchesCommittedOrRolledBackWriter(committedArm, observed))
                throw new IOException("The existing GPU recovery handoff could not be confirmed; saved recovery data was retained.");
        }
        return AwaitWatcher(request, committedArm, directory, launch, allowCompletedRecovery: true);
    }

    /// <summary>
    /// When the arm names the journal's writer, the test deadlines must agree, and a timed arm must
    /// carry the journal's test request id. Otherwise the arm must name a newer writer that started
    /// after the journal's writer and within -2 to 10 s of its own issue time. It must also have a
    /// writing mode, face a journal with no test recorded, and both processes must have exited.
    /// </summary>
    private static bool MatchesCommittedOrRolledBackWriter(GpuFanCommand arm, GpuFanJournal journal)
    {
        if (arm.Writer == journal.Writer) return arm.TestDeadlineUtc == journal.TestDeadlineUtc &&
                (journal.TestDeadlineUtc is null || arm.RequestId == journal.TestRequestId);

        GpuFanProcess? previous = journal.Writer;
        return previous is not null &&
            previous.Pid > 0 && previous.StartUtcTicks > 0 && previous.StartUtcTicks <= DateTime.MaxValue.Ticks &&
            arm.Writer.StartUtcTicks > previous.StartUtcTicks &&
            arm.IssuedUtc.Kind == DateTimeKind.Utc &&
            arm.IssuedUtc.Ticks >= previous.StartUtcTicks &&
            (new DateTime(arm.Writer.StartUtcTicks, DateTimeKind.Utc) - arm.IssuedUtc).TotalSeconds is >= -2 and <= 10 &&
            arm.Mode is "smart" or "aggressive" or "full" &&
            journal.TestDeadlineUtc is null &&
            journal.TestRequestId is null &&
            !Alive(arm.Writer) &&
            !Alive(previous);
    }

    internal static void EnsureArmed(GpuFanCommand command, string? directory = null, Func<Process>? launch = null)
    {
        // The writer is replaced with the calling process, so the arm and the watcher's
        // acknowledgement always name the process that is about to write.
        command = command with { Writer = CurrentProcess() };
        if (!GpuFanControl.ValidOwner(command.Owner) || !Alive(command.Owner.Process))
            throw new InvalidOperationException("A live owning CCO session is required before changing GPU fans.");
        PrepareArm(command, directory);
        // On success AwaitWatcher returns false and the result is not needed; a missing
        // acknowledgement surfaces as an IOException before any fan write.
        AwaitWatcher(command, command, directory, launch);
    }

    private static bool AwaitWatcher(GpuFanCommand request, GpuFanCommand expectedArm, string? directory,
        Func<Process>? launch, bool allowCompletedRecovery = false)
    {
        // Polls every 25 ms for at most 2 s. A watcher is launched only when none is running or
        // the previous one exited, and at most once every 250 ms.
        var deadline = Stopwatch.StartNew();
        Process? child = null;
        long nextLaunchOrRetryMs = 0;
        try
        {
            while (deadline.Elapsed < TimeSpan.FromSeconds(2))
            {
                // False means the exact expected arm is acknowledged by a live watcher; true is
                // returned only on the replacement path, when recovery already finished.
                if (Armed(expectedArm, directory)) return false;
                if (allowCompletedRecovery && CompletedRecovery(expectedArm, directory)) return true;
                if (deadline.ElapsedMilliseconds >= nextLaunchOrRetryMs && (child is null || child.HasExited))
                {
                    child?.Dispose();
                    child = (launch ?? (() => Start("--fan-library-amd-fan-recovery-watch")))();
                    // Stdout is read asynchronously with no handler, which drains the child's
                    // "armed" line so a redirected pipe cannot fill up.
                    child.BeginOutputReadLine();
                    child.StandardInput.Write(JsonSerializer.Serialize(request, JsonOptions));
                    // Closing stdin ends the child's ReadRequest loop, which reads until end of
                    // stream.
                    child.StandardInput.Close();
                    nextLaunchOrRetryMs = deadline.ElapsedMilliseconds + 250;
                }
                Thread.Sleep(25);
            }
            // On the arming path a child that never acknowledged is killed, and Stop's own
            // exception replaces the message below if its exit cannot be confirmed. The
            // replacement path leaves its watcher running.
            if (!allowCompletedRecovery && child is not null && !child.HasExited) Stop(child);
            throw new IOException(allowCompletedRecovery
                ? "GPU replacement recovery is not yet confirmed. Its watcher and saved recovery data were retained."
                : "GPU recovery did not acknowledge this exact writer/request. No fan write was authorized; handoff data was retained.");
        }
        finally { child?.Dispose(); }
    }

    /// <summary>
    /// Recovery counts as complete only if the status says "complete" for the same owner, writer
    /// and request, the arm file is unchanged, and the status is within the same -2 to 3 s
    /// freshness window. The guarded read must also find no journal left.
    /// </summary>
    private static bool CompletedRecovery(GpuFanCommand arm, string? directory)
    {
        try
        {
            using var guard = new GpuFanStore(arm.Adapter, directory);
            using var stream = new FileStream(GpuFanStore.AdapterPath(arm.Adapter, ".watch.json", directory),
                FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            if (stream.Length > 4096) return false;
            var status = JsonSerializer.Deserialize<GpuFanRecoveryStatus>(stream, JsonOptions);
            return status is not null && status.State == "complete" &&
                status.Owner == arm.Owner &&
                status.Writer == arm.Writer &&
                status.RequestId == arm.RequestId &&
                SameArm(ReadArm(arm.Adapter, directory), arm) &&
                (DateTime.UtcNow - status.TimestampUtc).TotalSeconds is >= -2 and <= 3 &&
                guard.Read() is null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return false; }
    }

    internal static int Run()
    {
        // Entry point of the watch child: the request comes from stdin, and any failure is
        // reported as exit code 2.
        try { return Watch(ReadRequest()); }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            Console.Error.WriteLine("GPU recovery remains pending: " + ex.GetType().Name);
            return 2;
        }
    }

    /// <summary>
    /// Exit code 0 means recovery completed or the writer exited with nothing to restore; every
    /// refusal or unverified outcome returns 2.
    /// </summary>
    internal static int Watch(GpuFanCommand command, string? directory = null, Func<string, GpuFanResult>? restore = null,
        Action? beforeComplete = null)
    {
        try
        {
            if (!GpuFanControl.ValidOwner(command.Owner)) return 2;
            var verifiedArm = ReadArm(command.Adapter, directory);
            if (verifiedArm is null || verifiedArm.Owner != command.Owner) return 2;
            // The directory is created so the lock file below can be opened even on first use.
            Directory.CreateDirectory(directory ?? GpuFanStore.DefaultDirectory);
            FileStream lockStream;
            try
            {
                // FileShare.None makes this handle exclusive per adapter. A second watcher fails
                // here and exits, and the lock is held for the whole watch loop.
                lockStream = new FileStream(
                    GpuFanStore.AdapterPath(command.Adapter, ".watch.lock", directory),
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException)
            {
                return 2; // A single authoritative watcher already owns recovery.
            }
            using (lockStream)
            {
                var self = CurrentProcess();
                var watcher = self;
                // Report captures arm by reference, so each status written names the arm currently
                // being watched, including after it is replaced inside the loop.
                GpuFanCommand arm = verifiedArm;
                void Report(string state, string detail) =>
                    WriteStatus(command.Adapter, new GpuFanRecoveryStatus(command.Owner, watcher, state,
                        DateTime.UtcNow, detail, arm.Writer, arm.RequestId), directory);
                Report("starting", "Validating the durable GPU writer handoff.");
                bool printedArmed = false;
                string? timedRequest = null;
                var timedWriter = Stopwatch.StartNew();
                TimeSpan? testDuration = null;
                while (true)
                {
                    var journal = GpuFanStore.ReadExisting(command.Adapter, directory);
                    var committedArm = ReadArm(command.Adapter, directory);
                    // A removed arm, or one that changes owner, ends watching without
                    // acknowledging any new writer.
                    if (committedArm is null || committedArm.Owner != command.Owner)
                    {
                        Report("pending", "GPU writer handoff changed or disappeared; no new writer was acknowledged.");
                        return 2;
                    }
                    arm = committedArm;
                    // A new request id restarts the local timer. The test duration is the smaller
                    // of the time left before the deadline and the deadline minus issue time,
                    // floored at zero. Example: issued 10:00:00, deadline 10:00:20, first seen at
                    // 10:00:05 gives min(15 s, 20 s) = 15 s, then measured by Stopwatch.
                    if (timedRequest != arm.RequestId)
                    {
                        timedRequest = arm.RequestId;
                        timedWriter.Restart();
                        testDuration = arm.TestDeadlineUtc is DateTime requiredDeadline
                            ? TimeSpan.FromTicks(Math.Max(0, Math.Min(
                                (requiredDeadline - DateTime.UtcNow).Ticks, (requiredDeadline - arm.IssuedUtc).Ticks)))
                            : null;
                    }
                    // A timed test counts as finished only after the journal records this arm's
                    // test request and deadline and the locally measured duration has elapsed.
                    bool testMatchesArm = journal is not null &&
                        journal.TestRequestId == arm.RequestId &&
                        journal.TestDeadlineUtc == arm.TestDeadlineUtc &&
                        testDuration is TimeSpan requiredTestDuration &&
                        timedWriter.Elapsed >= requiredTestDuration;
                    if (journal is not null &&
                        (journal.Adapter != command.Adapter || journal.Owner != command.Owner ||
                        !GpuFanControl.ValidOwner(journal.Owner)))
                    {
                        Report("pending", "Journal owner changed or could not be validated; no recovery write was issued.");
                        return 2;
                    }
                    // A state other than the three listed, or a pending write without a complete
                    // writer identity, stops the watcher without writing anything.
                    if (journal is not null &&
                        (journal.RecoveryState is not ("owned" or "conflict" or "mode-unverified") ||
                        journal.Pending is not null &&
                        journal.Writer is not { Pid: > 0, StartUtcTicks: > 0 }))
                    {
                        Report("pending", "Recovery/writer identity is not valid; no automatic write was issued.");
                        return 2;
                    }
                    if (journal is not null && journal.RecoveryState is "conflict" or "mode-unverified")
                    {
                        Report(journal.RecoveryState, "Recovery is blocked for review; no setting was overwritten.");
                        return 2;
                    }

                    // A live arm writer is left alone until it has run for more than 8 seconds.
                    // After that it is fenced, and the loop re-reads everything if the kill worked
                    // or the arm changed meanwhile.
                    if (Alive(arm.Writer))
                    {
                        if (WriterExpired(arm.Writer))
                        {
                            if (FenceArmingWriter(arm, directory)) continue;
                            if (!SameArm(ReadArm(command.Adapter, directory), arm)) continue;
                            Report("pending", "The overdue arming writer could not be safely stopped; its durable handoff was retained.");
                            return 2;
                        }
                    }
                    else
                    {
                        // The writer is gone and no journal remains, so there is nothing to
                        // restore.
                        if (journal is null)
                        {
                            beforeComplete?.Invoke();
                            Report("complete", "The exact writer exited and no owned override remains.");
                            return 0;
                        }
                        // Re-observe and kill the exact expired writer before the
                        // recovery write, so its write cannot compete with recovery.
                        if (journal.Pending is not null && Alive(journal.Writer) && WriterExpired(journal.Writer))
                        {
                            if (FenceExpiredWriter(journal, directory)) continue;
                            Report("pending", "The stalled GPU writer could not be safely stopped; no competing write was issued.");
                            return 2;
                        }
                        // Restore is tried up to three times, 500 ms apart. Any of the terminal
                        // states below stops the retries at once, and the saved baseline stays in
                        // place when no attempt succeeds.
                        if (GpuFanControl.RecoveryRequired(journal, Alive(journal.Owner.Process), Alive(journal.Writer), null, testMatchesArm))
                        {
                            Report("recovering", "Owner/writer exited or temporary test expired; restoring original fan state.");
                            for (int attempt = 0; attempt < 3; attempt++)
                            {
                                // The test request id is passed only when this arm's test finished
                                // or the journal's test expired, so RestoreOrphan can refuse if a
                                // newer test replaced it.
                                GpuFanResult result = restore is not null
                                    ? restore(command.Adapter)
                                    : RestoreOrphan(command.Adapter,
                                        testMatchesArm || GpuFanControl.TestExpired(journal, DateTime.UtcNow)
                                            ? journal.TestRequestId : null);
                                if (result.Ok)
                                {
                                    beforeComplete?.Invoke();
                                    Report("complete", result.Detail);
                                    return 0;
                                }
                                if (result.State is "conflict" or "conflict-unpersisted" or "mode-unverified" or "superseded")
                                {
                                    Report(result.State, result.Detail);
                                    return 2;
                                }
                                Thread.Sleep(500);
                            }
                            Report("pending", "Recovery could not be verified; saved baseline was retained for retry.");
                            return 2;
                        }
                    }
                    // Rewriting the status every pass keeps its timestamp inside Armed's 3 s
                    // window; the stdout "armed" line is printed only once.
                    Report("armed", "Original baseline retained; watching owner and pending writer identities.");
                    if (!printedArmed) { Console.WriteLine("armed"); Console.Out.Flush(); printedArmed = true; }
                    Thread.Sleep(500);
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            Console.Error.WriteLine("GPU recovery remains pending: " + ex.GetType().Name);
            return 2;
        }
    }

    /// <summary>
    /// Expiry is measured from the process start, not from the request. A writer that started 10 s
    /// ago is expired, while one that started 5 s ago is not.
    /// </summary>
    private static bool WriterExpired(GpuFanProcess? writer) =>
        writer is { StartUtcTicks: > 0 } && writer.StartUtcTicks <= DateTime.MaxValue.Ticks &&
        DateTime.UtcNow.Ticks - writer.StartUtcTicks > TimeSpan.FromSeconds(8).Ticks;

    /// <summary>
    /// Never targets the current process. It kills the writer only after re-checking start ticks,
    /// the executable path (case-insensitively) and that the arm file is unchanged. It returns true
    /// only when the exit is seen within 2 s.
    /// </summary>
    internal static bool FenceArmingWriter(GpuFanCommand observed, string? directory = null)
    {
        if (!GpuFanControl.ValidOwner(observed.Owner) || !WriterExpired(observed.Writer) ||
            observed.Writer.Pid == Environment.ProcessId) return false;
        try
        {
            using var process = Process.GetProcessById(observed.Writer.Pid);
            // Reading SafeHandle obtains the process handle first, so the identity checks and Kill
            // below act through that same handle.
            _ = process.SafeHandle;
            if (process.HasExited) return true;
            if (process.StartTime.ToUniversalTime().Ticks != observed.Writer.StartUtcTicks ||
                !string.Equals(Path.GetFullPath(process.MainModule?.FileName ?? ""),
                    Path.GetFullPath(Environment.ProcessPath!), StringComparison.OrdinalIgnoreCase) ||
                !SameArm(ReadArm(observed.Adapter, directory), observed)) return false;
            process.Kill();
            return process.WaitForExit(2000);
        }
        catch (ArgumentException) { return !Alive(observed.Writer); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or
            System.ComponentModel.Win32Exception or UnauthorizedAccessException or System.Security.SecurityException) { return false; }
    }

    /// <summary>
    /// Re-observes the exact expired writer, kills only that process, and waits
    /// for exit before recovery may write. False means the writer or its journal
    /// changed, was inaccessible, or is still alive, so the caller must not restore.
    /// </summary>
    internal static bool FenceExpiredWriter(GpuFanJournal observed, string? directory = null)
    {
        // Unlike FenceArmingWriter, this re-reads the journal rather than the arm before killing,
        // and it requires a pending write in the "owned" state.
        if (observed.Pending is null || observed.RecoveryState != "owned" ||
            !GpuFanControl.ValidOwner(observed.Owner) ||
            !WriterExpired(observed.Writer) ||
            observed.Writer.Pid == Environment.ProcessId) return false;
        try
        {
            using var process = Process.GetProcessById(observed.Writer.Pid);
            _ = process.SafeHandle;
            if (process.HasExited) return true;
            if (process.StartTime.ToUniversalTime().Ticks != observed.Writer.StartUtcTicks ||
                !string.Equals(Path.GetFullPath(process.MainModule?.FileName ?? ""),
                    Path.GetFullPath(Environment.ProcessPath!),
                    StringComparison.OrdinalIgnoreCase)) return false;
            // If the pending write finished, or the writer or owner changed between observation
            // and now, the kill is cancelled.
            var current = GpuFanStore.ReadExisting(observed.Adapter, directory);
            if (current?.Pending is null || current.RecoveryState != "owned" ||
                current.Writer != observed.Writer || current.Owner != observed.Owner) return false;
            process.Kill();
            return process.WaitForExit(2000);
        }
        catch (ArgumentException)
        {
            // The PID no longer resolves, so the writer counts as fenced unless Alive still finds
            // a matching process.
            return !Alive(observed.Writer);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or
            System.ComponentModel.Win32Exception or UnauthorizedAccessException or
            System.Security.SecurityException) { return false; }
    }

    internal static GpuFanResult RestoreOrphan(string adapter, string? expectedTestRequestId = null)
    {
        // The journal is read from the default directory because this method takes no directory;
        // no journal means success with state "unchanged".
        var journal = GpuFanStore.ReadExisting(adapter);
        if (journal is null) return new GpuFanResult(true, adapter, "auto", "", "No owned override remains.", "unchanged");
        if (expectedTestRequestId is not null && journal.TestRequestId != expectedTestRequestId)
            return new GpuFanResult(false, adapter, "auto", "", "The expired test was superseded; no setting was overwritten.", "superseded");
        if (journal.Adapter != adapter || !GpuFanControl.ValidOwner(journal.Owner))
            return new GpuFanResult(false, adapter, "auto", "", "Recovery ownership is unavailable; original state was retained.", "pending");
        bool authorizedTestExpiry = expectedTestRequestId is not null && journal.TestRequestId == expectedTestRequestId;
        // When recovery is not required, the returned state passes "conflict" or "mode-unverified"
        // through and otherwise reports "owned", which Watch treats as retryable.
        if (!GpuFanControl.RecoveryRequired(journal, Alive(journal.Owner.Process), Alive(journal.Writer), null, authorizedTestExpiry))
            return new GpuFanResult(false, adapter, "auto", "", "Another live owner/writer or an external-setting conflict prevents recovery.",
                journal.RecoveryState is "conflict" or "mode-unverified" ? journal.RecoveryState : "owned");

        // The restore runs as a fresh auto command with a new request id under the journal's
        // owner, carrying the expected test request id along.
        var command = new GpuFanCommand(adapter, "auto", Guid.NewGuid().ToString("N"), DateTime.UtcNow, 1,
            journal.Owner, null, null, expectedTestRequestId);
        using var process = Start("--fan-library-amd-fan-command");
        try
        {
            // Stdout reading starts before stdin is written, so a child that writes a large reply
            // cannot stall while the parent is still sending input.
            var stdout = process.StandardOutput.ReadToEndAsync();
            process.StandardInput.Write(JsonSerializer.Serialize(command, JsonOptions));
            process.StandardInput.Close();
            // The helper gets 5 s to finish and is stopped otherwise, keeping the baseline.
            if (!process.WaitForExit(5000))
            {
                Stop(process);
                return new GpuFanResult(false, adapter, "auto", command.RequestId, "Bounded recovery helper timed out; baseline retained.", "pending");
            }
            if (!stdout.Wait(TimeSpan.FromSeconds(1)) || stdout.Result.Length > 64 * 1024)
                return new GpuFanResult(false, adapter, "auto", command.RequestId, "Invalid recovery reply; baseline retained.", "pending");
            var result = JsonSerializer.Deserialize<GpuFanResult>(stdout.Result, JsonOptions);
            // The reply must echo the adapter, "auto" and this request id. A reported success is
            // also rejected unless the exit code is 0 and no saved state remains for the adapter.
            if (result is null || result.Adapter != adapter || result.Mode != "auto" ||
                result.RequestId != command.RequestId ||
                (result.Ok && (process.ExitCode != 0 || GpuFanStore.HasSavedState(adapter))))
                return new GpuFanResult(false, adapter, "auto", command.RequestId, "Recovery acknowledgement or journal clearance was not verified.", "pending");
            return result;
        }
        finally { process.Dispose(); }
    }

    /// <summary>
    /// Reads at most 4097 bytes until end of stream. Reaching 4097 proves the payload exceeds the
    /// limit, so 4096 bytes are accepted and 4097 are rejected.
    /// </summary>
    internal static GpuFanCommand ReadRequest()
    {
        using var input = Console.OpenStandardInput();
        byte[] buffer = new byte[4097];
        int total = 0;
        int read;
        while (total < buffer.Length && (read = input.Read(buffer, total, buffer.Length - total)) > 0) total += read;
        if (total > 4096) throw new InvalidDataException("GPU request is too large.");
        var command = JsonSerializer.Deserialize<GpuFanCommand>(buffer.AsSpan(0, total), JsonOptions);
        if (command is null || !GpuFanControl.ValidCommand(command, DateTime.UtcNow))
            throw new InvalidDataException("Invalid or expired GPU request.");
        return command;
    }

    /// <summary>
    /// Relaunches the current executable with a single flag argument and all three standard streams
    /// redirected.
    /// </summary>
    internal static Process Start(string flag)
    {
        string helper = Environment.ProcessPath ?? throw new IOException("GPU helper path unavailable.");
        var process = Process.Start(new ProcessStartInfo
        {
            FileName = helper,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            ArgumentList = { flag },
        }) ?? throw new IOException("GPU recovery child failed to start.");
        // An empty handler with BeginErrorReadLine drains stderr, so a child writing errors cannot
        // block on a full pipe.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        return process;
    }

    private static void Stop(Process process)
    {
        // Kill(true) ends the whole process tree. An exit not confirmed within 2 s throws, so the
        // caller cannot treat the child as gone.
        if (!process.HasExited) process.Kill(true);
        if (!process.WaitForExit(2000))
            throw new IOException("GPU recovery child exit could not be confirmed; no competing writer may start.");
    }

    /// <summary>
    /// Status goes to the ".watch.json" record that Armed and CompletedRecovery read back.
    /// </summary>
    private static void WriteStatus(string adapter, GpuFanRecoveryStatus status, string? directory = null) =>
        WriteRecord(adapter, ".watch.json", status, directory);
}
