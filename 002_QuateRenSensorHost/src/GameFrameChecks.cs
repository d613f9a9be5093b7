/*
 * Self-checks for the game frame-rate pipeline, run from the console. Run drives GameFrameTracker
 * directly with synthetic present start/stop pairs on a 1000-tick-per-second clock and asserts
 * what each Read reports. It also tests the GameFrameCounter helpers: PID generation binding,
 * detection of leftover sessions, ETW session properties, hand-built ETW event records fed to
 * DecodeEvent, startup window boundaries and merging of kernel and runtime readings. Every check
 * prints PASS or FAIL and adds to a local tally, and each entry point returns 0 only when nothing
 * failed. LiveCheck and Probe run against real ETW sessions; LiveCheck only queries or stops
 * sessions whose names carry its lifecycle prefix.
 */
namespace QuateRen.SensorHost;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.Json;
using System.Threading;
using QuateRen.Core;

internal static class GameFrameChecks
{
    /// <summary>
    /// ETW ControlTrace. With a zero handle the session is looked up by name; control code 0
    /// queries and 1 stops; the result is a Win32 error code.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int ControlTraceW(ulong handle, string name, nint properties, uint code);

    /// <summary>
    /// Each scenario shares one tracker and is separated by Reset, so the order of checks matters
    /// within each block.
    /// </summary>
    internal static int Run()
    {
        var passed = 0;
        var failed = 0;
        void Check(string name, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + name); if (ok) passed++; else failed++; }
        // Frequency 1000 with base 0 makes every tick a millisecond, so a present every 10 ticks
        // is a 100 Hz game.
        var tracker = new GameFrameTracker(1000, 0);
        // At 4500 no complete window exists yet, so the reading must say "starting" rather than
        // report zero frames.
        Check("starting is not a fabricated live zero", tracker.Read(4500, DateTime.UtcNow).State == "starting");
        // Presents start every 10 ticks from 100 to 12990, and each stops 2 ticks later with
        // success.
        for (long q = 100; q < 13000; q += 10)
        {
            tracker.Start(100, 1, "DXGI", 10, q, false);
            tracker.Stop(100, 1, "DXGI", q + 2, CompletionResult: 0);
        }
        // Read at 17000, well after the last present, so the reported second is fully populated
        // with 100 frames.
        var game = tracker.Read(17000, DateTime.UtcNow);
        Check("100Hz game counted in complete event-time window", game.State == "live" && game.Apps.Single().FramesPerSecond == 100);
        Check("frame timing is actual 10ms intervals", game.Apps.Single().FrameTimeMs == 10);
        Check("one-percent low uses frame intervals", game.Apps.Single().OnePercentLow == 100);
        // Reading again at the same tick must return the same window, not add its frames a second
        // time.
        Check("repeated observation is stable, not additional frames", tracker.Read(17000, DateTime.UtcNow).Apps.Single().FramesPerSecond == 100);
        // At 19000 the reported window lies after the last present at 12990, so the state stays
        // live with an empty list.
        Check("no submission in a complete window is an empty live list", tracker.Read(19000, DateTime.UtcNow).Apps.Count == 0);
        tracker.Reset(0);

        // Each step sends a test present (flag true), a present failing with E_FAIL and one
        // returning DXGI_STATUS_OCCLUDED; none may become a frame.
        for (long q = 100; q < 1000; q += 10)
        {
            tracker.Start(100, 1, "DXGI", 10, q, true);
            tracker.Stop(100, 1, "DXGI", q + 1, CompletionResult: 0);
            tracker.Start(100, 1, "DXGI", 10, q, false);
            tracker.Stop(100, 1, "DXGI", q + 1, CompletionResult: 0x80004005);
            tracker.Start(100, 1, "DXGI", 10, q, false);
            tracker.Stop(100, 1, "DXGI", q + 1, CompletionResult: 0x087A0001);
        }
        Check("test, failed and occluded presents do not count", tracker.Read(5000, DateTime.UtcNow).Apps.Count == 0);
        tracker.Reset(0);

        // Chain 1 presents every 10 ticks from 100 to 990 (90 frames) and chain 2 every 20 ticks
        // (45 frames); the expected 90 shows the two chains are not summed to 135.
        for (long q = 100; q < 1000; q += 10)
        {
            tracker.Start(100, 1, "DXGI", 10, q); tracker.Stop(100, 1, "DXGI", q + 1, CompletionResult: 0);
            if (q % 20 == 0) { tracker.Start(100, 2, "DXGI", 20, q); tracker.Stop(100, 2, "DXGI", q + 1, CompletionResult: 0); }
        }
        game = tracker.Read(5000, DateTime.UtcNow);
        Check("multiple swapchains are not summed into inflated FPS", game.Apps.Count == 1 && game.Apps[0].FramesPerSecond == 90);
        // 90 intervals are too few for a one-percent low, so it must stay null.
        Check("insufficient frame history cannot invent a one-percent low", game.Apps[0].OnePercentLow == null);
        // This pair spans 900 to 1100 and arrives after the read at 5000 already covered that
        // time, so it must count as one late event and make the next read unavailable.
        tracker.Start(100, 1, "DXGI", 10, 900);
        tracker.Stop(100, 1, "DXGI", 1100, CompletionResult: 0);
        Check("late event invalidates observation rather than hiding undercount", tracker.Read(5100, DateTime.UtcNow).State == "unavailable" && tracker.LateEvents == 1);
        // Reset with base 1000 drops all prior frames and pending pairs.
        tracker.Reset(1000);
        Check("restart clears old game history", tracker.Read(6500, DateTime.UtcNow).Apps.Count == 0);
        // A stop with no matching open start must be ignored.
        tracker.Stop(100, 1, "DXGI", 1200, CompletionResult: 0);
        Check("orphan stop never fabricates a frame", tracker.Read(6500, DateTime.UtcNow).Apps.Count == 0);

