/*
 * Checks the display frame counter against fixed inputs, printing one PASS or FAIL line per check
 * and a RESULT tally, and returns 0 only when none fail. Probe instead starts a real counter and
 * prints its readings.
 */
using System.Text.Json;

namespace QuateRen.SensorHost;

/// <summary>
/// `--display-frames-self-test`: fixture checks of the display frame counting pieces (bins, flip
/// counting, aggregation, publication, session names) with no ETW session; and
/// `--display-frames-probe=N`, which reads a real counter once a second.
/// </summary>
internal static class DisplayFrameCounterSelfTest
{
    internal static int Run()
    {
        int passed = 0, failed = 0;
        // Counts results locally so a failing check never stops the run.
        void Check(string name, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + name); if (ok) passed++; else failed++; }

        // Five flip events, two of which share adapter, source, event and sequence 10.
        // Deduplication leaves 2 for that flip key, 1 for the MPO key and 1 for adapter 2: three
        // keys in all.
        var counts = DisplayFrameCounter.CountFlips(
        [
            (1UL, 0U, DisplayFrameCounter.EventMmioFlip, 10UL),
            (1UL, 0U, DisplayFrameCounter.EventMmioFlip, 10UL),
            (1UL, 0U, DisplayFrameCounter.EventMmioFlip, 11UL),
            (1UL, 0U, DisplayFrameCounter.EventMmioFlipMpo, 10UL),
            (2UL, 1U, DisplayFrameCounter.EventMmioFlip, 10UL),
        ]);
        Check("a repeated flip submit sequence counts once",
            counts[(1UL, 0U, DisplayFrameCounter.EventMmioFlip)] == 2 &&
            counts[(1UL, 0U, DisplayFrameCounter.EventMmioFlipMpo)] == 1 && counts.Count == 3);

        // Only adapter 1 is given a LUID, so adapter 2's display keeps a null one.
        var displays = DisplayFrameCounter.Aggregate(counts, new Dictionary<ulong, ulong> { [1] = 0xABC });
        // Adapter 1's busiest event has 2 flips, and its LUID prints as 16 uppercase hex digits.
        Check("each monitor reports its busiest flip event, keyed by adapter LUID",
            displays.Count == 2 && displays.Single(d => d.AdapterLuid == "0000000000000ABC").FramesPerSecond == 2 &&
            displays.Single(d => d.AdapterLuid is null).VidPnSourceId == 1);

        var now = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
        var starting = DisplayFrameCounter.ToInfo(null, new Dictionary<ulong, ulong>(), 0, now, 1000, 4, 0);
        Check("no publication yet is starting, not a zero frame rate",
            starting.State == "starting" && starting.Reason == DisplayFrameCounter.StartingReason && starting.Displays.Count == 0);

        // 1000 ticks a second: 60 flips in bin 1 (1000..1999), delivered 5 ms late.
        var bins = new DisplayFrameBins(1000, 0, 1000, 4, 16);
        // Sixty flips 16 ticks apart starting at tick 1000 all fall in bin 1, each delivered 5
        // ticks, or 5 ms, after its stamp.
        for (ulong i = 0; i < 60; i++)
            bins.Add(1000 + (long)i * 16, 1005 + (long)i * 16, 1, 0, DisplayFrameCounter.EventMmioFlip, i);
        Check("a flip stamped before the first whole second is not counted",
            bins.Add(999, 1000, 1, 0, DisplayFrameCounter.EventMmioFlip, 999) == DisplayFrameBins.AddOutcome.BeforeStart);
        Check("a bin is not published before it has settled", bins.Publish(5999) is null);
        var publication = bins.Publish(6000);
        // Bin 1 starts at tick 1000, five seconds before tick 6000, which maps to now, so its
        // start is 11:59:55.
        var live = DisplayFrameCounter.ToInfo(publication, new Dictionary<ulong, ulong> { [1] = 7 }, 6000, now, 1000, 4, bins.LateEvents);
        Check("a settled second is published live with its frame count and time",
            live.State == "live" && live.BinSequence == 1 && live.Displays.Single().FramesPerSecond == 60 &&
            live.BinStartUtc == "2026-12-01T11:59:55.000Z" && live.DeliveryLagMaxMs == 5);
        // Tick 1500 belongs to bin 1, which is already published, so the flip counts as late
        // instead of being added.
        Check("a flip for an already published second is late",
            bins.Add(1500, 6100, 1, 0, DisplayFrameCounter.EventMmioFlip, 500) == DisplayFrameBins.AddOutcome.Late &&
            bins.LateEvents == 1);
        Check("asking again before the next second settles repeats the last publication",
            bins.Publish(6500) is { Repeat: true, SkippedBins: 0 });

        Check("host and probe sessions never share a name",
            !DisplayFrameCounter.ProbeSessionName.StartsWith(DisplayFrameCounter.HostSessionPrefix, StringComparison.Ordinal));
        // A counter started without elevation must give an unavailable reading whose reason
        // mentions administrator.
        using (var unelevated = DisplayFrameCounter.Start(false, DisplayFrameCounter.ProbeSessionName))
        {
            var info = unelevated.Read();
            Check("without administrator rights counting is unavailable, with its reason",
                info.State == "unavailable" && info.Reason?.Contains("administrator", StringComparison.Ordinal) == true);
        }

        Console.WriteLine($"RESULT {passed}/{passed + failed} display-frame checks");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>Prints one reading a second for 1 to 600 seconds; 0 when the last reading is live.</summary>
    internal static int Probe(int seconds, bool elevated)
    {
        using var counter = DisplayFrameCounter.Start(elevated, DisplayFrameCounter.ProbeSessionName);
        // The requested count is clamped, so 0 prints one reading and 1000 prints 600.
        for (var index = Math.Clamp(seconds, 1, 600); index > 0; index--)
        {
            Console.WriteLine(JsonSerializer.Serialize(counter.Read(), SnapshotWriter.Json));
            Thread.Sleep(1000);
        }
        // The exit code comes from one more reading taken after the loop.
        return counter.Read().State == "live" ? 0 : 1;
    }
}
