/*
 * Runs a real-time ETW session on the dxgkrnl provider, filtered to three event IDs, and turns its
 * flip events into one-second per-monitor frame counts. Open stops any leftover session with the
 * same name, starts the session, enables the provider, resets the bins, opens a consumer and
 * starts a background pump thread whose ProcessTrace call invokes OnEvent for each record. OnEvent
 * adds flips to DisplayFrameBins and records adapter LUIDs, while Read publishes bins, retries a
 * failed or dead pump, and converts the result to DisplayFramesInfo. _gate guards _bins,
 * _adapterLuids and the pump's writes to _failure across the pump and reader threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace QuateRen.SensorHost;

/// <summary>
/// Counts display flips per monitor from the dxgkrnl ETW provider and publishes them in
/// one-second bins.
/// </summary>
internal sealed class DisplayFrameCounter : IDisposable
{
    public const string HostSessionPrefix = "QuateRenDisplayFrames_";
    public const string ProbeSessionName = "QuateRenDisplayFramesProbe";

    /// <summary>
    /// OnEvent counts 116 and 259 as flips and uses 110 only to map adapters; EnableProvider
    /// filters the provider to exactly these three.
    /// </summary>
    internal const ushort EventMmioFlip = 116;
    internal const ushort EventMmioFlipMpo = 259;
    internal const ushort EventDpiReportAdapter = 110;

    internal const string StartingReason =
        "Screen frame counts start a few seconds after the sensor bridge starts.";

    /// <summary>
    /// Used both to enable the provider and to drop records from any other provider in OnEvent.
    /// </summary>
    private static readonly Guid DxgKrnl = new("802EC45A-1E99-4B83-9920-87C98277BA9D");
    /// <summary>
    /// Minimum gap between restart attempts that Read triggers.
    /// </summary>
    private static readonly TimeSpan RestartBackoff = TimeSpan.FromSeconds(30);
    private readonly DisplayFrameBins _bins;
    /// <summary>
    /// Source of unique sequences for flips whose payload carries none; see OnEvent.
    /// </summary>
    private long _anonymousSeq;
    /// <summary>
    /// Held in a field so the delegate whose function pointer is handed to OpenTraceW stays alive
    /// while ProcessTrace keeps calling it.
    /// </summary>
    private readonly EventRecordCallback _callback;
    /// <summary>
    /// Controller handle from StartTraceW; 0 means no session, which Close checks.
    /// </summary>
    private ulong _session;
    private Thread? _pump;
    private readonly object _gate = new();
    /// <summary>
    /// Non-null makes Read report "unavailable"; set by Start, TryRestart or the pump thread.
    /// </summary>
    private string? _failure;
    private bool _disposed;
    private bool _elevated;
    /// <summary>
    /// MinValue lets the first retry run at once.
    /// </summary>
    private DateTime _nextRestartUtc = DateTime.MinValue;
    private readonly string SessionName;

    /// <summary>
    /// Byte sizes of EVENT_TRACE_PROPERTIES and EVENT_TRACE_LOGFILE as this code lays them out on
    /// x64.
    /// </summary>
    private const int PropertiesSize = 120;
    private const int LogfileSize = 448;
    private const int WnodeFlagTracedGuid = 0x00020000;
    private const int EventTraceRealTimeMode = 0x00000100;
    private const int ProcessTraceModeRealTime = 0x00000100;
    private const int ProcessTraceModeEventRecord = 0x10000000;
    private const int ProcessTraceModeRawTimestamp = 0x00001000;
    private const uint EventTraceControlStop = 1;
    private const uint EventControlCodeEnableProvider = 1;
    private const uint EventControlCodeCaptureState = 2;
    private const byte TraceLevelInformation = 4;
    private const ulong KeywordBase = 0x1;
    private const int EventFilterTypeEventId = unchecked((int)0x80000200); // EVENT_FILTER_TYPE_EVENT_ID
    private const ushort EventHeaderFlag32BitHeader = 0x0020;
    private const ulong InvalidTrace = ulong.MaxValue;
    /// <summary>
    /// Consumer handle from OpenTraceW; InvalidTrace is both its failure value and the "not open"
    /// marker.
    /// </summary>
    private ulong _trace = InvalidTrace;
    /// <summary>
    /// Maps the first pointer-sized payload field of flip events to the adapter LUID reported by
    /// event 110.
    /// </summary>
    private readonly Dictionary<ulong, ulong> _adapterLuids = new();

    private DisplayFrameCounter(string sessionName)
    {
        SessionName = sessionName;
        _callback = OnEvent;
        // One timestamp sample is used for both the aligned origin and the start, so the bins and
        // the UtcNow pairing share one instant.
        var now = Stopwatch.GetTimestamp();
        _bins = new DisplayFrameBins(
            Stopwatch.Frequency,
            DisplayFrameBins.AlignedOrigin(now, DateTime.UtcNow, Stopwatch.Frequency),
            now,
            4.0,
            16);
    }

    /// <summary>
    /// Without elevation no session is opened and, since _elevated stays false, Read never retries.
    /// </summary>
    public static DisplayFrameCounter Start(bool elevated, string sessionName)
    {
        var counter = new DisplayFrameCounter(sessionName) { _elevated = elevated };
        if (!elevated)
        {
            counter._failure = "Per-monitor frame counts need the enhanced sensor bridge (administrator).";
            return counter;
        }

        try
        {
            counter.Open();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Counting is optional; a failed ETW session must not take the sensor bridge down.
            counter._failure = $"Windows did not start display frame counting: {e.Message}";
            // Releases whatever Open managed to create before it threw.
            counter.Close();
        }

        return counter;
    }

    public DisplayFramesInfo Read()
    {
        // Retries when a status was recorded or the pump thread has ended; TryRestart itself
        // enforces the backoff.
        if (_elevated && !_disposed && (_failure is not null || _pump is { IsAlive: false }))
        {
            TryRestart();
        }

        if (_failure is not null)
        {
            return new DisplayFramesInfo { State = "unavailable", Reason = _failure };
        }

        // A pump that exited without reporting a status must not be served as a frozen live count.
        var dead = _pump;
        // Checked after TryRestart, so a freshly started pump counts as alive.
        if (dead is { IsAlive: false })
        {
            return new DisplayFramesInfo { State = "unavailable", Reason = "Display frame counting stopped; retrying." };
        }

        var now = Stopwatch.GetTimestamp();
        var nowUtc = DateTime.UtcNow;
        DisplayFrameBins.Publication? publication;
        Dictionary<ulong, ulong> luids;
        long lateEvents;
        // The LUID map is copied under the lock so Aggregate can run outside it while OnEvent
        // keeps adding entries.
        lock (_gate)
        {
            publication = _bins.Publish(now);
            luids = new Dictionary<ulong, ulong>(_adapterLuids);
            lateEvents = _bins.LateEvents;
        }

        return ToInfo(
            publication,
            luids,
            now,
            nowUtc,
            _bins.Frequency,
            _bins.SettleSeconds,
            lateEvents);
    }

    /// <summary>
    /// Maps QPC bin starts to UTC text by offset from nowUtc; with frequency 10,000,000 and nowQpc
    /// - qpc = 25,000,000 it subtracts 25,000,000 ticks, i.e. 2.5 s.
    /// </summary>
    internal static DisplayFramesInfo ToInfo(
        DisplayFrameBins.Publication? publication,
        IReadOnlyDictionary<ulong, ulong> luids,
        long nowQpc,
        DateTime nowUtc,
        long frequency,
        double settleSeconds,
        long lateEvents)
    {
        // DXGK events live on a high clock; each bin boundary is mapped onto wall-clock time
        // before being published.
        string QpcToUtcText(long qpc) => nowUtc
            .AddTicks(-(long)Math.Round((nowQpc - qpc) * 10_000_000.0 / frequency))
            .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        DisplayFrameBin ToDisplayFrameBin(DisplayFrameBins.Bin b) => new DisplayFrameBin
        {
            BinSequence = b.Index,
            BinStartUtc = QpcToUtcText(b.StartQpc),
            Displays = Aggregate(b.Counts, luids)
        };
        // No publication yet means the bins have nothing to report, so "starting" is returned with
        // only the settle and late-event figures.
        if (publication is null)
        {
            return new DisplayFramesInfo
            {
                State = "starting",
                Reason = StartingReason,
                WindowSeconds = 1,
                SettleSeconds = settleSeconds,
                LateEvents = lateEvents
            };
        }

        var newest = publication.Newest;
        var info = new DisplayFramesInfo
        {
            State = "live",
            WindowSeconds = 1,
            Displays = Aggregate(newest.Counts, luids),
            BinSequence = newest.Index,
            BinStartUtc = QpcToUtcText(newest.StartQpc),
            SettleSeconds = settleSeconds,
            SkippedBins = publication.SkippedBins,
            Repeat = publication.Repeat,
            EarlierBins = publication.Earlier
                .Select(ToDisplayFrameBin)
                .ToList(),
            LateEvents = lateEvents
        };
        // Seconds become milliseconds with one decimal, e.g. 0.01234 s gives 12.3; stays null when
        // the bin has no lag value.
        info.DeliveryLagMaxMs = newest.MaxDeliveryLagSeconds is { } lag
            ? Math.Round(lag * 1000, 1)
            : null;
        return info;
    }

    /// <summary>
    /// Counts each (adapter, source, event ID) once per distinct flip submit sequence, so repeated
    /// records of the same flip resolve to one frame.
    /// </summary>
    internal static Dictionary<(ulong Luid, uint VidPn, ushort EventId), int> CountFlips(
        IEnumerable<(ulong Luid, uint VidPn, ushort EventId, ulong FlipSubmitSequence)> events) =>
        events
            .GroupBy(e => (e.Luid, e.VidPn, e.EventId))
            .ToDictionary(g => g.Key, g => g.Select(e => e.FlipSubmitSequence).Distinct().Count());

    /// <summary>Per-monitor maximum over the event IDs counted for it.</summary>
    internal static List<DisplayFrameRate> Aggregate(
        IReadOnlyDictionary<(ulong Luid, uint VidPn, ushort EventId), int> counts,
        IReadOnlyDictionary<ulong, ulong> adapterLuids) =>
        counts
            .GroupBy(kv => (kv.Key.Luid, kv.Key.VidPn))
            .Select(g => new DisplayFrameRate
            {
                AdapterLuid = adapterLuids.TryGetValue(g.Key.Luid, out var luid) ? luid.ToString("X16") : null,
                VidPnSourceId = g.Key.VidPn,
                FramesPerSecond = g.Max(kv => kv.Value)
            })
            .OrderBy(d => d.AdapterLuid).ThenBy(d => d.VidPnSourceId)
            .ToList();

    // ---------------- ETW plumbing ----------------

    private void TryRestart()
    {
        // Within the backoff the call does nothing and the previous state is left as it is.
        if (DateTime.UtcNow < _nextRestartUtc)
        {
            return;
        }

        // Set before trying, so a failing restart also waits the full 30 seconds.
        _nextRestartUtc = DateTime.UtcNow + RestartBackoff;
        try
        {
            // Old handles are released first; _failure is cleared so a successful Open lets Read
            // serve live data again.
            Close();
            _failure = null;
            Open();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _failure = $"Windows did not start display frame counting: {e.Message}";
            // Cleanup errors are swallowed so the Open error stays the reported reason.
            try { Close(); } catch (Exception cleanup) when (cleanup is not OutOfMemoryException) { }
        }
    }

    private void Open()
    {
        // A previous host or a crashed ETW client leaves the fixed session running; reusing the
        // name otherwise fails with "session already exists".
        StopSessionByName();

        // EVENT_TRACE_PROPERTIES (120 bytes on x64) followed by the session name.
        var bufferSize = PropertiesSize + (SessionName.Length + 1) * 2;
        // For the 26-character probe name the buffer is 120 + 27 * 2 = 174 bytes, leaving room for
        // the name and its terminator.
        var props = Marshal.AllocHGlobal(bufferSize);
        try
        {
            // Every field not written below must be zero.
            ZeroMemory(props, bufferSize);
            Marshal.WriteInt32(props, 0, bufferSize);                     // Wnode.BufferSize
            Marshal.WriteInt32(props, 40, 1);                             // Wnode.ClientContext = QPC
            Marshal.WriteInt32(props, 44, WnodeFlagTracedGuid);           // Wnode.Flags
            Marshal.WriteInt32(props, 48, 64);                            // BufferSize KiB
            Marshal.WriteInt32(props, 52, 4);                             // MinimumBuffers
            Marshal.WriteInt32(props, 56, 16);                            // MaximumBuffers
            Marshal.WriteInt32(props, 64, EventTraceRealTimeMode);        // LogFileMode = REAL_TIME
            Marshal.WriteInt32(props, 68, 1);                             // FlushTimer
            Marshal.WriteInt32(props, 116, PropertiesSize);               // LoggerNameOffset

            var status = StartTraceW(out _session, SessionName, props);
            if (status != 0)
            {
                // Caught by Start or TryRestart, which record the message and Close.
                throw new InvalidOperationException($"StartTrace failed ({status})");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(props);
        }

        // Needs _session from StartTraceW, so it must come after the session starts.
        EnableProvider();
        lock (_gate)
        {
            // Bins restart at the current time before the consumer begins delivering events from
            // the new session.
            _bins.Restart(Stopwatch.GetTimestamp());
        }

        var logfile = Marshal.AllocHGlobal(LogfileSize);
        var sessionNamePtr = Marshal.StringToHGlobalUni(SessionName);
        try
        {
            ZeroMemory(logfile, LogfileSize);
            // LoggerName
            Marshal.WriteIntPtr(logfile, 8, sessionNamePtr);
            // ProcessTraceModeRealTime|EventRecord|RawTimestamp.
            Marshal.WriteInt32(logfile, 28,
                ProcessTraceModeRealTime | ProcessTraceModeEventRecord | ProcessTraceModeRawTimestamp);
            // EventRecord mode makes ETW call this pointer with one EVENT_RECORD per event.
            Marshal.WriteIntPtr(logfile, 424, Marshal.GetFunctionPointerForDelegate(_callback));

            // SetLastError on the import makes GetLastPInvokeError meaningful on failure.
            _trace = OpenTraceW(logfile);
            if (_trace == InvalidTrace)
            {
                throw new InvalidOperationException($"OpenTrace failed ({Marshal.GetLastPInvokeError()})");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(logfile);
            Marshal.FreeHGlobal(sessionNamePtr);
        }

        // ProcessTrace blocks until the trace closes or fails, hence a dedicated thread. A
        // non-zero status while not disposed becomes _failure; a zero status just ends the thread,
        // which Read detects as a dead pump.
        _pump = new Thread(() =>
        {
            var consumeStatus = ProcessTrace([_trace], 1, IntPtr.Zero, IntPtr.Zero);
            if (consumeStatus != 0 && !_disposed)
            {
                lock (_gate)
                {
                    _failure = $"Display frame counting stopped ({consumeStatus}).";
                }
            }
        })
        { IsBackground = true, Name = "display-frames" };
        _pump.Start();
    }

    private void EnableProvider()
    {
        ushort[] eventIds = [EventMmioFlip, EventMmioFlipMpo, EventDpiReportAdapter];

        // ENABLE_TRACE_PARAMETERS with a single event-ID filter restricts dxgkrnl to three
        // event IDs. EVENT_FILTER_EVENT_ID: FilterIn @0, Count @2, Events @4.
        var bufferSize = 4 + 2 * eventIds.Length;
        // Three IDs give 4 + 2 * 3 = 10 bytes: FilterIn, a pad byte, the count, then the IDs.
        var filters = Marshal.AllocHGlobal(bufferSize);
        // EVENT_FILTER_DESCRIPTOR: Ptr @0, Size @8, Type @12.
        var descriptor = Marshal.AllocHGlobal(16);
        // ENABLE_TRACE_PARAMETERS: Version @0, EnableFilterDesc @32, FilterDescCount @40.
        var parameters = Marshal.AllocHGlobal(48);
        try
        {
            ZeroMemory(filters, bufferSize);
            Marshal.WriteByte(filters, 0, 1); // FilterIn
            Marshal.WriteInt16(filters, 2, (short)eventIds.Length);
            for (var index = 0; index < eventIds.Length; index++)
            {
                Marshal.WriteInt16(filters, 4 + 2 * index, (short)eventIds[index]);
            }

            Marshal.WriteInt64(descriptor, 0, filters.ToInt64());
            Marshal.WriteInt32(descriptor, 8, bufferSize);
            Marshal.WriteInt32(descriptor, 12, EventFilterTypeEventId);
            ZeroMemory(parameters, 48);
            Marshal.WriteInt32(parameters, 0, 2); // Version
            Marshal.WriteIntPtr(parameters, 32, descriptor);
            Marshal.WriteInt32(parameters, 40, 1); // FilterDescCount

            var guid = DxgKrnl;
            // Information level with keyword bit 0x1; a failure throws so Open aborts.
            var status = EnableTraceEx2(_session, ref guid, EventControlCodeEnableProvider,
                TraceLevelInformation, KeywordBase, 0, 0, parameters);
            if (status != 0)
            {
                throw new InvalidOperationException($"EnableTraceEx2 failed ({status})");
            }

            // Asks the provider to log its current state.
            EnableTraceEx2(_session, ref guid, EventControlCodeCaptureState, TraceLevelInformation,
                KeywordBase, 0, 0, IntPtr.Zero);
        }
        finally
        {
            // The buffers are only read during EnableTraceEx2 and are freed once it returns.
            Marshal.FreeHGlobal(parameters);
            Marshal.FreeHGlobal(descriptor);
            Marshal.FreeHGlobal(filters);
        }
    }

    // EVENT_RECORD layout (x64): EventHeader at 0 (Flags @4, TimeStamp @16, ProviderId @24,
    // Id @40, Version @42), UserDataLength @86, UserData @96.
    private void OnEvent(nint record)
    {
        // Sampled before any parsing and passed to Add along with the record's own timestamp.
        var eventTime = Stopwatch.GetTimestamp();
        try
        {
            if (Marshal.PtrToStructure<Guid>(record + 24) != DxgKrnl)
            {
                return;
            }

            var id = (ushort)Marshal.ReadInt16(record, 40);
            var flags = (ushort)Marshal.ReadInt16(record, 4);
            var timestamp = Marshal.ReadInt64(record, 16); // QPC, selected by Wnode.ClientContext
            var userDataLength = (ushort)Marshal.ReadInt16(record, 86);
            var userData = Marshal.ReadIntPtr(record, 96);
            // A record with no payload has no adapter or source to read.
            if (userData == IntPtr.Zero)
            {
                return;
            }

            // EVENT_HEADER_FLAG_32_BIT_HEADER means pointer-sized fields in UserData are 4 bytes.
            var pointer = (flags & EventHeaderFlag32BitHeader) != 0 ? 4 : 8;
            // Needs the adapter field plus a 4-byte source; on 64-bit headers that is 12 bytes.
            if (userDataLength < pointer + 4)
            {
                return;
            }

            // The first pointer-sized field identifies the adapter. Without adapter identity,
            // monitors on different GPUs could share one source ID and overwrite each other's count.
            var luid = pointer == 8 ? (ulong)Marshal.ReadInt64(userData, 0) : (uint)Marshal.ReadInt32(userData, 0);

            // Event 110 only updates the map: its last 8 payload bytes are the adapter LUID, and a
            // later report for the same key overwrites the earlier one.
            if (id == DisplayFrameCounter.EventDpiReportAdapter)
            {
                if (userDataLength >= pointer + 8)
                {
                    var adapter = (ulong)Marshal.ReadInt64(userData, userDataLength - 8);
                    lock (_gate)
                    {
                        _adapterLuids[luid] = adapter;
                    }
                }

                return;
            }

            // Filtered events arrive only with these IDs, but the check keeps other IDs out of the
            // bins.
            if (id is not (DisplayFrameCounter.EventMmioFlip or DisplayFrameCounter.EventMmioFlipMpo))
            {
                return;
            }

            // The VidPn source ID follows the pointer-sized adapter field.
            var source = (uint)Marshal.ReadInt32(userData, pointer);
            var kind = Marshal.ReadByte(record, 42); // EventDescriptor.Version
            ulong sequence = 0;
            // Event 116 carries a 32-bit sequence at pointer + 4, so it needs pointer + 8 bytes.
            if (id == DisplayFrameCounter.EventMmioFlip && userDataLength >= pointer + 8)
            {
                sequence = (uint)Marshal.ReadInt32(userData, pointer + 4);
            }
            else if (id == DisplayFrameCounter.EventMmioFlipMpo &&
                     kind == 3 &&
                     userDataLength >= pointer + 8 + sizeof(long))
            {
                // Only version 3 of event 259 is read for a 64-bit sequence at pointer + 8,
                // needing pointer + 16 bytes.
                sequence = (ulong)Marshal.ReadInt64(userData, pointer + 8);
            }

            if (sequence == 0)
            {
                // Missing sequences get a unique value with the top bit set, so each such flip
                // counts once; the third one becomes 0x8000000000000003.
                sequence = (ulong)(long.MinValue | Interlocked.Increment(ref _anonymousSeq));
            }

            lock (_gate)
            {
                // Locked because Read publishes from another thread at the same time.
                _bins.Add(timestamp, eventTime, luid, source, id, sequence);
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Malformed event records must not kill ProcessTrace.
        }
    }

    /// <summary>
    /// Handle 0 plus the name selects the session by name; the 1024-character room takes the name
    /// the call writes back, and the status is ignored so a missing session is not an error.
    /// </summary>
    private void StopSessionByName()
    {
        var bufferSize = PropertiesSize + 1024 * 2;
        var props = Marshal.AllocHGlobal(bufferSize);
        try
        {
            ZeroMemory(props, bufferSize);
            Marshal.WriteInt32(props, 0, bufferSize);
            Marshal.WriteInt32(props, 116, PropertiesSize); // LoggerNameOffset
            ControlTraceW(0, SessionName, props, EventTraceControlStop);
        }
        finally
        {
            Marshal.FreeHGlobal(props);
        }
    }

    /// <summary>
    /// The consumer is closed before the session is stopped; closing it makes ProcessTrace return
    /// and ends the pump.
    /// </summary>
    private void Close()
    {
        if (_trace != InvalidTrace)
        {
            CloseTrace(_trace);
            _trace = InvalidTrace;
        }

        if (_session != 0)
        {
            StopSessionByName();
            _session = 0;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true; // keeps the pump from reporting the stop as a failure
        try { Close(); } catch (Exception e) when (e is not OutOfMemoryException) { }
        // Waits at most two seconds for the pump to finish.
        _pump?.Join(TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Writes one byte at a time over the whole range.
    /// </summary>
    private static void ZeroMemory(nint p, int size)
    {
        for (var i = 0; i < size; i++)
        {
            Marshal.WriteByte(p, i, 0);
        }
    }

    // StdCall is the EVENT_RECORD_CALLBACK calling convention.
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void EventRecordCallback(nint eventRecord);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int StartTraceW(out ulong sessionHandle, string sessionName, nint properties);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int ControlTraceW(ulong sessionHandle, string sessionName, nint properties, uint controlCode);

    [DllImport("advapi32.dll")]
    private static extern int EnableTraceEx2(ulong traceHandle, ref Guid providerId, uint controlCode,
        byte level, ulong matchAnyKeyword, ulong matchAllKeyword, uint timeout, nint enableParameters);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern ulong OpenTraceW(nint logfile);

    /// <summary>
    /// Blocks the calling thread until processing ends.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern int ProcessTrace(ulong[] handleArray, uint handleCount, nint startTime, nint endTime);

    [DllImport("advapi32.dll")]
    private static extern int CloseTrace(ulong traceHandle);
}