        tracker.Reset(0);
        // Nearly three seconds at 10 ticks per frame, then 3000 to 3980 at 20 ticks per frame: 50
        // frames with 20-tick intervals in the last second.
        for (long q = 100; q < 3000; q += 10)
        {
            tracker.Start(100, 1, "DXGI", 10, q); tracker.Stop(100, 1, "DXGI", q + 1, CompletionResult: 0);
        }
        for (long q = 3000; q < 4000; q += 20)
        {
            tracker.Start(100, 1, "DXGI", 10, q); tracker.Stop(100, 1, "DXGI", q + 1, CompletionResult: 0);
        }
        // A read at 8000 is expected to report the bin ending at 4000, so it must show 50 FPS and
        // about 20 ms, not the earlier 100 FPS.
        game = tracker.Read(8000, DateTime.UtcNow);
        Check("current frame time uses current intervals, not historical FPS", game.Apps.Single().FramesPerSecond == 50
            && game.Apps.Single().FrameTimeMs is > 19 and <= 20);
        Check("reference comparison exposes exact event-clock window", game.BinEndQpc == 4000 && game.QpcFrequency == 1000);
        // Removing the PID must drop its stream and its low history.
        tracker.RemoveProcess(100);
        Check("PID identity change discards old frames and lows", tracker.Read(8000, DateTime.UtcNow).Apps.Count == 0);

        tracker.Reset(0);
        // One completed frame on chain 1 and one still-open start on chain 2 exist before the
        // first binding.
        tracker.Start(100, 1, "DXGI", 10, 100); tracker.Stop(100, 1, "DXGI", 101, CompletionResult: 0);
        tracker.Start(100, 2, "DXGI", 10, 200);
        // Maps each PID to the process begin time it was verified with and when that was observed.
        var verifiedGenerations = new Dictionary<uint, (DateTime Began, DateTime ObservedAt)>();
        var firstStart = DateTime.UtcNow;
        // The first binding for a PID returns false and clears its data, so the later stop at 201
        // has no pending start to pair with.
        var firstBinding = GameFrameCounter.BindProcessGeneration(
            tracker, verifiedGenerations, 100, firstStart, firstStart);
        tracker.Stop(100, 2, "DXGI", 201, CompletionResult: 0);
        Check("first PID binding discards unverified old-generation frames and pending pairs",
            !firstBinding && tracker.Read(5000, firstStart).Apps.Count == 0);
        // A frame after the binding, then a second binding with the same begin time and a later
        // observation time, must return true and keep that single frame.
        tracker.Start(100, 1, "DXGI", 10, 1100); tracker.Stop(100, 1, "DXGI", 1101, CompletionResult: 0);
        Check("verified process generation retains only subsequently collected frames",
            GameFrameCounter.BindProcessGeneration(tracker, verifiedGenerations, 100,
                firstStart, firstStart.AddSeconds(1)) &&
            tracker.Read(6000, firstStart).Apps.Single().FramesPerSecond == 1);
        // A different begin time for PID 100 means a new process; binding returns false and the
        // retained frame is discarded.
        Check("recycled PID generation cannot inherit verified history",
            !GameFrameCounter.BindProcessGeneration(tracker, verifiedGenerations, 100,
                firstStart.AddSeconds(2), firstStart.AddSeconds(2)) &&
            tracker.Read(6000, firstStart).Apps.Count == 0);

        // Gap marks lost trace buffers at tick 8000.
        tracker.Gap(8000);
        Check("buffer loss is unavailable, not fabricated idle", tracker.Read(8100, DateTime.UtcNow).State == "unavailable");
        // At 14000 the reported window lies wholly after the gap, so the state returns to live
        // with no apps.
        Check("buffer loss settles into a clean empty observation", tracker.Read(14000, DateTime.UtcNow).State == "live" && tracker.Read(14000, DateTime.UtcNow).Apps.Count == 0);

