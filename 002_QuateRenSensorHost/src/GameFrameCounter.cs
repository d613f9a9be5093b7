/*
 * Counts presented frames per process by running a private real-time ETW session on the DXGI,
 * Direct3D 9 and DxgKrnl providers. When elevated, Start first stops stale sessions left by dead
 * processes of the same scope, then creates the session, enables the providers and runs
 * ProcessTrace on a background thread whose callback decodes each EVENT_RECORD into one of two
 * GameFrameTracker instances. The host polls Read, which restarts a failed or ended session no
 * more than once per 15 seconds. Read then checks the session's loss counters, merges the
 * user-mode and kernel readings and keeps only apps whose live process matches a recorded start
 * time. The trackers and the process-start map are shared between the pump thread and Read, and
 * every access to them is made under _gate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace QuateRen.SensorHost;

internal sealed class GameFrameCounter : IDisposable
{
    /// <summary>
    /// Signature of the event-record callback handed to OpenTraceW. The delegate instance is stored
    /// in _callback so the native function pointer stays valid while the trace is open.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void EventCallback(IntPtr record);
    /// <summary>
    /// Mode bits written into LogFileMode when a session is started;
    /// IsIndependentRealTimeSessionMode tests for both bits.
    /// </summary>
    internal const uint RealTimeSessionMode = 0x08000100;
    internal string SessionName => _name;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int StartTraceW(out ulong handle, string name, IntPtr properties);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int ControlTraceW(ulong handle, string name, IntPtr properties, uint code);
    [DllImport("advapi32.dll")]
    private static extern int EnableTraceEx2(ulong handle, ref Guid provider, uint code, byte level, ulong any, ulong all, uint timeout, IntPtr parameters);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern ulong OpenTraceW(IntPtr logfile);
    [DllImport("advapi32.dll")]
    private static extern int ProcessTrace(ulong[] handles, uint count, IntPtr start, IntPtr end);
    [DllImport("advapi32.dll")]
    private static extern int CloseTrace(ulong handle);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint QueryAllTracesW([In, Out] IntPtr[] properties, uint count, out uint written);

    private const string NamePrefix = "QuateRenGameFrames_";
    /// <summary>
    /// Keyword masks passed as the match-any keywords to EnableTraceEx2; the user-mode providers
    /// use RuntimeKeywords by default.
    /// </summary>
    private const ulong RuntimeKeywords = 0x8000000000000002UL;
    private const ulong KernelKeywords = 0x4000000008000001UL;

    private readonly string _name;
    private readonly EventCallback _callback;
    /// <summary>
    /// Zero means no session is open. ulong.MaxValue means no trace is open, and it is also the
    /// value OpenTraceW returns on failure. Close puts both back to these values.
    /// </summary>
    private ulong _session, _trace = ulong.MaxValue;
    /// <summary>
    /// Guards both trackers and _processStarts, which the pump thread's callback and Read use
    /// concurrently.
    /// </summary>
    private readonly object _gate = new();
    private readonly GameFrameTracker _frames = new(Stopwatch.Frequency, Stopwatch.GetTimestamp());
    private readonly GameFrameTracker _kernelFrames = new(Stopwatch.Frequency, Stopwatch.GetTimestamp());
    /// <summary>
    /// Per pid, the process start time last bound to that pid and when it was last seen. Read
    /// prunes entries not seen for 65 seconds.
    /// </summary>
    private readonly Dictionary<uint, (DateTime Started, DateTime Seen)> _processStarts = new();
    private Thread? _pump;
    /// <summary>
    /// Volatile because the pump thread writes it when ProcessTrace returns, while Read tests it on
    /// the caller's thread.
    /// </summary>
    private volatile string? _failure;
    private volatile bool _disposed;
    /// <summary>
    /// Last observed sum of the session's loss counters; a change marks a gap in both trackers.
    /// </summary>
    private uint _lost;
    /// <summary>
    /// Set only for elevated counters, so a non-elevated counter never retries in Read.
    /// </summary>
    private bool _recoverable;
    private DateTime _retryAt;

    private GameFrameCounter(string scope)
    {
        // The format is prefix, scope, pid and a 32-hex-digit guid, for example
        // "QuateRenGameFrames_s_1234_<32 hex>". IsAbandoned parses exactly this shape, so the
        // two must change together.
        _name = NamePrefix + scope + "_" + Environment.ProcessId + "_" + Guid.NewGuid().ToString("N");
        _callback = OnEvent;
    }
    /// <summary>
    /// A counter is always returned, even on failure, so callers can keep calling Read and get an
    /// "unavailable" reading with a reason. After a failed first open, Read retries 15 seconds
    /// later.
    /// </summary>
    internal static GameFrameCounter Start(bool elevated, string scope)
    {
        var c = new GameFrameCounter(scope);
        if (!elevated)
        {
            c._failure = "Game FPS needs CCO's enhanced sensor bridge (administrator).";
            return c;
        }
        c._recoverable = true;
        // Cleanup of stale sessions is best effort; any failure there must not keep this counter
        // from starting.
        try { StopAbandoned(scope); }
        catch (Exception) { }
        try { c.Open(); }
        catch (Exception error) when(error is not OutOfMemoryException)
        {
            c._failure = "Windows could not start CCO game-frame counting: " + error.Message;
            // Close releases whatever part of the session StartTraceW or OpenTraceW created before
            // the exception.
            c.Close();
            c._retryAt = DateTime.UtcNow.AddSeconds(15);
        }
        return c;
    }

    internal GameFramesInfo Read()
    {
        // Retry only when the session failed or its pump thread has exited and the 15-second
        // back-off has passed. _retryAt moves ahead before the attempt, so a failed retry also
        // waits 15 seconds.
        if (!_disposed && _recoverable && (_failure is not null || _pump is { IsAlive: false })
            && DateTime.UtcNow >= _retryAt)
        {
            _retryAt = DateTime.UtcNow.AddSeconds(15);
            Close();
            // Reopening waits until the old pump has left ProcessTrace. If it is still running
            // after 2 seconds, this poll skips the reopen and the next eligible poll tries again.
            if (_pump is null || _pump.Join(TimeSpan.FromSeconds(2)))
            {
                // _lost is reset because the new session's loss counters are compared from a fresh
                // start.
                try { _failure = null; _lost = 0; Open(); }
                catch (Exception error) when(error is not OutOfMemoryException)
                {
                    _failure = "Windows could not restart CCO game-frame counting: " + error.Message;
                    Close();
                }
            }
        }
        if (_disposed || _failure is not null || _pump is { IsAlive: false })
            return new GameFramesInfo { State = "unavailable", Reason = _failure ?? "Game-frame counting stopped." };
        long now = Stopwatch.GetTimestamp();
        var properties = Properties();
        try
        {
            // Control code 0 queries the live session into properties. This confirms the session
            // still exists and fills in its counters.
            int code = ControlTraceW(_session, _name, properties, 0);
            if (code != 0)
            {
                _failure = "Windows could not verify the game-frame session (" + code + ").";
                _retryAt = DateTime.UtcNow.AddSeconds(15);
                return new GameFramesInfo { State = "unavailable", Reason = _failure };
            }
            // The sum of the EventsLost and RealTimeBuffersLost fields of EVENT_TRACE_PROPERTIES.
            // Any change since the last poll means events were dropped, so both trackers record a
            // gap at now.
            var lost = unchecked((uint)(Marshal.ReadInt32(properties, 88) + Marshal.ReadInt32(properties, 100)));
            lock (_gate)
            {
                if (lost != _lost) { _frames.Gap(now); _kernelFrames.Gap(now); _lost = lost; }
                var reading = _frames.Read(now, DateTime.UtcNow);
                reading = CombineKernelReadings(reading, _kernelFrames.Read(now, DateTime.UtcNow));
                // IdentifyProcess filters the list and also fills in names. It can remove a pid's
                // history from both trackers as a side effect.
                reading.Apps = reading.Apps.Where(IdentifyProcess).ToList();
                foreach (var pid in _processStarts.Where(p => DateTime.UtcNow - p.Value.Seen > TimeSpan.FromSeconds(65)).Select(p => p.Key).ToArray())
                    _processStarts.Remove(pid);
                return reading;
            }
        }
        finally { Marshal.FreeHGlobal(properties); }
    }
    /// <summary>
    /// Keeps an app only when its pid belongs to a running process whose start time matches the one
    /// bound on an earlier poll. A process that has exited or cannot be opened is dropped from both
    /// trackers.
    /// </summary>
    private bool IdentifyProcess(GameFrameRate app)
    {
        try
        {
            using var process = Process.GetProcessById(unchecked((int)app.ProcessId));
            if (process.HasExited)
            {
                _frames.RemoveProcess(app.ProcessId);
                _kernelFrames.RemoveProcess(app.ProcessId);
                return false;
            }
            var started = process.StartTime.ToUniversalTime();
            // A pid seen for the first time, or reused by a new process, fails here. That app is
            // hidden for this poll and shown from the next poll on.
            if (!BindProcessGeneration(_frames, _processStarts, app.ProcessId, started, DateTime.UtcNow))
            {
                _kernelFrames.RemoveProcess(app.ProcessId);
                return false;
            }
            app.Name = process.ProcessName + ".exe";
            app.ProcessStartedAtUtc = started.ToString("O");
            return true;
        }
        catch (Exception error) when(error is not OutOfMemoryException)
        {
            _frames.RemoveProcess(app.ProcessId);
            _kernelFrames.RemoveProcess(app.ProcessId);
            return false;
        }
    }

    /// <summary>
    /// Binds a pid to a process start time so frames from a reused pid are not credited to the new
    /// process. For example, on the first poll for pid 1234 started at T there is no entry, so its
    /// frames are cleared, (T, now) is stored, and false is returned. On the next poll T matches,
    /// only Seen is updated, and true is returned. If pid 1234 later shows a different start time,
    /// the frames are cleared again.
    /// </summary>
    internal static bool BindProcessGeneration(
        GameFrameTracker frames,
        IDictionary<uint, (DateTime Started, DateTime Seen)> starts,
        uint pid,
        DateTime started,
        DateTime now)
    {
        bool matched = starts.TryGetValue(pid, out var known) && known.Started == started;
        if (!matched) frames.RemoveProcess(pid);
        starts[pid] = (started, now);
        return matched;
    }

    private IntPtr Properties()
    {
        return CreateSessionProperties(_name, start: false);
    }
    /// <summary>
    /// Matches only names of the shape built in the constructor for the given scope whose pid no
    /// longer runs. A name from another scope, with extra or missing underscore-separated parts, a
    /// non-numeric or signed pid, or a live pid is left alone.
    /// </summary>
    internal static bool IsAbandoned(string sessionName, string scope, Func<int, bool> processExists)
    {
        string prefix = NamePrefix + scope + "_";
        if (!sessionName.StartsWith(prefix, StringComparison.Ordinal)) return false;
        string[] parts = sessionName[prefix.Length..].Split('_');
        return parts.Length == 2 && parts[1].Length == 32
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int pid) && pid > 0
            && !processExists(pid);
    }

    private static bool ProcessExists(int id)
    {
        // GetProcessById throws ArgumentException when no process has that id. Any other exception
        // keeps the session as if its owner were alive.
        try { using var process = Process.GetProcessById(id); return true; }
        catch (ArgumentException) { return false; }
        catch (Exception) { return true; } // Access races are inconclusive.
    }

    /// <summary>
    /// Lists up to 256 ETW sessions and stops those that IsAbandoned reports as left over by this
    /// scope. Each buffer is a zeroed 4096-byte EVENT_TRACE_PROPERTIES with room for the logger
    /// name at offset 120.
    /// </summary>
    private static void StopAbandoned(string scope)
    {
        var buffers = new IntPtr[256];
        try
        {
            for (int i = 0; i < buffers.Length; i++)
            {
                buffers[i] = Marshal.AllocHGlobal(4096);
                Clear(buffers[i], 4096);
                Marshal.WriteInt32(buffers[i], 0, 4096);
                Marshal.WriteInt32(buffers[i], 116, 120);
            }
            // An error, or a count larger than the buffers supplied, abandons the cleanup without
            // stopping anything.
            if (QueryAllTracesW(buffers, 256, out var count) != 0 || count > 256) return;
            for (int i = 0; i < unchecked((int)count); i++)
            {
                int offset = Marshal.ReadInt32(buffers[i], 116);
                // The name offset must lie inside the 4096-byte buffer, past the fixed 120-byte
                // header, with room for at least one UTF-16 character.
                if (offset >= 120 && offset < 4094)
                {
                    // Reads at most the characters left in the buffer, then cuts at the first NUL.
                    string name = Marshal.PtrToStringUni(buffers[i] + offset, (4096 - offset) / 2)?.Split('\0')[0] ?? "";
                    if (IsAbandoned(name, scope, ProcessExists))
                    {
                        var target = CreateSessionProperties(name, false);
                        // Control code 1 stops the session by name. The result is ignored so one
                        // failure does not stop the rest of the cleanup.
                        try { ControlTraceW(0, name, target, 1); }
                        finally { Marshal.FreeHGlobal(target); }
                    }
                }
            }
        }
        finally { foreach (var buffer in buffers) if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// True only when both bits are set; for example, 0x00000100 alone gives false.
    /// </summary>
    internal static bool IsIndependentRealTimeSessionMode(uint mode)
        => (mode & RealTimeSessionMode) == RealTimeSessionMode;

    /// <summary>
    /// Allocates an EVENT_TRACE_PROPERTIES block with the logger name slot right after the 120-byte
    /// struct. A 40-character name needs 120 + 41 * 2 = 202 bytes. The caller owns the block and
    /// must free it with FreeHGlobal.
    /// </summary>
    internal static IntPtr CreateSessionProperties(string name, bool start)
    {
        int size = 120 + (name.Length + 1) * 2;
        var p = Marshal.AllocHGlobal(size);
        Clear(p, size);
        Marshal.WriteInt32(p, 0, size);
        Marshal.WriteInt32(p, 116, 120);
        // Session settings are only needed by StartTraceW. The query and stop calls only need the
        // size and the name offset.
        if (start)
        {
            const int QpcClock = 1, TracedGuid = 0x00020000, BufferSizeKb = 64, MinimumBuffers = 4,
                Independent = unchecked((int)RealTimeSessionMode), FlushSeconds = 1;
            Marshal.WriteInt32(p, 40, QpcClock);
            Marshal.WriteInt32(p, 44, TracedGuid);
            Marshal.WriteInt32(p, 48, BufferSizeKb);
            Marshal.WriteInt32(p, 52, MinimumBuffers);
            // MaximumBuffers.
            Marshal.WriteInt32(p, 56, 16);
            Marshal.WriteInt32(p, 64, Independent);
            Marshal.WriteInt32(p, 68, FlushSeconds);
        }
        return p;
    }

    private void Open()
    {
        // The session must exist before the providers can be enabled on it, and the providers are
        // enabled before OpenTraceW starts delivering events.
        var properties = CreateSessionProperties(_name, start: true);
        try
        {
            int result = StartTraceW(out _session, _name, properties);
            if (result != 0) throw new InvalidOperationException("StartTrace (" + result + ")");
        }
        finally { Marshal.FreeHGlobal(properties); }
        lock (_gate)
        {
            // The user-mode trackers get the three graphics APIs and the kernel tracker gets
            // DxgKrnl. If any Enable throws, Open fails and its caller closes the session.
            PrepareFrameWindow(_frames, Stopwatch.GetTimestamp, () =>
            {
                Enable(Dxgi, [42, 43, 55, 56], RuntimeKeywords);
                Enable(D3d9, [1, 2]);
                Enable(DxgKrnl, [184], KernelKeywords);
            }, _kernelFrames);
        }
        const int ProcessTraceModeRealtime = 0x00000100, ProcessTraceModeEventRecord = 0x10000000,
            ProcessTraceModeRawTimestamp = 0x00001000;
        // The pointer comes from the delegate stored in _callback, which lives as long as this
        // instance.
        var callback = Marshal.GetFunctionPointerForDelegate(_callback);
        // An EVENT_TRACE_LOGFILEW laid out for 64-bit pointers: the logger name goes at offset 8,
        // the mode at 28 and the event-record callback at 424.
        var openPointer = Marshal.AllocHGlobal(448);
        var nameHandle = Marshal.StringToHGlobalUni(_name);
        try
        {
            Clear(openPointer, 448);
            Marshal.WriteIntPtr(openPointer, 8, nameHandle);
            // Event-record mode makes the callback receive EVENT_RECORD pointers, and DecodeEvent
            // reads fields at those offsets. The trackers work in Stopwatch ticks, so the
            // raw-timestamp mode keeps ETW from converting the session's QPC timestamps.
            Marshal.WriteInt32(openPointer, 28, ProcessTraceModeRealtime | ProcessTraceModeEventRecord | ProcessTraceModeRawTimestamp);
            Marshal.WriteIntPtr(openPointer, 424, callback);
            _trace = OpenTraceW(openPointer);
            if (_trace == ulong.MaxValue) throw new InvalidOperationException("OpenTrace (" + Marshal.GetLastPInvokeError() + ")");
        }
        finally { Marshal.FreeHGlobal(openPointer); Marshal.FreeHGlobal(nameHandle); }
        ulong openedTrace = _trace; // Never read a maybe-torn/disposed handle.
        // ProcessTrace blocks until the trace is closed or fails. A return that was not caused by
        // Dispose is recorded as a failure, and Read can then retry it.
        _pump = new Thread(() => { int result = ProcessTrace(new[] { openedTrace }, 1, IntPtr.Zero, IntPtr.Zero);
            if (!_disposed) { _retryAt = DateTime.UtcNow.AddSeconds(15); _failure = "Windows game-frame trace ended (" + result + ")."; } })
                { IsBackground = true, Name = "CCO game frames" };
        _pump.Start();
    }

    /// <summary>
    /// Resets the trackers to the instant before the providers are enabled, and starts counting
    /// complete windows from the instant after. The time spent enabling is bracketed between the
    /// two timestamps. The fallback tracker gets the same two instants, so both readings share a
    /// window origin.
    /// </summary>
    internal static void PrepareFrameWindow(GameFrameTracker frames, Func<long> clock, Action enableProviders, GameFrameTracker? fallback = null)
    {
        long enableStarted = clock();
        frames.Reset(enableStarted);
        fallback?.Reset(enableStarted);
        enableProviders();
        long enabledAt = clock();
        frames.BeginCompleteWindows(enabledAt);
        fallback?.BeginCompleteWindows(enabledAt);
    }

    /// <summary>
    /// Enables one provider at verbose level with an event-ID filter, so only the listed event ids
    /// reach the session. The filter is an EVENT_FILTER_EVENT_ID with FilterIn set, and an
    /// EVENT_FILTER_DESCRIPTOR in version-2 ENABLE_TRACE_PARAMETERS points to it. All three buffers
    /// are freed after the call returns.
    /// </summary>
    private void Enable(Guid provider, ushort[] ids, ulong keywords = RuntimeKeywords)
    {
        const byte Level = 5, FilterIn = 1; const int FilterCount = 1; const uint EnableTrace = 1;
        var filter = Marshal.AllocHGlobal(4 + 2 * ids.Length); var descriptor = Marshal.AllocHGlobal(16); var parameters = Marshal.AllocHGlobal(48);
        try
        {
            Clear(filter, 4 + 2 * ids.Length);
            Marshal.WriteByte(filter, 0, FilterIn); Marshal.WriteInt16(filter, 2, (short)ids.Length);
            for (int index = 0; index < ids.Length; index++) Marshal.WriteInt16(filter, 4 + index * 2, (short)ids[index]);
            Clear(descriptor, 16);
            Marshal.WriteInt64(descriptor, 0, filter.ToInt64()); Marshal.WriteInt32(descriptor, 8, 4 + 2 * ids.Length); Marshal.WriteInt32(descriptor, 12, unchecked((int)0x80000200));
            Clear(parameters, 48);
            Marshal.WriteInt32(parameters, 0, 2); Marshal.WriteIntPtr(parameters, 32, descriptor); Marshal.WriteInt32(parameters, 40, FilterCount);
            int result = EnableTraceEx2(_session, ref provider, EnableTrace, Level, keywords, 0, 0, parameters);
            if (result != 0) throw new InvalidOperationException("Enable graphics provider (" + result + ")");
        }
        finally { Marshal.FreeHGlobal(parameters); Marshal.FreeHGlobal(descriptor); Marshal.FreeHGlobal(filter); }
    }

    /// <summary>
    /// Runs on the pump thread for every event. Events from DxgKrnl go to the kernel tracker and
    /// all others go to the user-mode tracker. A decode failure marks a gap in both trackers
    /// instead of ending ProcessTrace.
    /// </summary>
    private void OnEvent(IntPtr record)
    {
        try
        {
            lock (_gate) DecodeEvent(
                record,
                Marshal.PtrToStructure<Guid>(record + 24) == DxgKrnl ? _kernelFrames : _frames,
                Stopwatch.GetTimestamp());
        }
        catch (Exception error) when(error is not OutOfMemoryException)
        {
            lock (_gate) { _frames.Gap(Stopwatch.GetTimestamp()); _kernelFrames.Gap(Stopwatch.GetTimestamp()); }
        }
    }

    /// <summary>
    /// Uses the user-mode reading when both readings are live and adds kernel apps only for pids it
    /// lacks. For example, user-mode pids {10} and kernel pids {10, 20} give pid 10 from user mode
    /// plus pid 20 from the kernel. If only one reading is live, that whole reading is returned.
    /// </summary>
    internal static GameFramesInfo CombineKernelReadings(GameFramesInfo primary, GameFramesInfo kernel)
    {
        if (kernel.State != "live") return primary;
        if (primary.State != "live") return kernel;
        var primaryPids = primary.Apps.Select(app => app.ProcessId).ToHashSet();
        primary.Apps.AddRange(kernel.Apps.Where(app => !primaryPids.Contains(app.ProcessId)));
        return primary;
    }

    /// <summary>
    /// DXGI ids 42 and 55 are treated as present starts and 43 and 56 as stops; Direct3D 9 uses 1
    /// and 2. Other events from these providers are ignored without a gap.
    /// </summary>
    internal static void DecodeEvent(IntPtr record, GameFrameTracker frames, long arrival)
    {
        var provider = Marshal.PtrToStructure<Guid>(record + 24);
        if (provider == DxgKrnl) { DecodeKernelPresent(record, frames, arrival); return; }
        if (provider != Dxgi && provider != D3d9) return;
        ushort id = unchecked((ushort)Marshal.ReadInt16(record, 40));
        bool start = provider == Dxgi ? id is 42 or 55 : id == 1;
        bool stop = provider == Dxgi ? id is 43 or 56 : id == 2;
        if (!start && !stop) return;
        var values = Marshal.ReadIntPtr(record, 96);
        int length = unchecked((ushort)Marshal.ReadInt16(record, 86));
        ushort flags = unchecked((ushort)Marshal.ReadInt16(record, 4));
        // Header flag 0x20 marks a 32-bit event, so payload pointers are 4 bytes; otherwise they
        // are 8.
        int pointer = (flags & 0x20) != 0 ? 4 : 8;
        // An event is treated as a gap when both pointer-size flags are set, its version is not 0,
        // or it has no payload. It is also a gap when the payload is too short: a 64-bit start
        // needs 12 bytes (pointer plus flags) and a stop needs 4.
        if ((flags & 0x60) == 0x60 || Marshal.ReadByte(record, 42) != 0 || values == IntPtr.Zero || length < (start ? pointer + 4 : 4))
        { frames.Gap(arrival); return; }
        uint processId = unchecked((uint)Marshal.ReadInt32(record, 12));
        uint threadId = unchecked((uint)Marshal.ReadInt32(record, 8));
        long timestamp = Marshal.ReadInt64(record, 16);
        var runtime = provider == Dxgi ? "DXGI" : "D3D9";
        if (start)
        {
            // The start payload holds a pointer-sized swap-chain value followed by a 32-bit flags
            // word. Bit 0 of that word is passed on for DXGI only.
            ulong swapChain = pointer == 8 ? unchecked((ulong)Marshal.ReadInt64(values)) : unchecked((uint)Marshal.ReadInt32(values));
            uint flip = unchecked((uint)Marshal.ReadInt32(values, pointer));
            frames.Start(processId, threadId, runtime, swapChain, timestamp, provider == Dxgi && (flip & 1) != 0);
        }
        else frames.Stop(processId, threadId, runtime, timestamp, unchecked((uint)Marshal.ReadInt32(values)), arrival);
    }

    /// <summary>
    /// Turns each successful DxgKrnl event 184 into a start and stop at the same timestamp, using
    /// the frame id as the swap-chain key. Version 1 is required, and the payload must be at least
    /// 20 + 3 * pointer bytes: 44 on 64-bit, 32 on 32-bit.
    /// </summary>
    internal static void DecodeKernelPresent(IntPtr record, GameFrameTracker frames, long arrival)
    {
        if (unchecked((ushort)Marshal.ReadInt16(record, 40)) != 184) return;
        ushort flags = unchecked((ushort)Marshal.ReadInt16(record, 4));
        int pointer = (flags & 0x20) != 0 ? 4 : 8, length = unchecked((ushort)Marshal.ReadInt16(record, 86));
        var values = Marshal.ReadIntPtr(record, 96);
        if ((flags & 0x60) == 0x60 || Marshal.ReadByte(record, 42) != 1 || values == IntPtr.Zero || length < 20 + 3 * pointer)
        { frames.Gap(arrival); return; }
        uint status = unchecked((uint)Marshal.ReadInt32(values, 16 + pointer));
        ulong frameId = pointer == 4 ? unchecked((uint)Marshal.ReadInt32(values, 4)) : unchecked((ulong)Marshal.ReadInt64(values, 4));
        uint processId = unchecked((uint)Marshal.ReadInt32(record, 12)), threadId = unchecked((uint)Marshal.ReadInt32(record, 8));
        long dxgTimestamp = Marshal.ReadInt64(record, 16);
        // A nonzero status or a zero frame id is skipped silently, not treated as a gap.
        if (status != 0 || frameId == 0) return;
        frames.Start(processId, threadId, "Windows graphics", frameId, dxgTimestamp, false);
        frames.Stop(processId, threadId, "Windows graphics", dxgTimestamp, status, arrival);
    }

    /// <summary>
    /// Closing the trace first makes ProcessTrace return, then control code 1 stops the session.
    /// Both handles go back to their empty values, so calling Close again does nothing.
    /// </summary>
    private void Close()
    {
        if (_trace != ulong.MaxValue) { CloseTrace(_trace); _trace = ulong.MaxValue; }
        if (_session != 0) { var properties = Properties(); try { ControlTraceW(_session, _name, properties, 1); } finally { Marshal.FreeHGlobal(properties); _session = 0; } }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before Close, so the pump thread sees it when ProcessTrace returns and records no
        // failure.
        _disposed = true;
        Close();
        _pump?.Join(TimeSpan.FromSeconds(2));
        // Keeps the callback delegate reachable until the pump has had its chance to stop.
        GC.KeepAlive(_callback);
    }

    private static void Clear(IntPtr p, int size)
    {
        for (int i = 0; i < size; i++) Marshal.WriteByte(p, i, 0);
    }

    private static readonly Guid Dxgi = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
    private static readonly Guid D3d9 = new("783ACA0A-790E-4D7F-8451-AA850511C6B9");
    // Microsoft-Windows-DxgKrnl provider.
    private static readonly Guid DxgKrnl = new("802EC45A-1E99-4B83-9920-87C98277BA9D");
}

/// <summary>
/// JSON reading returned by Read. It holds the state string (CombineKernelReadings treats "live" as
/// usable, and Read reports "unavailable" with a Reason) and the list of per-app rates.
/// </summary>
public sealed class GameFramesInfo
{
    [System.Text.Json.Serialization.JsonPropertyName("state")] public string State { get; set; } = "starting";
    [System.Text.Json.Serialization.JsonPropertyName("source")] public string Source { get; set; } = "CCO Windows runtime presents";
    [System.Text.Json.Serialization.JsonPropertyName("scope")] public string Scope { get; set; } =
        "Successful DXGI / Direct3D9 and Windows graphics presents, including Vulkan/OpenGL driver paths; not game-engine FPS; generated frames are not classified separately";
    [System.Text.Json.Serialization.JsonPropertyName("windowSeconds")] public double WindowSeconds { get; set; } = 1;
    [System.Text.Json.Serialization.JsonPropertyName("settleSeconds")] public double SettleSeconds { get; set; } = 4;
    [System.Text.Json.Serialization.JsonPropertyName("binEndUtc")] public string? BinEndUtc { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("binEndQpc")] public long BinEndQpc { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("qpcFrequency")] public long QpcFrequency { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("lateEvents")] public long LateEvents { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("rejectedEvents")] public long RejectedEvents { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("reason")] public string? Reason { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("apps")] public List<GameFrameRate> Apps { get; set; } = new();
}

/// <summary>
/// Per-swap-chain rate reported to the host. IdentifyProcess fills Name and ProcessStartedAtUtc,
/// the latter in round-trip "O" format.
/// </summary>
public sealed class GameFrameRate
{
    [System.Text.Json.Serialization.JsonPropertyName("processId")] public uint ProcessId { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("name")] public string? Name { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("processStartedAtUtc")] public string? ProcessStartedAtUtc { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("swapChain")] public string SwapChain { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("runtime")] public string Runtime { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("framesPerSecond")] public double FramesPerSecond { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("lastPresentQpc")] public long LastPresentQpc { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("frameTimeMs")] public double? FrameTimeMs { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("onePercentLow")] public double? OnePercentLow { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("lowSamples")] public int LowSamples { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("lowWindowSeconds")] public double LowWindowSeconds { get; set; }
}
