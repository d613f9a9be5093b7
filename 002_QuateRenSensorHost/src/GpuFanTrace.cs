/*
 * Records optional phase timings for the current thread as JSON lines. Begin resets this thread's
 * state and picks a trace file. Mark then appends one line per phase with elapsed milliseconds and
 * a UTC timestamp. State is per thread, so a thread that never called Begin writes nothing. Any
 * I/O failure turns tracing off for that thread instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace QuateRen.SensorHost;

/// <summary>Optional per-thread phase timing, written as JSON lines.</summary>
static class GpuFanTrace
{
    [ThreadStatic] static string? _path;
    [ThreadStatic] static Stopwatch? _clock;
    [ThreadStatic] static int _count;

    /// <summary>Starts a fail-open trace in the given directory, or in the one named by the environment.
    /// Without an existing, fully qualified directory nothing is written.</summary>
    internal static void Begin(string? directory = null)
    {
        // Resetting first means a skipped or failed Begin leaves tracing off rather than
        // continuing an earlier trace on this thread.
        _path = null; _clock = null; _count = 0;
        directory ??= Environment.GetEnvironmentVariable("CCO_GPU_FAN_TRACE_DIRECTORY");
        try
        {
            if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory)
                || !Directory.Exists(directory)) return;
            // Process id plus UTC ticks makes a separate file for each Begin.
            _path = Path.Combine(directory, $"fan-{Environment.ProcessId}-{DateTime.UtcNow.Ticks}.jsonl");
            _clock = Stopwatch.StartNew();
        }
        catch (Exception ex) when (ex is DirectoryNotFoundException or UnauthorizedAccessException or IOException or ArgumentException or System.Security.SecurityException)
        { _path = null; }
    }

    internal static void Mark(string phase)
    {
        // An over-long phase name is silently skipped, not truncated. After 192 lines further
        // marks are dropped.
        if (_path is null || _clock is null || _count >= 192 || phase.Length > 80) return;
        try
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new() { Encoder = JavaScriptEncoder.Default }))
            { writer.WriteStartObject(); writer.WriteString("phase", phase); writer.WriteNumber("elapsedMs", _clock.ElapsedMilliseconds); writer.WriteString("utc", DateTime.UtcNow.ToString("O")); writer.WriteEndObject(); }
            // The file is opened and closed for each line.
            File.AppendAllText(_path, System.Text.Encoding.UTF8.GetString(stream.ToArray()) + Environment.NewLine);
            _count++;
        }
        catch (Exception ex) when (ex is DirectoryNotFoundException or UnauthorizedAccessException or IOException or System.Security.SecurityException) { _path = null; }
    }
}