        // Malformed pairs/overflow must invalidate instead of silently partial output.
        tracker.Reset(0);
        // Two starts for the same PID and chain with no stop in between are an overlapping pair
        // and must be rejected.
        tracker.Start(100, 1, "DXGI", 10, 500);
        tracker.Start(100, 1, "DXGI", 10, 510);
        Check("overlapping start pairs cannot silently inflate capture", tracker.RejectedEvents > 0 && tracker.Read(5000, DateTime.UtcNow).State == "unavailable");
        tracker.Reset(0);
        // A swapchain value of 0 is not a real chain and must not yield a frame.
        tracker.Start(100, 1, "DXGI", 0, 100); tracker.Stop(100, 1, "DXGI", 101, CompletionResult: 0);
        Check("zero swapchain cannot fabricate a frame", tracker.Read(5000, DateTime.UtcNow).Apps.Count == 0);
        tracker.Reset(0);
        for (long q = 100; q < 13000; q += 10)
        {
            tracker.Start(100, 1, "D3D9", 10, q); tracker.Stop(100, 1, "D3D9", q + 1, CompletionResult: 0);
        }
        Check("Direct3D9 uses the same successful event accounting", tracker.Read(17000, DateTime.UtcNow).Apps.Single().Runtime == "D3D9");
        // Reading at 80000, long after the last present at 12990, the old stream must have
        // expired.
        Check("old game history expires rather than leaking into a later session", tracker.Read(80000, DateTime.UtcNow).Apps.Count == 0);
        tracker.Reset(0);
        // 513 distinct PIDs each leave an open start; the check expects this to exceed the
        // pending-pair capacity.
        for (uint pid = 1; pid <= 513; pid++) tracker.Start(pid, pid, "DXGI", pid, 100, false);
        Check("pending-pair capacity refuses incomplete capture", tracker.RejectedEvents > 0 && tracker.Read(5000, DateTime.UtcNow).State == "unavailable");
        tracker.Reset(0);
        // 65 distinct PID and chain streams each complete one frame; the check expects this to
        // exceed the stream capacity.
        for (uint pid = 1; pid <= 65; pid++)
        {
            tracker.Start(pid, pid, "DXGI", pid, 100, false);
            tracker.Stop(pid, pid, "DXGI", 101, CompletionResult: 0);
        }
        Check("stream capacity refuses incomplete capture", tracker.Read(5000, DateTime.UtcNow).State == "unavailable");

        tracker.Reset(0);
        // 65537 frames one tick apart in a single stream; the check expects this to overflow the
        // frame capacity.
        for (long q = 1; q <= 65537; q++)
        {
            tracker.Start(100, 1, "DXGI", 10, q); tracker.Stop(100, 1, "DXGI", q + 1, CompletionResult: 0);
        }
        Check("frame capacity refuses incomplete capture", tracker.Read(66000, DateTime.UtcNow).State == "unavailable");

        // Without elevation the counter starts in a state whose reads are unavailable.
        using (var unavailable = GameFrameCounter.Start(false, "check"))
            Check("unelevated mode is honestly unavailable", unavailable.Read().State == "unavailable");
        // Name layout: prefix, install tag, owning PID, then 32 characters.
        var abandonedSession = $"QuateRenGameFrames_AB12_4242_{new string('a', 32)}";
        // The third argument tells whether a PID is still running; here none is, so a session of
        // this install is a leftover.
        Check("a trace session whose bridge is gone is a leftover to stop",
            GameFrameCounter.IsAbandoned(abandonedSession, "AB12", _ => false));
        // Refused cases: the owning PID is alive, the tag belongs to another install, the prefix
        // differs, or the PID field is not numeric.
        Check("a live bridge's session, another install's and a foreign session are never stopped",
            !GameFrameCounter.IsAbandoned(abandonedSession, "AB12", _ => true) &&
            !GameFrameCounter.IsAbandoned(abandonedSession, "CD34", _ => false) &&
            !GameFrameCounter.IsAbandoned("QuateRenDisplayFrames_AB12", "AB12", _ => false) &&
            !GameFrameCounter.IsAbandoned("QuateRenGameFrames_AB12_notapid_" +
                new string('a', 32), "AB12", _ => false));
        RunDecoderChecks(Check);
        RunKernelDecoderChecks(Check);
        // Returns an unmanaged EVENT_TRACE_PROPERTIES block that the caller must free, which the
        // finally below does.
        var properties = GameFrameCounter.CreateSessionProperties("pure-properties", start: true);
        try
        {
            // Offset 64 of EVENT_TRACE_PROPERTIES is LogFileMode.
            var mode = (uint)Marshal.ReadInt32(properties, 64);
            Check("production frame-session properties isolate unrelated observer failures",
                GameFrameCounter.IsIndependentRealTimeSessionMode(mode));
            // 0x100 alone is EVENT_TRACE_REAL_TIME_MODE and must not pass the independence test.
            Check("previous shared-failure real-time mode fails independence regression",
                !GameFrameCounter.IsIndependentRealTimeSessionMode(0x100));
            // Offsets: 40 ClientContext (1 selects the QPC clock), 48 BufferSize in KB, 52 minimum
            // buffers, 56 maximum buffers, 68 flush timer in seconds.
            Check("independent delivery preserves QPC and original buffer budget",
                Marshal.ReadInt32(properties, 40) == 1 && Marshal.ReadInt32(properties, 48) == 64 &&
                Marshal.ReadInt32(properties, 52) == 4 && Marshal.ReadInt32(properties, 56) == 16 &&
                Marshal.ReadInt32(properties, 68) == 1);
        }
        finally { Marshal.FreeHGlobal(properties); }
        RunStartupBoundaryChecks(Check);
        RunSlowPollChecks(Check);
        IndependentFramePublisherChecks.Run(Check);
        // The exit code is 0 only if no check in any helper failed.
        Console.WriteLine($"RESULT {passed}/{passed + failed} game-frame checks");
        Console.WriteLine($"GAME_FRAME_AUDIENCE source={QuateRenVersion.SourceRevision}; " +
            $"commercial={true}");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Checks how PrepareFrameWindow resets a tracker around provider enabling.
    /// </summary>
    private static void RunStartupBoundaryChecks(Action<string, bool> check)
    {
        var tracker = new GameFrameTracker(1000, 0);
        // A completed frame and an open start for chain 2 exist before the reset.
        tracker.Start(100, 1, "DXGI", 10, 100);
        tracker.Stop(100, 1, "DXGI", 101, CompletionResult: 0);
        tracker.Start(100, 2, "DXGI", 10, 200);
        // PrepareFrameWindow reads this clock twice: 1000 before running the enable action and
        // 2500 after it.
        var clock = new Queue<long>(new long[] { 1000, 2500 });
        GameFrameCounter.PrepareFrameWindow(tracker, () => clock.Dequeue(), () =>
        {
            // The stop for the pre-reset start must not pair with it, so nothing is reported.
            tracker.Stop(100, 2, "DXGI", 1200, CompletionResult: 0);
            check("startup resets old streams and pending pairs before providers enable",
                tracker.Read(1500, DateTime.UtcNow).Apps.Count == 0);
            // A frame at 1200, after the 1000 reset point, is valid and must not be rejected.
            tracker.Start(100, 1, "DXGI", 10, 1200);
            tracker.Stop(100, 1, "DXGI", 1201, CompletionResult: 0);
        });
        check("valid provider-enabling frames are accepted without suppressed rejections",
            tracker.RejectedEvents == 0 && tracker.LateEvents == 0);
        // A frame at 2200 decoded after enabling but stamped before the 2500 reading must still be
        // accepted.
        tracker.Start(100, 1, "DXGI", 10, 2200);
        tracker.Stop(100, 1, "DXGI", 2201, CompletionResult: 0);
        check("queued startup frames decoded after enable retain their valid clock",
            tracker.RejectedEvents == 0 && tracker.LateEvents == 0);
        // The first whole second after 2500 is 3000 to 4000, which is not yet reportable at 7500,
        // so the state stays starting.
        check("slow provider enable cannot publish a partially observed first second",
            tracker.Read(7500, DateTime.UtcNow).State == "starting");
        for (long q = 3000; q < 4000; q += 10)
        {
            tracker.Start(100, 1, "DXGI", 10, q);
            tracker.Stop(100, 1, "DXGI", q + 1, CompletionResult: 0);
        }
        // 100 frames from 3000 to 3990.
        var frames = tracker.Read(8500, DateTime.UtcNow);
        check("first complete post-enable second retains exact count and timing",
            frames.State == "live" && frames.BinEndQpc == 4000 &&
            frames.Apps.Single().FramesPerSecond == 100 && frames.Apps.Single().FrameTimeMs == 10);
        // Intervals inside 3000 to 3990 give 99 samples over 0.99 s; the 2200 to 3000 gap is not
        // sampled, and 99 samples are too few for a low.
        check("incomplete startup prefix cannot contaminate one-percent-low history",
            frames.Apps.Single().LowSamples == 99 && frames.Apps.Single().LowWindowSeconds == 0.99 &&
            frames.Apps.Single().OnePercentLow == null);
        // A tracker based at 2500 rejects the frame at 1200, showing what a reset at the
        // post-enable reading would lose.
        var staleReset = new GameFrameTracker(1000, 2500);
        staleReset.Start(100, 1, "DXGI", 10, 1200);
        staleReset.Stop(100, 1, "DXGI", 1201, CompletionResult: 0);
        check("old post-enable clock reset reproduces rejected valid startup event",
            staleReset.RejectedEvents == 1 && staleReset.Read(7500, DateTime.UtcNow).Apps.Count == 0);
        // A recovery reset at 8000 with no events leaves a live but empty reading at 13000.
        GameFrameCounter.PrepareFrameWindow(tracker, () => 8000, () => { });
        check("recovery resets complete-window boundary and old timing history",
            tracker.Read(13000, DateTime.UtcNow).State == "live" &&
            tracker.Read(13000, DateTime.UtcNow).Apps.Count == 0);
    }

