/*
 * Turns paired present start and stop events into per-process frame-rate reports. Start records a
 * pending present keyed by process, thread and runtime. A successful Stop moves that start's
 * timestamp into a stream keyed by process, swap chain and runtime. Read publishes one-second bins
 * that end at least SettleSeconds in the past. Overflow, duplicate starts or events older than a
 * published bin call Gap, which clears all state and blocks reports for five seconds.
 */
using System.Linq;
using System.Management;
using System.Security.Principal;
using QuateRen.Core;
using LibreHardwareMonitor.Hardware;

namespace QuateRen.SensorHost;

internal sealed class GameFrameTracker
{
    /// <summary>
    /// Read waits this long after a second ends before publishing it, so late stop events can still
    /// land in that bin.
    /// </summary>
    internal const double SettleSeconds = 4;
    private const int MaxStreams = 64, MaxPending = 512, MaxFrames = 65536;
    private readonly long _frequency;
    /// <summary>
    /// All values are raw QPC ticks; _publishedEnd only grows until Reset, and _gapUntil is zero
    /// when no gap is active.
    /// </summary>
    private long _origin, _firstCompleteStart, _publishedEnd, _gapUntil;
    private readonly Dictionary<(uint Pid, uint Tid, string Runtime), (ulong Swap, long Qpc, bool Test)> _pending = [];
    private readonly Dictionary<(uint Pid, ulong Swap, string Runtime), List<long>> _streams = [];

    internal GameFrameTracker(long frequency, long origin)
    {
        if (frequency <= 0) throw new ArgumentOutOfRangeException(nameof(frequency));
        _frequency = frequency;
        _origin = _firstCompleteStart = origin;
    }

    internal long LateEvents { get; private set; }
    internal long RejectedEvents { get; private set; }

    internal void Reset(long now)
    {
        _pending.Clear();
        _streams.Clear();
        _origin = _firstCompleteStart = now;
        _publishedEnd = _gapUntil = 0;
    }

    internal void BeginCompleteWindows(long enabledAt)
    {
        if (enabledAt < _origin) throw new ArgumentOutOfRangeException(nameof(enabledAt));
        var elapsed = enabledAt - _origin;
        // Rounds enabledAt up to the next whole second after _origin. For example, frequency
        // 10,000,000, origin 0 and enabledAt 25,000,000 give 30,000,000, so a partial first second
        // is never reported.
        _firstCompleteStart = _origin + (elapsed / _frequency + (elapsed % _frequency == 0 ? 0 : 1)) * _frequency;
    }

    internal void RemoveProcess(uint pid)
    {
        foreach (var key in _streams.Keys.Where(key => key.Pid == pid).ToArray()) _streams.Remove(key);
        foreach (var key in _pending.Keys.Where(key => key.Pid == pid).ToArray()) _pending.Remove(key);
    }

    internal void Gap(long now)
    {
        _pending.Clear();
        _streams.Clear();
        _gapUntil = now + 5 * _frequency;
    }

    internal void Start(uint pid, uint tid, string runtime, ulong swap, long qpc, bool test = false)
    {
        var key = (pid, tid, runtime);
        if (pid == 0 || swap == 0 || qpc < _origin)
        {
            RejectedEvents++;
            return;
        }
        if (_pending.Count >= MaxPending && !_pending.ContainsKey(key))
        {
            RejectedEvents++;
            Gap(qpc);
            return;
        }
        // A second start on the same thread before its stop means an event was lost; Gap clears
        // everything, but this new start is still kept.
        if (_pending.ContainsKey(key))
        {
            RejectedEvents++;
            Gap(qpc);
        }
        _pending[key] = (swap, qpc, test);
    }

    internal void Stop(uint pid, uint tid, string runtime, long qpc, uint CompletionResult, long? arrival = null)
    {
        if (!_pending.Remove((pid, tid, runtime), out var start)) return;
        if (start.Test || qpc < start.Qpc || CompletionResult != 0) return;
        // The frame belongs to a bin that Read already published, so counts would be wrong; the
        // gap is timed from arrival when given.
        if (start.Qpc < _publishedEnd) { LateEvents++; Gap(arrival ?? qpc); return; }
        var streamKey = (pid, start.Swap, runtime);
        if (!_streams.TryGetValue(streamKey, out var stream))
        {
            if (_streams.Count >= MaxStreams) { RejectedEvents++; Gap(qpc); return; }
            _streams[streamKey] = stream = [];
        }
        if (stream.Count >= MaxFrames) { RejectedEvents++; Gap(qpc); return; }
        stream.Add(start.Qpc);
    }

