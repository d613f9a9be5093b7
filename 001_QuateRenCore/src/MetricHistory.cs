using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuateRen.Core;

/// <summary>
/// The agent's own readings, kept in memory for one process lifetime and handed out as plain arrays.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why a ring buffer, not a history file.</b> 2400 samples at 1 Hz is 40 minutes, and a ring
/// buffer can never grow on a process that runs for weeks. Nothing here is persisted.
/// </para>
/// <para>
/// <b>Ownership.</b> <see cref="MetricHistory"/> holds the only buffers. Readers get copies, so a
/// push can never be half-read — <see cref="Snapshot"/> copies out under the same lock
/// <see cref="Push"/> writes under.
/// </para>
/// <para>
/// <b>Concurrency.</b> The lock is held for a copy of ≤ <see cref="Capacity"/> floats, so
/// neither side ever waits long enough to matter.
/// </para>
/// </remarks>
public static class MetricHistory
{
    /// <summary>≤ 40 minutes at 1 Hz — enough to judge settling, bounded for a process that never restarts.</summary>
    public const int Capacity = 2400;

    private sealed class Ring
    {
        public readonly float[] Values = new float[Capacity];
        public readonly long[] Times = new long[Capacity];
        public int Next;      // slot the next write lands in
        public int Count;     // filled slots, ≤ Capacity
    }

    private static readonly Dictionary<string, Ring> Rings = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();

    /// <summary>Append one reading under a metric path. Oldest sample is overwritten at capacity.</summary>
    /// <param name="metric">The agent metric path, e.g. <c>agent.hardware.cpuName</c>.</param>
    /// <param name="value">The reading. NaN / infinite is retained — it plots as a gap, which is the truth.</param>
    public static void Push(string metric, float value)
        => PushAt(metric, value, DateTime.UtcNow.Ticks);

    /// <summary>Test seam: push with an explicit observation time, so the timestamps are deterministic.</summary>
    /// <remarks>
    /// Returns silently and stores nothing when <paramref name="observedUtcTicks"/> is outside the
    /// representable UTC range.
    /// </remarks>
    public static void PushAt(string metric, float value, long observedUtcTicks)
    {
        if (string.IsNullOrWhiteSpace(metric)) return;
        // Zero, negative, or past-maximum ticks are dropped without storing anything, so every
        // stored time can become a valid DateTime.
        if (observedUtcTicks <= 0 || observedUtcTicks > DateTime.MaxValue.Ticks) return;

        lock (Gate)
        {
            // A ring is created on the first push for a metric path, so each new path reserves a
            // full 2400-slot buffer.
            if (!Rings.TryGetValue(metric, out var ring))
            {
                ring = new Ring();
                Rings[metric] = ring;
            }

            ring.Values[ring.Next] = value;
            ring.Times[ring.Next] = observedUtcTicks;
            // Next wraps back to 0 after slot 2399, so the oldest sample is the one overwritten.
            ring.Next = (ring.Next + 1) % Capacity;
            // Count stops at Capacity, which tells the snapshots whether the buffer has wrapped.
            if (ring.Count < Capacity) ring.Count++;
        }
    }

    /// <summary>One sample with its observation time, in UTC ticks.</summary>
    public readonly record struct Point(long UtcTicks, float Value);

    /// <summary>
    /// The metric's samples with their observation times, oldest first.
    /// </summary>
    /// <remarks>
    /// Values and times are written together under the single <see cref="Gate"/> lock, so this copy
    /// is one consistent cut — a value can never pair with another sample's timestamp.
    /// </remarks>
    public static Point[] SnapshotTimed(string metric)
    {
        lock (Gate)
        {
            if (!Rings.TryGetValue(metric, out var ring) || ring.Count == 0) return Array.Empty<Point>();

            var points = new Point[ring.Count];
            // Adding Capacity before the modulo keeps the start index non-negative once Next has
            // wrapped; with Next 5 and Count 2400 it gives 5, the oldest slot.
            var start = (ring.Next - ring.Count + Capacity) % Capacity;
            for (var i = 0; i < ring.Count; i++)
            {
                var slot = (start + i) % Capacity;
                points[i] = new Point(ring.Times[slot], ring.Values[slot]);
            }

            return points;
        }
    }

    /// <summary>The metric's samples in chronological order (oldest first), as an independent copy.</summary>
    /// <param name="metric">The agent metric path.</param>
    public static float[] Snapshot(string metric)
    {
        lock (Gate)
        {
            if (!Rings.TryGetValue(metric, out var ring) || ring.Count == 0) return Array.Empty<float>();

            var points = new float[ring.Count];
            var start = (ring.Next - ring.Count + Capacity) % Capacity;
            for (var i = 0; i < ring.Count; i++) points[i] = ring.Values[(start + i) % Capacity];
            return points;
        }
    }

    /// <summary>
    /// Min, mean and max over the non-NaN samples, plus how many such samples there were.
    /// </summary>
    /// <remarks>
    /// NaN samples are skipped rather than poisoning the aggregate: a faulted probe leaves a
    /// real gap in the trace, and one bad frame must not also null out every number beside the
    /// graph. <c>Count</c> lets the caller tell an empty series from a flat one.
    /// </remarks>
    public static (double Min, double Mean, double Max, int Count) Stats(ReadOnlySpan<float> s)
    {
        // These starting values are replaced by the first non-NaN sample; with no such sample, the
        // zero tuple is returned instead.
        var min = double.MaxValue;
        var max = double.MinValue;
        double sum = 0;
        var n = 0;
        foreach (var v in s)
        {
            // Infinities are not skipped here, so a single infinite sample carries into min or max
            // and the mean.
            if (float.IsNaN(v)) continue;
            if (v < min) min = v;
            if (v > max) max = v;
            sum += v;
            n++;
        }

        return n == 0 ? (0, 0, 0, 0) : (min, sum / n, max, n);
    }

    /// <summary>
    /// Parses the leading number out of a probe headline ("113 C", "4.68 GHz", "21 W") so the
    /// value the user watched (the headline) and the value the trace plots are the same value.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Why reuse the headline instead of re-querying.</b> A second read a moment later can
    /// legitimately disagree with what was on screen. Parsing the same string keeps the two in
    /// lock-step at the cost of one regex-free scan.
    /// </para>
    /// <para>
    /// <b>Returns NaN, never 0</b>, when there is no number — a "—" state — so an empty probe
    /// cannot masquerade as a 0 °C reading on the graph.
    /// </para>
    /// </remarks>
    public static float ParseHeadline(string? headline)
    {
        if (string.IsNullOrWhiteSpace(headline)) return float.NaN;

        var i = 0;
        // The scan skips to the first digit, or to a minus sign directly followed by a digit, so
        // "-5 C" keeps its sign while a lone dash does not.
        while (i < headline.Length && !char.IsDigit(headline[i]) &&
               !(headline[i] == '-' && i + 1 < headline.Length && char.IsDigit(headline[i + 1]))) i++;
        if (i >= headline.Length) return float.NaN;

        var start = i;
        if (headline[i] == '-') i++;
        while (i < headline.Length && (char.IsDigit(headline[i]) || headline[i] is '.' or ',')) i++;

        // Commas are treated as thousands separators and removed, so "1,200 MHz" parses as 1200; a
        // trailing '.' or a second '.' makes the parse fail, giving NaN.
        var digits = headline.AsSpan(start, i - start).ToString().Replace(",", "");
        return double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? (float)v : float.NaN;
    }
}