    /// <summary>
    /// Checks how the age of a frame window, taken from its UTC end, behaves when reads come late.
    /// </summary>
    private static void RunSlowPollChecks(Action<string, bool> check)
    {
        // Age is the seconds between a given instant and the window end, parsed as a round-trip
        // UTC time.
        double Age(GameFramesInfo frames, DateTime now) =>
            (now - DateTime.Parse(frames.BinEndUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind)).TotalSeconds;
        var generatedAt = new DateTime(2026, 10, 11, 0, 0, 0, DateTimeKind.Utc);
        // Models a suspended or non-background sensor bridge: no native redelivery can occur in this
        // process until after this instant, while its monitor may be old and rejected by freshness.
        var wake = generatedAt.AddSeconds(10.5);
        // Recovery happens 12 s after the wake-up.
        var recovery = wake.AddSeconds(12);
        var tracker = new GameFrameTracker(1000, 0);
        void Presents(long start, long end)
        {
            for (long q = start; q < end; q += 10)
            {
                tracker.Start(100, 1, "DXGI", 10, q);
                tracker.Stop(100, 1, "DXGI", q + 1, CompletionResult: 0);
            }
        }
        // Presents from 100 to 10490, then a read at 10500 stamped with the wake time.
        Presents(100, 10500);
        var before = tracker.Read(10500, wake);
        Presents(10500, 22500);
        // Read at 22500 stamped with recovery; the window ends at 18000, 4.5 s of ticks earlier,
        // so its UTC end is recovery minus 4.5 s.
        var recovered = tracker.Read(22500, recovery);
        // The earlier window ends 4.5 s before wake, so at recovery it is 16.5 s old, past the 8 s
        // limit.
        check("pre-provider native frame read fails unchanged eight-second freshness after slow poll",
            before.State == "live" && Age(before, recovery) > 8);
        check("post-provider native frame read preserves fresh exact settled frame window after slow poll",
            recovered.State == "live" && Age(recovered, recovery) is >= 4 and < 5 &&
            recovered.BinEndQpc == 18000 && recovered.Apps.Single().FramesPerSecond == 100 &&
            recovered.Apps.Single().FrameTimeMs == 10 && recovered.LateEvents == 0 &&
            recovered.RejectedEvents == 0);
        // The snapshot keeps the wake time as its generation time while carrying the later frame
        // window.
        var snapshot = new SensorSnapshot { GeneratedAtUtc = wake.ToString("O"), GameFrames = recovered };
        check("fresh post-provider native window never refreshes old hardware cycle timestamp",
            DateTime.Parse(snapshot.GeneratedAtUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind) == wake &&
            recovery - wake > TimeSpan.FromSeconds(10) &&
            Age(snapshot.GameFrames, recovery) < 8);
        // Only 5 s after wake the earlier window is already 9.5 s old.
        check("held native window during blocked hardware honestly ages past freshness limit",
            Age(before, wake.AddSeconds(5)) > 8 && before.BinEndQpc < recovered.BinEndQpc);
    }

