/*
 * Times hardware update and readout calls and tracks hardware-update failures for diagnostics.
 * HardwareQueryProfiler.Measure runs a query once, notes its stage and outcome with
 * SensorFlightRecorder, and keeps a bounded per-cycle list of timings. Past 256 records it evicts
 * the fastest entry. HardwareUpdateFailureTracker aggregates exceptions by hardware identifier,
 * error type and message across cycles, capped at 256 rows, and marks which keys recurred in the
 * current cycle. Both expect BeginCycle at the start of each cycle and hand out copies from
 * Snapshot. HardwareQueryTimingSelfTest drives the profiler with a fake clock and exits with 0 on
 * success or 1 on the first failed check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using QuateRen.Core;

namespace QuateRen.SensorHost;

/// <summary>One timed hardware update or readout call.</summary>
public sealed record HardwareQueryTiming(
    [property: System.Text.Json.Serialization.JsonPropertyName("hardwareIdentifier")] string HardwareIdentifier,
    [property: System.Text.Json.Serialization.JsonPropertyName("hardwareType")] string HardwareType,
    [property: System.Text.Json.Serialization.JsonPropertyName("hardwareName")] string HardwareName,
    [property: System.Text.Json.Serialization.JsonPropertyName("operation")] string Operation,
    [property: System.Text.Json.Serialization.JsonPropertyName("elapsedMs")] double ElapsedMs,
    [property: System.Text.Json.Serialization.JsonPropertyName("completed")] bool Completed);

/// <summary>Measures the exact LibreHardwareMonitor call without changing current process control flow.</summary>
sealed class HardwareQueryProfiler
{
    // Cap the retained record count without retaining every offender on a misbehaving host. The count
    // resets for each cycle. Below the cap the list is chronological and lossless; above it the
    // least-slow record is evicted so a late offender still receives independent timing evidence.
    internal const int MaximumRecords = 256;

    /// <summary>
    /// Chronological until the cap. After that, evictions replace entries in place.
    /// </summary>
    readonly List<HardwareQueryTiming> records = [];
    readonly Func<long> timestamp;
    readonly double ticksPerMillisecond;

    /// <summary>
    /// Counts every measurement made after the cap was reached in this cycle, whether it replaced a
    /// record or was dropped.
    /// </summary>
    internal int Omitted { get; private set; }

    /// <summary>
    /// For example, a Stopwatch frequency of 10,000,000 ticks per second gives 10,000 ticks per
    /// millisecond.
    /// </summary>
    internal HardwareQueryProfiler()
        : this(Stopwatch.GetTimestamp, Stopwatch.Frequency / 1000.0)
    {
    }

    internal HardwareQueryProfiler(Func<long> timestamp, double ticksPerMillisecond)
    {
        // The value is the divisor for every elapsed time, so NaN, infinity, zero and negatives
        // are rejected.
        if (!double.IsFinite(ticksPerMillisecond) || ticksPerMillisecond <= 0)
            throw new ArgumentOutOfRangeException(nameof(ticksPerMillisecond));
        this.timestamp = timestamp;
        this.ticksPerMillisecond = ticksPerMillisecond;
    }

    internal void BeginCycle()
    {
        records.Clear();
        Omitted = 0;
    }

    /// <summary>
    /// Returns a copy, so a list handed out survives the next BeginCycle unchanged.
    /// </summary>
    internal List<HardwareQueryTiming> Snapshot() => [.. records];

    internal T Measure<T>(string id, string type, string name, string operation, Func<T> query)
    {
        long started = timestamp();
        bool completed = false;
        // Any operation other than "update" counts as readout.
        DiagnosticStage stage = operation == "update" ? DiagnosticStage.HardwareUpdate : DiagnosticStage.HardwareReadout;
        // IsDefined rejects numeric strings such as "99" that TryParse accepts but that name no
        // member.
        DiagnosticComponent component = Enum.TryParse<DiagnosticComponent>(type, out var parsed) && Enum.IsDefined(parsed)
            ? parsed : DiagnosticComponent.Other;
        // Noted before the query runs, then again with its outcome.
        SensorFlightRecorder.Note(stage, component);
        try
        {
            T result = query();
            completed = true;
            return result;
        }
        catch (Exception ex)
        {
            // Full duration is recorded below.
            SensorFlightRecorder.Note(stage, component, DiagnosticOutcome.Failed, ex);
            // A bare throw keeps the original exception object and stack, and the query is not
            // retried.
            throw;
        }
        finally
        {
            if (completed) SensorFlightRecorder.Note(stage, component, DiagnosticOutcome.Success);
            var timing = new HardwareQueryTiming(id, type, name, operation,
                Math.Max(0, (timestamp() - started) / ticksPerMillisecond), completed);
            if (records.Count < MaximumRecords) records.Add(timing);
            else
            {
                Omitted++;
                // A linear scan finds the first record with the smallest elapsed time.
                int smallest = 0;
                for (int i = 1; i < records.Count; i++) if (records[i].ElapsedMs < records[smallest].ElapsedMs) smallest = i;
                // Only a strictly slower timing replaces it, so an equal or faster one is dropped.
                if (timing.ElapsedMs > records[smallest].ElapsedMs) records[smallest] = timing;
            }
        }
    }
}

/// <summary>Synthetic no-hardware self-test for the exact wrapper/error/isolation path used by IHardware.Update.</summary>
static class HardwareQueryTimingSelfTest
{
    internal static int Run()
    {
        int count = 0;
        try
        {
            long clock = 0;
            int calls = 0;
            // A clock of one tick per millisecond makes each clock increment equal the recorded
            // milliseconds.
            var profiler = new HardwareQueryProfiler(() => clock, 1);
            int value = profiler.Measure("/cpu/0", "Cpu", "CPU", "update", () => { calls++; clock += 72_000; return 17; });
            Check("query executes exactly once and preserves return", calls == 1 && value == 17, ref count);

            const string proofName = "72 second blocked update attributed to exact hardware"; var offender = profiler.Snapshot().Single();
            Check(proofName, offender != null && offender.HardwareIdentifier == "/cpu/0" && offender.Operation == "update"
                    && offender.ElapsedMs == 72_000 && offender.Completed, ref count);
            profiler.Measure("/cpu/0", "Cpu", "CPU", "readout", () => { clock += 3; return false; });
            Check("update and readout timings remain separate", profiler.Snapshot()[1].ElapsedMs == 3
                                                                && profiler.Snapshot()[0].ElapsedMs == 72_000, ref count);

            var original = new IOException("fixture");
            Exception? observed = null;
            try { profiler.Measure<int>("/disk/0", "Storage", "Disk", "readout", () => { clock += 5; throw original; }); }
            catch (IOException ex) { observed = ex; }
            Check("original exception preserved without retry", ReferenceEquals(original, observed), ref count);
            var throwing = profiler.Snapshot()[2];
            Check("throwing query still gets a timing record", throwing != null
                    && throwing.ElapsedMs == 5 && !throwing.Completed, ref count);
            // Cycle N is an immutable caller-owned snapshot; cycle N+1 replaces the records afterward.
            var cycle = profiler.Snapshot();
            profiler.BeginCycle();
            Check("new cycle clears timings and omission count", profiler.Snapshot().Count == 0 && profiler.Omitted == 0, ref count);
            Check("published cycle is not mutated by next cycle", cycle.Count == 3, ref count);
            // Elapsed time grows with each device, so once the cap is reached every later, slower
            // record evicts the least-slow one.
            for (int i = 0; i < HardwareQueryProfiler.MaximumRecords + 44; i++) { int index = i; profiler.Measure("/device/" + i, "Test", "test", "update", () => { clock += index; return true; }); }
            Check("bounded records", profiler.Snapshot().Count == HardwareQueryProfiler.MaximumRecords && profiler.Omitted == 44, ref count);
            Check("late slow offender retained", profiler.Snapshot().Any(r => r.HardwareIdentifier == "/device/299" && r.ElapsedMs == 299), ref count);
            var cyclePayload = new TelemetryTimingInfo { HardwareQueries = cycle };
            string json = JsonSerializer.Serialize(cyclePayload);
            using var doc = JsonDocument.Parse(json);
            Check("additive diagnostic JSON contract", doc.RootElement.GetProperty("hardwareQueries")[0].GetProperty("elapsedMs").GetDouble() == 72_000, ref count);
            // Asserts that the freshness limit is still exactly ten seconds.
            Check("freshness limit not extended", SensorSnapshotTiming.RuntimeFreshnessLimit == TimeSpan.FromSeconds(10), ref count);
            Console.WriteLine($"PASS {count}/{count}; no hardware opened.");
            return 0;
        }
		catch (Exception ex) { Console.WriteLine("FAIL " + ex); return 1; }
    }

    private static void Check(string name, bool condition, ref int count)
    {
        // The first failing check throws, which Run catches and reports as FAIL with a return
        // value of 1.
        if (!condition) throw new Exception(name);
        count++;
        Console.WriteLine("PASS " + name);
    }
}

/// <summary>Running-cycle failed primary hardware-tree updates. Repeated identical failures are aggregated.</summary>
sealed class HardwareUpdateFailureTracker
{
    /// <summary>
    /// Also serves as the length limit for identifiers and type names in Record.
    /// </summary>
    internal const int MaximumHistoryRows = 256;

    /// <summary>
    /// Keyed by identifier, type and message joined with newlines, so repeats of the same failure
    /// share one row.
    /// </summary>
    readonly Dictionary<string, HardwareUpdateFailure> _failures = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys recorded since the last BeginCycle.
    /// </summary>
    readonly HashSet<string> _active = new(StringComparer.Ordinal);

    /// <summary>
    /// Clears only the active set. The aggregated history and counts persist across cycles.
    /// </summary>
    public void BeginCycle() => _active.Clear();

    public void Record(string hardwareIdentifier, Exception error, DateTime observedUtc)
    {
        string id = Bound(hardwareIdentifier, MaximumHistoryRows, "unknown-hardware");
        string type = Bound(error.GetType().FullName, MaximumHistoryRows, error.GetType().Name);
        // The message is flattened to one line and capped at 512 characters.
        string message = Bound(error.Message.Replace('\r', ' ').Replace('\n', ' '), 512, "no message");
        string key = id + "\n" + type + "\n" + message;
        // The round-trip "o" format has a fixed layout, so for UTC values an ordinal string
        // comparison orders them by time, as the eviction below relies on.
        string observed = observedUtc.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        // Added before the lookup, so both repeats and new failures count as active this cycle.
        _active.Add(key);
        if (_failures.TryGetValue(key, out var existing))
        {
            existing.Occurrences++;
            existing.LastSeenUtc = observed; // preserve the first example and update the latest seen time
            existing.Active = true;
            return;
        }
        // At the cap, retire the least recently seen failure, preferring one not active in this cycle.
        if (_failures.Count >= MaximumHistoryRows)
        {
            // Picks the oldest last-seen row not active this cycle. Only when all 256 rows are
            // active does it fall back to the oldest row overall.
            string? retired = _failures.Where(pair => !_active.Contains(pair.Key))
                .OrderBy(pair => pair.Value.LastSeenUtc, StringComparer.Ordinal)
                .Select(pair => pair.Key).FirstOrDefault() // rotate prior history only
                ?? _failures.OrderBy(pair => pair.Value.LastSeenUtc, StringComparer.Ordinal)
                    .Select(pair => pair.Key).First();
            _failures.Remove(retired);
            _active.Remove(retired);
        }
        _failures.Add(key, new()
        {
            HardwareIdentifier = id,
            ErrorType = type,
            Message = message,
            FirstSeenUtc = observed,
            LastSeenUtc = observed,
            Occurrences = 1,
            Active = true
        });
    }

    public List<HardwareUpdateFailure> Snapshot() => Snapshot(false);
    public List<HardwareUpdateFailure> SnapshotActive() => Snapshot(true);

    /// <summary>
    /// Active is derived from the current cycle's set, not the stored flag. Fresh copies are
    /// returned in identifier, type and message order, so callers cannot change stored rows.
    /// </summary>
    private List<HardwareUpdateFailure> Snapshot(bool activeOnly) =>
    _failures.Where(pair => !activeOnly || _active.Contains(pair.Key))
        .Select(pair => new { Failure = pair.Value, IsActive = _active.Contains(pair.Key) })
        .OrderBy(f => f.Failure.HardwareIdentifier, StringComparer.Ordinal)
        .ThenBy(f => f.Failure.ErrorType, StringComparer.Ordinal)
        .ThenBy(f => f.Failure.Message, StringComparer.Ordinal)
        .Select(f => new HardwareUpdateFailure
        {
            HardwareIdentifier = f.Failure.HardwareIdentifier,
            ErrorType = f.Failure.ErrorType,
            Message = f.Failure.Message,
            FirstSeenUtc = f.Failure.FirstSeenUtc,
            LastSeenUtc = f.Failure.LastSeenUtc,
            Occurrences = f.Failure.Occurrences,
            Active = f.IsActive
        })
        .ToList();

    /// <summary>
    /// Null or whitespace input becomes the fallback. Otherwise the value is trimmed and cut to the
    /// limit, so a 600-character message keeps its first 512 characters.
    /// </summary>
    private static string Bound(string? value, int limit, string fallback)
    {
        string text = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        return text.Length > limit ? text[..limit] : text;
    }
}
