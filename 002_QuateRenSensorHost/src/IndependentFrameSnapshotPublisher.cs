/*
 * Publishes sensor snapshots on a background thread and caches installed memory module details.
 * SubmitAndWait deep-copies the caller's snapshot, stores it as the latest handoff under _gate,
 * wakes the publisher thread and blocks up to five seconds for that snapshot's first write. On
 * each period the thread takes a fresh copy of the latest handoff, stamps it with frame data, time
 * and a sequence number, and writes it. Write results feed a SnapshotWritePolicy; when it reports
 * abort, the publisher records a failure, stops and refuses later submissions. MemoryModuleInfo
 * queries Win32_PhysicalMemory once and keeps the result.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Security;
using System.Security.Principal;
using QuateRen.Core;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;

namespace QuateRen.SensorHost;

internal sealed class IndependentFrameSnapshotPublisher : IDisposable
{
    /// <summary>
    /// Guards _latest and _failure across the caller and publisher threads; Dispose uses its own
    /// _disposeGate.
    /// </summary>
    private readonly object _gate = new();
    private readonly object _disposeGate = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Thread _thread;
    private readonly Func<GameFramesInfo> _readFrames;
    private readonly Func<SensorSnapshot, SnapshotWriteResult> _write;
    private readonly Func<DateTime> _utcNow;
    private readonly Action<string> _fatal;
    private readonly int _periodMs;
    /// <summary>
    /// Wakes the idle loop when the first snapshot arrives; until then the thread only waits.
    /// </summary>
    private readonly AutoResetEvent _firstHardware = new(false);
    private readonly SnapshotWritePolicy _policy = new();
    private Handoff? _latest;
    private string? _failure;
    /// <summary>
    /// Incremented only on the publisher thread, once per write; refusal and stop results report
    /// its last value.
    /// </summary>
    private long _publicationSequence;
    private bool _disposed;
    /// <summary>
    /// The thread starts here, so the loop runs before any snapshot is submitted; periodMs of 0 or
    /// less becomes 1.
    /// </summary>
    internal IndependentFrameSnapshotPublisher(Func<GameFramesInfo> readFrames,
        Func<SensorSnapshot, SnapshotWriteResult> write, Action<string> fatal,
        Func<DateTime>? utcNow = null, int periodMs = 1000)
    { _readFrames = readFrames; _write = write; _fatal = fatal; _utcNow = utcNow ?? (() => DateTime.UtcNow); _periodMs = Math.Max(1, periodMs); _thread = new Thread(Run) { IsBackground = true, Name = "CCO independent frame snapshot publisher" }; _thread.Start(); }
    internal bool IsAlive => _thread.IsAlive;
    internal string? Failure { get { lock (_gate) return _failure; } }
    /// <summary>
    /// A JSON round trip with the writer's options gives a separate object graph; a null
    /// deserialization result throws.
    /// </summary>
    internal static SensorSnapshot Freeze(SensorSnapshot hardware) =>
        JsonSerializer.Deserialize<SensorSnapshot>(JsonSerializer.SerializeToUtf8Bytes(hardware, SnapshotWriter.Json), SnapshotWriter.Json)
            ?? throw new InvalidDataException("Hardware snapshot could not be frozen.");
    internal FramePublicationResult SubmitAndWait(SensorSnapshot hardware)
    {
        // With RunContinuationsAsynchronously, code waiting on the task does not run inline on the
        // publisher thread when its result is set.
        var request = new Handoff(Freeze(hardware), new(TaskCreationOptions.RunContinuationsAsynchronously));
        lock (_gate)
        {
            // Refused results report 0 ms for the write and the last sequence number.
            if (_stop.IsCancellationRequested || _failure is not null)
                return new(new SnapshotWriteResult(false, "FramePublisherStopped",
                    _failure ?? "Publisher stopped."), 0, _publicationSequence);
            // Replaces any earlier handoff; from now on the loop republishes only this snapshot.
            _latest = request;
        }
        _firstHardware.Set();
        // A timeout reports sequence 0, not the current sequence.
        return request.FirstAttempt.Task.Wait(TimeSpan.FromSeconds(5))
            ? request.FirstAttempt.Task.Result
            : new(new SnapshotWriteResult(false, "FramePublisherTimeout",
                "Independent publication did not finish within five seconds."), 0, 0);
    }
    private void Run()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                Handoff? request; lock (_gate) request = _latest;
                // With nothing submitted, waits for stop or the first snapshot; continue rechecks
                // both conditions.
                if (request is null) { WaitHandle.WaitAny(new[] { _stop.Token.WaitHandle, _firstHardware }); continue; }
                var cycle = Stopwatch.StartNew();
                // A second copy keeps the stored Frozen snapshot unstamped, so each cycle starts
                // from the submitted data.
                var current = Freeze(request.Frozen);
                current.GameFrames = _readFrames(); current.PublishedAtUtc = _utcNow().ToString("O");
                current.FramePublicationSequence = ++_publicationSequence;
                // TrySetResult succeeds only once per handoff, so only the first write of each
                // submission reaches its waiter.
                var write = Stopwatch.StartNew(); var result = _write(current); request.FirstAttempt.TrySetResult(new(result, write.Elapsed.TotalMilliseconds, _publicationSequence));
                _policy.Record(result.Success); if (_policy.ShouldAbort) { Fail("Independent snapshot writer failed three times: " + result.ErrorType + ": " + result.Message); break; }
                // Sleeps for the rest of the period: with 1000 ms and a 300 ms cycle it waits 700
                // ms; an overrun skips the wait. The wait ends early on stop.
                var sleep = _periodMs - (int)cycle.ElapsedMilliseconds; if (sleep > 0) _stop.Token.WaitHandle.WaitOne(sleep);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Fail("Independent snapshot publisher failed: " + ex.GetType().Name + ": " + ex.Message); }
        finally
        {
            // Completes a still-pending handoff, so its waiter gets a stopped result instead of
            // waiting for the timeout.
            lock (_gate)
                if (_latest is { } request)
                    request.FirstAttempt.TrySetResult(new FramePublicationResult(
                        new SnapshotWriteResult(false, "FramePublisherStopped", _failure ?? "Publisher stopped."), 0, _publicationSequence));
        }
    }
    /// <summary>
    /// Sets _failure before cancelling, so a submission that sees the stop also gets the message;
    /// _fatal runs last.
    /// </summary>
    private void Fail(string message) { SensorFlightRecorder.Note(DiagnosticStage.SnapshotPublisher, DiagnosticComponent.None, DiagnosticOutcome.Failed, null, 0, true, false); lock (_gate) _failure = message; _stop.Cancel(); _fatal(message); }
    /// <summary>
    /// Repeated calls do nothing. If the thread is still running after five seconds, Dispose throws
    /// and _disposed stays false.
    /// </summary>
    public void Dispose()
    {
        lock (_disposeGate)
        {
            if (_disposed) return;
            _stop.Cancel(); _firstHardware.Set();
            if (!_thread.Join(TimeSpan.FromSeconds(5))) throw new InvalidOperationException("Independent publisher did not stop; provider disposal must not race it.");
            _firstHardware.Dispose(); _stop.Dispose(); _disposed = true;
        }
    }
    /// <summary>
    /// Pairs a frozen snapshot with the completion for its first write attempt.
    /// </summary>
    private sealed record Handoff(SensorSnapshot Frozen, TaskCompletionSource<FramePublicationResult> FirstAttempt);
}
/// <summary>
/// A null value means the query returned nothing usable for that field.
/// </summary>
public sealed record MemoryModules(double? SpeedMHz, double? RatedSpeedMHz,
    int? ModuleCount, double? TotalGB)
{
    public static readonly MemoryModules Unknown = new(null, null, null, null);
}
public static class MemoryModuleInfo
{
    /// <summary>
    /// Set by the first call that finishes, including to Unknown after a query error; later calls
    /// return it without querying.
    /// </summary>
    private static MemoryModules? _cached;
    public static MemoryModules Get()
    {
        if (_cached is { } cached) return cached;
        try
        {
            double? configured = null;
            double? rated = null;
            double capacity = 0;
            int count = 0;
            using (var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Capacity, Speed, ConfiguredClockSpeed FROM Win32_PhysicalMemory"))
                foreach (var obj in searcher.Get())
                    using (var module = (System.Management.ManagementObject)obj)
                    {
                        count++;
                        // Keeps the lowest positive speed over all modules: 6000 and 5600 give
                        // 5600.
                        if (ToDouble(module["ConfiguredClockSpeed"]) is double value and > 0)
                            configured = Math.Min(configured ?? value, value);
                        if (ToDouble(module["Speed"]) is double ratedSpeed and > 0)
                            rated = Math.Min(rated ?? ratedSpeed, ratedSpeed);
                        if (ToDouble(module["Capacity"]) is double cap and > 0) capacity += cap;
                    }
            // Capacity is summed in bytes and shown in GiB: two modules of 17179869184 bytes give
            // 32.
            _cached = count == 0 ? MemoryModules.Unknown : new(configured, rated, count,
                capacity > 0 ? Math.Round(capacity / (1024.0 * 1024 * 1024)) : null);
        }
        catch (System.Management.ManagementException) { _cached = MemoryModules.Unknown; }
        catch (UnauthorizedAccessException) { _cached = MemoryModules.Unknown; }
        return _cached;
    }
    /// <summary>
    /// Converts with invariant culture, so string values parse the same under any locale.
    /// </summary>
    private static double? ToDouble(object? value) => value is null ? null
        : Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
}