    /// <summary>
    /// Covers the kernel present decoder and how kernel readings merge with runtime readings.
    /// </summary>
    private static void RunKernelDecoderChecks(Action<string, bool> check)
    {
        // 4 and 8 select 32-bit and 64-bit event headers and pointer sizes.
        foreach (var pointer in new[] { 4, 8 })
        {
            var tracker = new GameFrameTracker(1000, 0);
            // Window 0x7B must appear as a 16-digit hex swapchain identity.
            DecodeKernelPresent(tracker, pointer, version: 1, status: 0, window: 0x7B);
            var record = tracker.Read(5000, DateTime.UtcNow).Apps.SingleOrDefault();
            check($"kernel Present v1 {pointer * 8}-bit retains successful window identity",
                record?.FramesPerSecond == 1 && record.Runtime == "Windows graphics" &&
                record.SwapChain == "000000000000007B");

            var failed = new GameFrameTracker(1000, 0);
            // A failing NTSTATUS (0xC0000001) must not produce a frame.
            DecodeKernelPresent(failed, pointer, version: 1, status: 0xC0000001, window: 0x7B);
            check($"kernel Present {pointer * 8}-bit failed status cannot invent FPS",
                failed.Read(5000, DateTime.UtcNow).Apps.Count == 0);
            var missingWindow = new GameFrameTracker(1000, 0);
            DecodeKernelPresent(missingWindow, pointer, version: 1, status: 0, window: 0);
            check($"kernel Present {pointer * 8}-bit requires a real window",
                missingWindow.Read(5000, DateTime.UtcNow).Apps.Count == 0);

            // Each bad case (version 2, a length one byte short of 20 + 3 × pointer, or null user
            // data) must make capture unavailable.
            foreach (var invalid in new[] { "version", "short", "null" })
            {
                var bad = new GameFrameTracker(1000, 0);
                DecodeKernelPresent(bad, pointer,
                    version: invalid == "version" ? (byte)2 : (byte)1,
                    length: invalid == "short" ? 20 + 3 * pointer - 1 : null,
                    nullData: invalid == "null");
                check($"kernel Present {pointer * 8}-bit {invalid} is rejected, not guessed",
                    bad.Read(5000, DateTime.UtcNow).State == "unavailable");
            }
        }

        // A DXGI reading of 60 FPS for PID 100.
        var runtime = new GameFramesInfo
        {
            State = "live",
            Apps = new List<GameFrameRate> { new() { ProcessId = 100, Runtime = "DXGI", FramesPerSecond = 60 } },
        };
        var kernel = new GameFramesInfo
        {
            State = "live",
            Apps = new List<GameFrameRate>
            {
                new() { ProcessId = 100, Runtime = "Windows graphics", FramesPerSecond = 120 },
                new() { ProcessId = 200, Runtime = "Windows graphics", FramesPerSecond = 30 },
            },
        };
        // Merges into the runtime reading in place: PID 100 keeps its DXGI 60 FPS and PID 200 is
        // added from the kernel, giving 2 apps.
        GameFrameCounter.CombineKernelReadings(runtime, kernel);
        check("kernel fallback never doubles or replaces a working DirectX rate",
            runtime.Apps.Count == 2 &&
            runtime.Apps.Single(a => a.ProcessId == 100).FramesPerSecond == 60);
        check("non-DirectX process remains a separate attributed reading",
            runtime.Apps.Single(a => a.ProcessId == 200).Runtime == "Windows graphics");

        var unsupported = new GameFramesInfo { State = "unavailable", Reason = "unknown schema" };
        // An unavailable kernel reading leaves the runtime reading live and unchanged.
        GameFrameCounter.CombineKernelReadings(runtime, unsupported);
        check("unsupported kernel path cannot disable existing DirectX capture",
            runtime.State == "live" && runtime.Apps.Count == 2);
        // When the runtime reading is unavailable, the kernel reading object itself is returned.
        check("working kernel capture survives an unavailable runtime schema",
            ReferenceEquals(GameFrameCounter.CombineKernelReadings(unsupported, kernel), kernel));

        var directX = new GameFrameTracker(1000, 0);
        var kernelTracker = new GameFrameTracker(1000, 0);
        var clock = new Queue<long>(new long[] { 1000, 2500 });
        // The optional fourth argument gets the same reset, so both trackers are starting at 7500
        // and live at 8500 with the same bin end.
        GameFrameCounter.PrepareFrameWindow(directX, () => clock.Dequeue(), () => { }, kernelTracker);
        check("runtime and kernel share tested startup and complete-window boundaries",
            directX.Read(7500, DateTime.UtcNow).State == "starting" &&
            kernelTracker.Read(7500, DateTime.UtcNow).State == "starting" &&
            directX.Read(8500, DateTime.UtcNow).State == "live" &&
            kernelTracker.Read(8500, DateTime.UtcNow).State == "live" &&
            directX.Read(8500, DateTime.UtcNow).BinEndQpc ==
                kernelTracker.Read(8500, DateTime.UtcNow).BinEndQpc);
    }

