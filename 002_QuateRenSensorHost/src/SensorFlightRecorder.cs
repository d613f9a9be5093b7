/*
 * Start builds a recorder for a role, loads the file's earlier sessions and installs it as the
 * process-wide Current, which the static Note and Cycle calls act on under one lock. Note turns
 * each point into a JSON object, files it in the startup or event list, and writes when asked,
 * forced or failed. Write rebuilds the whole document from the prior sessions plus the live one
 * and swaps it in through a temporary file, swallowing IO failures. Dispose writes once more and
 * uninstalls the recorder. The checks class drives this sequence in a temporary directory and
 * reads the file back.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using QuateRen.Core;

namespace QuateRen.SensorHost;

/// <summary>
/// Bounded history of where the collector or guardian got to, kept in the shared diagnostic
/// format (SensorDiagnosticContract): one session per start, the earlier sessions of the file kept.
/// Startup points are kept until the first cycle; after that only failures and forced points are
/// events. Every point moves the checkpoint. Recording never throws into the caller.
/// </summary>
internal sealed class SensorFlightRecorder : IDisposable
{
    /// <summary>
    /// Guards Current and every recorder's lists. Start, Cycle, Note and Dispose all take it, so
    /// Write always runs under it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// This is the one recorder that Note and Cycle act on. A later Start replaces it, and Dispose
    /// clears it only while it is still that instance.
    /// </summary>
    internal static SensorFlightRecorder? Current { get; private set; }

    private readonly string _path;
    private readonly string _role;
    /// <summary>
    /// Holds the sessions read from the file at construction, at most MaximumSessions - 1, so
    /// adding this session keeps the file at MaximumSessions.
    /// </summary>
    private readonly List<JsonNode> _prior;
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    private readonly List<JsonObject> _startup = [];
    private readonly List<JsonObject> _events = [];
    private JsonObject? _checkpoint;
    private JsonObject? _firstFailure;
    /// <summary>
    /// Stays zero until Cycle stores a nonzero sequence; while it is zero, points go to the startup
    /// list instead of the event list.
    /// </summary>
    private long _cycle;

    private SensorFlightRecorder(string role, string path)
    {
        _role = role;
        _path = path;
        _prior = ReadPrior(path);
    }

    internal static string Leaf(string role) =>
        role == "guardian" ? SensorDiagnosticContract.GuardianFile : SensorDiagnosticContract.CollectorFile;

    /// <summary>Starts this process's session; protected hosts keep it beside their protected data.</summary>
    internal static IDisposable Start(string role, bool protectedMode, string? directory = null)
    {
        // An explicit directory wins, as the checks use. Otherwise protected mode picks the
        // protected data location, and anything else picks the runtime location.
        var path = directory is not null ? Path.Combine(directory, Leaf(role))
            : protectedMode ? SensorDataPaths.ProtectedFile(Leaf(role)) : CrystalPaths.Runtime(Leaf(role));
        var recorder = new SensorFlightRecorder(role, path);
        // Current is replaced before noting Started, so that first point lands in this session;
        // contractWrite then writes the file at once.
        lock (Gate) Current = recorder;
        Note(DiagnosticStage.Started, contractWrite: true);
        return recorder;
    }

    internal static void Cycle(int sequence)
    {
        // Only stores the sequence, which the file shows at the next write. A sequence of 0 sends
        // points back to the startup list.
        lock (Gate) if (Current is { } recorder) recorder._cycle = sequence;
    }

    internal static void Note(DiagnosticStage stage, DiagnosticComponent component = DiagnosticComponent.None,
        DiagnosticOutcome outcome = DiagnosticOutcome.Enter, Exception? error = null, int related = 0,
        bool force = false, bool contractWrite = false)
    {
        lock (Gate)
        {
            // Without a started recorder every point is dropped; the first check relies on this.
            if (Current is not { } recorder) return;
            var point = new JsonObject
            {
                ["atUtc"] = DateTime.UtcNow,
                ["stage"] = stage.ToString(),
                ["component"] = component.ToString(),
                ["outcome"] = outcome.ToString(),
                ["fault"] = Fault(error).ToString(),
                ["relatedPid"] = Math.Max(0, related),
                ["errorCode"] = error?.HResult ?? 0,
            };
            bool failed = outcome == DiagnosticOutcome.Failed;
            recorder._checkpoint = point;
            // The first failure is set once and never replaced by later failures.
            if (failed) recorder._firstFailure ??= point;
            if (recorder._cycle == 0)
            {
                // Startup points beyond MaximumEvents are dropped, so the earliest ones are kept.
                if (recorder._startup.Count < SensorDiagnosticContract.MaximumEvents) recorder._startup.Add(point);
            }
            else if (failed || force)
            {
                recorder._events.Add(point);
                // Events are a rolling window: passing the bound removes the oldest, leaving the
                // newest MaximumEvents.
                if (recorder._events.Count > SensorDiagnosticContract.MaximumEvents) recorder._events.RemoveAt(0);
            }
            // Plain Enter points after startup only move the checkpoint in memory and reach the
            // file with the next write.
            if (contractWrite || force || failed) recorder.Write();
        }
    }

    /// <summary>
    /// Maps an exception to the fault whose name equals its type name exactly. A null error gives
    /// None, while an unmatched type, or a match on None, gives Other. The checks expect
    /// IOException to keep its name and TimeoutException to become Other.
    /// </summary>
    private static DiagnosticFault Fault(Exception? error) =>
        error is null ? DiagnosticFault.None
        : Enum.TryParse<DiagnosticFault>(error.GetType().Name, false, out var fault) && fault != DiagnosticFault.None
            ? fault : DiagnosticFault.Other;

    private static List<JsonNode> ReadPrior(string path)
    {
        try
        {
            if (!File.Exists(path)) return [];
            var sessions = JsonNode.Parse(SensorDiagnosticContract.Normalize(File.ReadAllText(path)))!["sessions"]!.AsArray();
            // Keeps the newest MaximumSessions - 1 sessions, as deep clones detached from the
            // parsed document.
            return sessions.Select(s => s!.DeepClone()).TakeLast(SensorDiagnosticContract.MaximumSessions - 1).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Unreadable or malformed history is replaced rather than trusted.
            return [];
        }
    }

    private void Write()
    {
        var revision = QuateRenVersion.SourceRevision;
        // Each write rebuilds the whole file from the prior sessions plus this session's present
        // state, so this session's earlier writes are replaced, not appended. A revision that is
        // not 40 hex digits is written as 40 zeros.
        var session = new JsonObject
        {
            ["pid"] = Environment.ProcessId,
            ["startedUtc"] = _startedUtc,
            ["recordedUtc"] = DateTime.UtcNow,
            ["sourceRevision"] = revision.Length == 40 && revision.All(Uri.IsHexDigit) ? revision : new string('0', 40),
            ["cycle"] = _cycle,
            ["checkpoint"] = _checkpoint?.DeepClone(),
            ["firstFailure"] = _firstFailure?.DeepClone(),
            ["startup"] = new JsonArray(_startup.Select(p => p.DeepClone()).ToArray()),
            ["events"] = new JsonArray(_events.Select(p => p.DeepClone()).ToArray()),
        };
        var document = new JsonObject
        {
            ["schema"] = 1,
            ["role"] = _role,
            ["sessions"] = new JsonArray([.. _prior.Select(s => s.DeepClone()), session]),
        };
        try
        {
            var text = SensorDiagnosticContract.Normalize(document.ToJsonString());
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + ".tmp";
            // The full text goes to a .tmp file that is then moved over the target, so the target
            // is replaced in one move instead of being rewritten in place.
            File.WriteAllText(temporary, text);
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Diagnostics must never stop the host.
        }
    }

    public void Dispose()
    {
        lock (Gate)
        {
            // This final write records the last checkpoint even when the last point did not
            // trigger a write.
            Write();
            // A later Start may have installed a newer recorder; clearing Current only when it is
            // this instance leaves that newer session active.
            if (ReferenceEquals(Current, this)) Current = null;
        }
    }
}

/// <summary>Checks of the flight recorder's bounded, contract-shaped history, in a temporary directory.</summary>
internal static class SensorFlightRecorderChecks
{
    /// <summary>
    /// Runs the recorder checks in a temporary directory. When report is given, it receives each
    /// result instead of the console, and the method returns 0 only when every check passed.
    /// </summary>
    internal static int Run(Action<string, bool>? report)
    {
        int failed = 0;
        void Check(string name, bool ok)
        {
            if (!ok) failed++;
            if (report is not null) report(name, ok);
            else Console.WriteLine((ok ? "PASS " : "FAIL ") + name);
        }
        // Every Start here passes this directory, so the checks never touch the host's own
        // diagnostic files.
        var directory = Directory.CreateTempSubdirectory("quateren-recorder-").FullName;
        var path = Path.Combine(directory, SensorDiagnosticContract.CollectorFile);
        JsonNode Read() => JsonNode.Parse(SensorDiagnosticContract.Normalize(File.ReadAllText(path)))!;
        try
        {
            SensorFlightRecorder.Note(DiagnosticStage.Cycle, contractWrite: true);
            Check("a recorder that was not started records nothing",
                SensorFlightRecorder.Current is null && !File.Exists(path));

            using (SensorFlightRecorder.Start("collector", false, directory))
            {
                SensorFlightRecorder.Note(DiagnosticStage.ComputerOpen, contractWrite: true);
                SensorFlightRecorder.Note(DiagnosticStage.ComputerOpen, outcome: DiagnosticOutcome.Failed,
                    error: new IOException("fixture"));
                // The failed note has just written the file. This session is index 0 because the
                // directory held no earlier history.
                var session = Read()["sessions"]![0]!;
                Check("startup points keep their order and exact names",
                    (string?)Read()["role"] == "collector" &&
                    string.Join(",", session["startup"]!.AsArray().Select(p => (string?)p!["stage"])) == "Started,ComputerOpen,ComputerOpen");
                Check("a failure is named after its exception type and kept as the first failure",
                    (string?)session["firstFailure"]!["fault"] == "IOException" &&
                    (string?)session["checkpoint"]!["outcome"] == "Failed");
                SensorFlightRecorder.Note(DiagnosticStage.LhmPoll, outcome: DiagnosticOutcome.Failed,
                    error: new TimeoutException("fixture"));
                Check("an exception without its own fault name is Other",
                    (string?)Read()["sessions"]![0]!["checkpoint"]!["fault"] == "Other");
                SensorFlightRecorder.Cycle(1);
                // A hundred failures after the first cycle overflow the event bound, yet
                // firstFailure must still be the startup failure.
                for (int i = 0; i < 100; i++)
                    SensorFlightRecorder.Note(DiagnosticStage.LhmPoll, DiagnosticComponent.Cpu, DiagnosticOutcome.Failed,
                        new InvalidOperationException("fixture " + i));
                session = Read()["sessions"]![0]!;
                Check("events after startup stay within their bound",
                    session["events"]!.AsArray().Count == SensorDiagnosticContract.MaximumEvents &&
                    (long?)session["cycle"] == 1 && (string?)session["firstFailure"]!["stage"] == "ComputerOpen");
            }
            Check("disposal ends the session", SensorFlightRecorder.Current is null);

            // Each of these empty sessions reads the file, keeps MaximumSessions - 1 earlier
            // sessions and writes on start and on disposal.
            for (int i = 0; i < 5; i++) using (SensorFlightRecorder.Start("collector", false, directory)) { }
            // The oldest session, the only one that reached a cycle, is the one dropped.
            Check("history keeps only the newest sessions across restarts",
                Read()["sessions"]!.AsArray() is { Count: SensorDiagnosticContract.MaximumSessions } sessions &&
                sessions.All(s => (long?)s!["cycle"] == 0) &&
                new FileInfo(path).Length <= SensorDiagnosticContract.MaximumBytes);

            // Overwrites the file with text that is not JSON, so the next Start has to begin from
            // empty history.
            File.WriteAllText(path, "{ not history");
            using (SensorFlightRecorder.Start("collector", false, directory)) { }
            Check("malformed history is replaced by a fresh session", Read()["sessions"]!.AsArray().Count == 1);
        }
        catch (Exception ex) { Check("recorder checks ran: " + ex.GetType().Name + " " + ex.Message, false); }
        finally { try { Directory.Delete(directory, true); } catch (IOException) { } }
        // Returns 1 if any check failed, including the catch-all check that records an unexpected
        // exception.
        return failed == 0 ? 0 : 1;
    }
}