    internal GameFramesInfo Read(long now, DateTime utc)
    {
        // Floors to a whole second after subtracting the settle time. With frequency 10,000,000,
        // origin 0 and now 97,500,000, this gives 9.75 − 4 = 5.75, floored to 5, so end is
        // 50,000,000.
        var end = _origin + (long)(Math.Floor((now - _origin) / (double)_frequency - SettleSeconds) * _frequency);
        var info = new GameFramesInfo { LateEvents = LateEvents, RejectedEvents = RejectedEvents };
        if (end < _firstCompleteStart + _frequency) { info.Reason = "Collecting the first complete game-frame window."; return info; }
        if (now < _gapUntil)
        {
            info.State = "unavailable";
            info.Reason = "Game-frame events were incomplete; collecting a new window.";
            return info;
        }
        _publishedEnd = Math.Max(_publishedEnd, end);
        // Drops starts whose stop never came within five seconds of the bin end.
        foreach (var key in _pending.Where(pair => pair.Value.Qpc < end - 5 * _frequency).Select(pair => pair.Key).ToArray()) _pending.Remove(key);
        info.State = "live";
        info.BinEndQpc = end;
        info.QpcFrequency = _frequency;
        // Shifts the caller's wall-clock time back by the tick distance from now to end.
        info.BinEndUtc = utc.AddSeconds(-(now - end) / (double)_frequency).ToString("O");
        foreach (var entry in _streams.ToArray())
        {
            var qpcs = entry.Value;
            qpcs.Sort();
            // Keeps at most 60 seconds of history for the low-percentile pool. Frames at or after
            // end stay for later reads.
            qpcs.RemoveAll(qpc => qpc < Math.Max(_firstCompleteStart, end - 60 * _frequency));
            if (qpcs.Count == 0) { _streams.Remove(entry.Key); continue; }
            var count = qpcs.Count(qpc => qpc >= end - _frequency && qpc < end);
            if (count == 0) continue;
            var browse = qpcs.Where(qpc => qpc < end).ToArray();
            // Frame intervals in milliseconds, slowest first.
            double[] lows = [.. browse.Zip(browse.Skip(1), (a, b) => (b - a) * 1000.0 / _frequency).Where(ms => ms > 0 && double.IsFinite(ms)).OrderDescending()];
            var present = browse.Zip(browse.Skip(1), (a, b) => (Next: b, Ms: (b - a) * 1000.0 / _frequency))
                .Where(frame => frame.Next >= end - _frequency && frame.Ms > 0 && double.IsFinite(frame.Ms))
                .ToArray();
            // At least one interval. For example, 250 intervals give 3, and the average of the 3
            // slowest intervals is turned back into frames per second.
            var onePercentCount = (int)Math.Ceiling(lows.Length * 0.01);
            info.Apps.Add(new GameFrameRate
            {
                ProcessId = entry.Key.Pid,
                SwapChain = entry.Key.Swap.ToString("X16"),
                Runtime = entry.Key.Runtime,
                FramesPerSecond = count,
                FrameTimeMs = present.Length == 0 ? null : present.Average(frame => frame.Ms),
                OnePercentLow = lows.Length < 100 ? null : 1000.0 / lows.Take(onePercentCount).Average(),
                LowSamples = lows.Length,
                LowWindowSeconds = browse.Length > 1 ? (double)(browse[^1] - browse[0]) / _frequency : 0,
                LastPresentQpc = browse[^1]
            });
        }
        // Keeps one entry per process. Runtimes other than "Windows graphics" come first (false
        // sorts before true), then the highest count, then the swap chain by ordinal order.
        info.Apps = [.. info.Apps.GroupBy(app => app.ProcessId).Select(group => group
            .OrderBy(app => app.Runtime == "Windows graphics")
            .ThenByDescending(app => app.FramesPerSecond)
            .ThenBy(app => app.SwapChain, StringComparer.Ordinal)
            .First())];
        return info;
    }
}