    /// <summary>
    /// Feeds hand-built ETW records for DXGI (start 42, stop 43) and D3D9 (start 1, stop 2) through
    /// DecodeEvent.
    /// </summary>
    private static void RunDecoderChecks(Action<string, bool> check)
    {
        var dxgi = Guid.Parse("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
        var d3d9 = Guid.Parse("783ACA0A-790E-4D7F-8451-AA850511C6B9");
        foreach (var guid in new[] { dxgi, d3d9 })
            foreach (var pointer in new[] { 4, 8 })
            {
                var tracker = new GameFrameTracker(1000, 0);
                // A start at timestamp 100 and its stop at 101 must decode into one frame.
                DecodeProviderEvent(tracker, guid, (ushort)(guid == dxgi ? 42 : 1), pointer);
                DecodeProviderEvent(tracker, guid, (ushort)(guid == dxgi ? 43 : 2), pointer);
                var record = tracker.Read(5000, DateTime.UtcNow).Apps.SingleOrDefault();
                // A 32-bit pointer is zero-padded to 16 hex digits.
                check($"native {(guid == dxgi ? "DXGI" : "D3D9")} {pointer * 8}-bit records retain pointer identity and rate",
                    record?.FramesPerSecond == 1 && record.SwapChain ==
                        (pointer == 4 ? "00000000F1234567" : "F123456789ABCDEF") &&
                        record.Runtime == (guid == dxgi ? "DXGI" : "D3D9"));
            }

        var testPresent = new GameFrameTracker(1000, 0);
        // DXGI start flags of 1 mark a test present, so no frame.
        DecodeProviderEvent(testPresent, dxgi, 42, 8, 1);
        DecodeProviderEvent(testPresent, dxgi, 43, 8, 0);
        check("native DXGI test presents cannot fabricate a frame",
            testPresent.Read(5000, DateTime.UtcNow).Apps.Count == 0);
        var d3dNoWait = new GameFrameTracker(1000, 0);
        // The same value 1 on a D3D9 start must still count.
        DecodeProviderEvent(d3dNoWait, d3d9, 1, 4, 1);
        DecodeProviderEvent(d3dNoWait, d3d9, 2, 4);
        check("native D3D9 nonblocking flag is not confused with DXGI test",
            d3dNoWait.Read(5000, DateTime.UtcNow).Apps.Count == 1);
        var multiplane = new GameFrameTracker(1000, 0);
        // Events 55 and 56 must be decoded like 42 and 43.
        DecodeProviderEvent(multiplane, dxgi, 55, 8);
        DecodeProviderEvent(multiplane, dxgi, 56, 8);
        check("native DXGI multiplane records use the same successful decoder",
            multiplane.Read(5000, DateTime.UtcNow).Apps.Count == 1);
        var statusTracker = new GameFrameTracker(1000, 0);
        DecodeProviderEvent(statusTracker, dxgi, 42, 8);
        // A stop carrying E_FAIL is not a frame.
        DecodeProviderEvent(statusTracker, dxgi, 43, 8, value: 0x80004005);
        check("native failed present results are not frames",
            statusTracker.Read(5000, DateTime.UtcNow).Apps.Count == 0);
        // Malformed cases: a 32-bit start of 7 bytes (needs 8), a 64-bit start of 11 (needs 12), a
        // stop of 3 (needs 4), null data, version 1, or both pointer-size header flags.
        foreach (var provider in new[] { dxgi, d3d9 })
            foreach (var invalid in new[] { "short32", "short64", "shortStop", "null", "version", "ambiguous" })
            {
                var tracker = new GameFrameTracker(1000, 0);
                // The shortStop case targets the stop event ID; every other case targets the
                // start.
                var id = (ushort)(provider == dxgi ? invalid == "shortStop" ? 43 : 42
                    : invalid == "shortStop" ? 2 : 1);
                DecodeProviderEvent(tracker, provider, id, invalid == "short32" ? 4 : 8,
                    version: invalid == "version" ? (byte)1 : (byte)0,
                    length: invalid == "short32" ? 7 : invalid == "short64" ? 11 : invalid == "shortStop" ? 3 : null,
                    nullData: invalid == "null",
                    ambiguous: invalid == "ambiguous");
                check($"native {(provider == dxgi ? "DXGI" : "D3D9")} malformed {invalid} record invalidates capture instead of guessing",
                    tracker.Read(5000, DateTime.UtcNow).State == "unavailable");
            }
        var unrelated = new GameFrameTracker(1000, 0);
        // An empty provider GUID and an unknown DXGI event ID must be ignored, leaving a live,
        // empty reading.
        DecodeProviderEvent(unrelated, Guid.Empty, 1, 8);
        DecodeProviderEvent(unrelated, dxgi, 999, 8);
        var unrelatedFrames = unrelated.Read(5000, DateTime.UtcNow);
        check("unrelated native providers and event IDs do not affect capture",
            unrelatedFrames.State == "live" && unrelatedFrames.Apps.Count == 0);

        // Builds a zeroed 112-byte EVENT_RECORD and a 24-byte payload, decodes it with arrival
        // 1000, then frees both.
        void DecodeProviderEvent(GameFrameTracker tracker, Guid provider, ushort id, int pointer,
            uint value = 0, byte version = 0, int? length = null, bool nullData = false, bool ambiguous = false)
        {
            var record = Marshal.AllocHGlobal(112);
            var data = Marshal.AllocHGlobal(24);
            try
            {
                for (var i = 0; i < 112; i++) Marshal.WriteByte(record, i, 0);
                for (var i = 0; i < 24; i++) Marshal.WriteByte(data, i, 0);
                var present = provider == dxgi ? id is 42 or 55 : id == 1;
                // EVENT_HEADER Flags at offset 4: 0x20 marks a 32-bit header, 0x40 a 64-bit one,
                // and 0x60 sets both.
                Marshal.WriteInt16(record, 4, ambiguous ? (short)96 : pointer == 4 ? (short)32 : (short)64);
                // Thread 1 and PID 100; the timestamp is 100 for a start and 101 for a stop.
                Marshal.WriteInt32(record, 8, 1);
                Marshal.WriteInt32(record, 12, 100);
                Marshal.WriteInt64(record, 16, present ? 100 : 101);
                // Provider GUID at 24, then event ID at 40 and version at 42 in EVENT_DESCRIPTOR.
                Marshal.StructureToPtr(provider, record + 24, false);
                Marshal.WriteInt16(record, 40, (short)id);
                Marshal.WriteByte(record, 42, version);
                // UserDataLength at 86 defaults to pointer + 4 for a start, for example 12 on
                // 64-bit, and 4 for a stop.
                Marshal.WriteInt16(record, 86, (short)(length ?? (present ? pointer + 4 : 4)));
                // UserData pointer at offset 96.
                Marshal.WriteIntPtr(record, 96, nullData ? IntPtr.Zero : data);
                // A start payload is the swapchain pointer followed by 4 flag bytes; a stop
                // payload is just the 4-byte result.
                if (present)
                {
                    if (pointer == 4) Marshal.WriteInt32(data, unchecked((int)0xF1234567));
                    else Marshal.WriteInt64(data, unchecked((long)0xF123456789ABCDEF));
                    Marshal.WriteInt32(data + pointer, unchecked((int)value));
                }
                else Marshal.WriteInt32(data, unchecked((int)value));
                GameFrameCounter.DecodeEvent(record, tracker, arrival: 1000);
            }
            finally { Marshal.FreeHGlobal(data); Marshal.FreeHGlobal(record); }
        }
    }

    // Administrative integration check for the native FPS path: start only owned QuateRenGameFrames
    // sessions, prove disposal and lifetime cleanup, then stop a still-live session without completing
    // it and prove honest recovery.
    internal static int LiveCheck(bool elevated, string reportPath)
    {
        // CreateNew makes the run fail rather than overwrite an existing report; the finally
        // disposes it.
        StreamWriter? report = reportPath is null ? null : new StreamWriter(new FileStream(reportPath,
            FileMode.CreateNew, FileAccess.Write, FileShare.Read));
        var passed = 0;
        var failed = 0;
        void Check(string name, bool ok)
        {
            var line = (ok ? "PASS " : "FAIL ") + name;
            Console.WriteLine(line);
            report?.WriteLine(line);
            report?.Flush();
            if (ok) passed++; else failed++;
        }

        try
        {
        // Without elevation the failure is recorded and the method returns 1.
        Check("native lifecycle requires elevation", elevated);
        if (!elevated) return 1;

        // Three real sessions; the witness only has to stay live while its neighbours are disposed
        // or stopped.
        using var first = GameFrameCounter.Start(true, "lifecycle_a");
        using var second = GameFrameCounter.Start(true, "lifecycle_b");
        using var witness = GameFrameCounter.Start(true, "lifecycle_witness");
        // Six seconds lets the first complete window be published.
        Thread.Sleep(6000);
        Check("independent owned sessions become live",
            first.Read().State == "live" && second.Read().State == "live");
        Check("native owned sessions use actual independent real-time mode",
            HasIndependentMode(first.SessionName) && HasIndependentMode(second.SessionName) &&
            HasIndependentMode(witness.SessionName));

        var disposedName = first.SessionName;
        first.Dispose();
        Check("disposed session is unavailable", first.Read().State == "unavailable");
        // Querying the disposed name must return 4201 (ERROR_WMI_INSTANCE_NOT_FOUND) while the
        // second session stays live.
        Check("disposal removes only its own native session",
            QueryOrStop(disposedName, false) == 4201 && second.Read().State == "live");

        // Stops the session directly through ETW, behind the counter's back; 0 means success.
        Check("owned session can be stopped for recovery test", QueryOrStop(second.SessionName, true) == 0);
        Thread.Sleep(1000);
        Check("lost session becomes unavailable by the next sample",
            second.Read().State == "unavailable");
        Check("unrelated owned witness remains live through neighbor session loss",
            witness.Read().State == "live");

        var recovered = false;
        // Polls up to 26 times, once a second, for the counter to rebuild the session.
        for (var attempt = 0; attempt < 26; attempt++)
        {
            Thread.Sleep(1000);
            if (second.Read().State == "live") { recovered = true; break; }
        }
        Check("lost session recovers with a fresh complete window", recovered);
        Check("recovered native session retains independent real-time mode",
            HasIndependentMode(second.SessionName));

        var recoveredName = second.SessionName;
        second.Dispose();
        Check("recovered session shuts down cleanly", QueryOrStop(recoveredName, false) == 4201);
        var witnessName = witness.SessionName;
        witness.Dispose();
        Check("unrelated owned witness shuts down cleanly", QueryOrStop(witnessName, false) == 4201);

        var final = $"RESULT {passed}/{passed + failed} native lifecycle checks";
        Console.WriteLine(final);
        report?.WriteLine(final);
        report?.Flush();
        return failed == 0 ? 0 : 1;
        }
        finally { report?.Dispose(); }
    }

    /// <summary>
    /// Refuses any name outside the lifecycle prefix, queries the session by name (code 0) into a
    /// fresh properties block, and checks its LogFileMode.
    /// </summary>
    private static bool HasIndependentMode(string name)
    {
        if (!name.StartsWith("QuateRenGameFrames_lifecycle_", StringComparison.Ordinal)) return false;
        var properties = GameFrameCounter.CreateSessionProperties(name, start: false);
        try
        {
            return ControlTraceW(0, name, properties, 0) == 0 &&
                GameFrameCounter.IsIndependentRealTimeSessionMode((uint)Marshal.ReadInt32(properties, 64));
        }
        finally { Marshal.FreeHGlobal(properties); }
    }

    /// <summary>
    /// Touches only lifecycle sessions; other names get 87 (ERROR_INVALID_PARAMETER) without
    /// calling ETW.
    /// </summary>
    private static int QueryOrStop(string name, bool stop)
    {
        if (!name.StartsWith("QuateRenGameFrames_lifecycle_", StringComparison.Ordinal)) return 87;
        // A 120-byte EVENT_TRACE_PROPERTIES followed by the UTF-16 name and terminator; a
        // 30-character name gives 182 bytes.
        var size = 120 + (name.Length + 1) * 2;
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            for (var i = 0; i < size; i++) Marshal.WriteByte(buffer, i, 0);
            // BufferSize at 0 holds the total size, and LoggerNameOffset at 116 points just past
            // the struct.
            Marshal.WriteInt32(buffer, 0, size);
            Marshal.WriteInt32(buffer, 116, 120);
            return ControlTraceW(0, name, buffer, stop ? 1u : 0u);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    // Manual probe: consume the same native complete-window frame reading as the bridge.
    internal static int Probe(int seconds, bool elevated, string? reportPath = null)
    {
        using StreamWriter? report = reportPath is null ? null : new StreamWriter(new FileStream(reportPath,
            FileMode.CreateNew, FileAccess.Write, FileShare.Read));
        using var counter = GameFrameCounter.Start(elevated, "probe");
        // The count is clamped to 1 to 600; each pass prints one serialized reading, then waits a
        // second.
        for (var index = Math.Clamp(seconds, 1, 600); index > 0; index--)
        {
            var frames = counter.Read();
            var json = JsonSerializer.Serialize(frames, SnapshotWriter.Json);
            Console.WriteLine(json);
            report?.WriteLine(json);
            report?.Flush();
            Thread.Sleep(1000);
        }
        // The exit code reflects only whether the final read is live.
        return counter.Read().State == "live" ? 0 : 1;
    }

    /// <summary>
    /// Builds a kernel present record with event ID 184, decodes it with arrival 1000, and frees
    /// both buffers.
    /// </summary>
    internal static void DecodeKernelPresent(GameFrameTracker tracker, int pointer, byte version = 1,
        uint status = 0, ulong window = 123, int? length = null, bool nullData = false)
    {
        var record = Marshal.AllocHGlobal(112);
        var data = Marshal.AllocHGlobal(64);
        try
        {
            for (var i = 0; i < 112; i++) Marshal.WriteByte(record, i, 0);
            for (var i = 0; i < 64; i++) Marshal.WriteByte(data, i, 0);
            Marshal.WriteInt16(record, 4, pointer == 4 ? (short)32 : (short)64);
            Marshal.WriteInt32(record, 8, 1);
            Marshal.WriteInt32(record, 12, 100);
            Marshal.WriteInt64(record, 16, 100);
            Marshal.StructureToPtr(new Guid("802EC45A-1E99-4B83-9920-87C98277BA9D"), record + 24, false);
            Marshal.WriteInt16(record, 40, 184);
            Marshal.WriteByte(record, 42, version);
            // The default length is 20 + 3 × pointer: 32 bytes on 32-bit, 44 on 64-bit.
            Marshal.WriteInt16(record, 86, (short)(length ?? 20 + 3 * pointer));
            Marshal.WriteIntPtr(record, 96, nullData ? IntPtr.Zero : data);
            // The window is written at payload offset 4 and the status at 16 + pointer, so offset
            // 20 or 24.
            if (pointer == 4) Marshal.WriteInt32(data + 4, unchecked((int)window));
            else Marshal.WriteInt64(data + 4, (long)window);
            Marshal.WriteInt32(data + 16 + pointer, unchecked((int)status));
            GameFrameCounter.DecodeEvent(record, tracker, arrival: 1000);
        }
        finally { Marshal.FreeHGlobal(record); Marshal.FreeHGlobal(data); }
    }
}
