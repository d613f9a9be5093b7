/*
 * Tests IndependentFrameSnapshotPublisher in a throwaway temp directory and reports each result
 * through the caller's check callback. It first confirms that Freeze deep-copies sensor data. It
 * then drives a synthetic millisecond clock and a GameFrameTracker that produces 100 fps of frames
 * while only one hardware snapshot is ever submitted. This shows that frame publications keep
 * flowing while the hardware data stays old. The last two parts cover a permanent write failure,
 * which should abort after three attempts, and transient failures, which should recover. The
 * scratch file and directory are removed at the end.
 */
namespace QuateRen.SensorHost;

internal static class IndependentFramePublisherChecks
{
    internal static void Run(Action<string, bool> check)
    {
        // A GUID in the name keeps concurrent runs from sharing a scratch directory.
        var scratch = Path.Combine(Path.GetTempPath(), "cco-independent-publisher-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        var path = Path.Combine(scratch, "snapshot.json");
        var origin = new DateTime(2026, 10, 11, 0, 0, 0, DateTimeKind.Utc);
        var hardware = new SensorSnapshot
        {
            Pid = Environment.ProcessId,
            Sequence = 7,
            GeneratedAtUtc = origin.AddSeconds(5).ToString("O"),
            Host = new HostInfo { TelemetryTiming = new TelemetryTimingInfo { CycleSequence = 7 } },
            Sensors = [new RawSensor { Value = 42f }],
        };
        var frozenHardware = IndependentFrameSnapshotPublisher.Freeze(hardware);
        // Changing the source after Freeze must not reach the frozen copy. The value is then put
        // back to 42, because later checks expect the submitted hardware to read 42.
        hardware.Sensors[0].Value = 99f;
        check("independent publisher hardware handoff deep-freezes mutable sensor collections",
            frozenHardware.Sensors[0].Value == 42f && !ReferenceEquals(frozenHardware.Sensors, hardware.Sensors));
        hardware.Sensors[0].Value = 42f;

        // now is a synthetic clock in tracker ticks; with frequency 1000 a tick is one
        // millisecond.
        long now = 9000, delivered = 0;
        var tracker = new GameFrameTracker(frequency: 1000, origin: 0);
        int activeWrites = 0, maximumActive = 0, failures = 0;
        var results = new List<SensorSnapshot>();
        var gate = new object();
        using var complete = new ManualResetEventSlim();
        {
            using var publisher = new IndependentFrameSnapshotPublisher(
                () =>
                {
                    // Each collector call moves time on by 1000 ms and feeds a start/stop pair
                    // every 10 ticks up to now. That is 100 frames per second, the rate the later
                    // check expects.
                    now += 1000;
                    while (delivered < now)
                    {
                        tracker.Start(100, 1, "DXGI", 10, delivered, false);
                        tracker.Stop(100, 1, "DXGI", delivered + 1, 0);
                        delivered += 10;
                    }
                    return tracker.Read(now, origin.AddMilliseconds(now));
                },
                snapshot =>
                {
                    // Counts writer calls running at the same moment; the peak is expected to stay
                    // at 1.
                    var active = Interlocked.Increment(ref activeWrites);
                    maximumActive = Math.Max(maximumActive, active);
                    try
                    {
                        var result = SnapshotWriter.WriteDetailed(path, snapshot);
                        // Parsing the file back throws if the written JSON is not valid.
                        using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                        lock (gate)
                        {
                            // Freezing stores an independent copy, so later changes cannot alter
                            // the recorded results.
                            results.Add(IndependentFrameSnapshotPublisher.Freeze(snapshot));
                            if (results.Count >= 13) complete.Set();
                        }
                        return result;
                    }
                    finally { Interlocked.Decrement(ref activeWrites); }
                },
                _ => Interlocked.Increment(ref failures),
                () => origin.AddMilliseconds(now),
                periodMs: 50);
            // The value is set to 999 right after submission, so a later 42 in every result proves
            // the publisher kept its own copy.
            var result = publisher.SubmitAndWait(hardware);
            hardware.Sensors[0].Value = 999f;
            var success = complete.Wait(TimeSpan.FromSeconds(5));
            // The publisher is disposed before results are copied under the lock, so no write
            // races with the checks.
            publisher.Dispose();
            SensorSnapshot[] snapshots;
            lock (gate) snapshots = results.ToArray();
            // The first 13 publications must each be live at 100 fps and be published 4 to 5
            // seconds after their bin end.
            check("independent publisher writes genuine fresh settled frames through twelve-second hardware stall",
                success && snapshots.Length >= 13
                && snapshots.Take(13).All(s => s.GameFrames?.State == "live"
                                            && s.GameFrames.Apps.Single().FramesPerSecond == 100
                                            && (DateTime.Parse(s.PublishedAtUtc) - DateTime.Parse(s.GameFrames.BinEndUtc)).TotalSeconds >= 4
                                            && (DateTime.Parse(s.PublishedAtUtc) - DateTime.Parse(s.GameFrames.BinEndUtc)).TotalSeconds < 5));
            // The hardware fields stay at the submitted values (generation time, sequence 7, cycle
            // 7, reading 42). The 13th publication is more than 10 s newer than its hardware
            // generation time.
            check("independent frame publication preserves old hardware age cycle and measurements",
                success && snapshots.Take(13).All(s => s.GeneratedAtUtc == hardware.GeneratedAtUtc
                                              && s.Sequence == 7
                                              && s.Host.TelemetryTiming?.CycleSequence == 7
                                              && s.Sensors[0].Value == 42f)
                && DateTime.Parse(snapshots[12].PublishedAtUtc) - DateTime.Parse(snapshots[12].GeneratedAtUtc) > TimeSpan.FromSeconds(10));
            // FramePublicationSequence must run 1, 2, … n with no gaps, apart from the hardware
            // sequence.
            check("independent publisher has one atomic writer and distinct frame publication sequence",
                result.Write.Success && maximumActive == 1 && failures == 0
                && snapshots.Select(s => s.FramePublicationSequence).SequenceEqual(Enumerable.Range(1, snapshots.Length).Select(i => (long)i)));
            // A second Dispose must leave the thread stopped, add no results after the count taken
            // and record no Failure.
            var completed = snapshots.Length; publisher.Dispose(); lock (gate) check("independent publisher cancellation joins before collector and writer cleanup", !publisher.IsAlive && results.Count == completed && publisher.Failure is null);
        }

        var attempts = 0; var notified = 0;
        // The writer is aimed at the scratch directory itself rather than a file, so each write is
        // expected to fail.
        using (var failedPublisher = new IndependentFrameSnapshotPublisher(
            () => new GameFramesInfo { State = "unavailable", Reason = "Synthetic source unavailable" },
            snapshot => { Interlocked.Increment(ref attempts); return SnapshotWriter.WriteDetailed(scratch, snapshot); },
            _ => Interlocked.Increment(ref notified), null))
        {
            var result = failedPublisher.SubmitAndWait(frozenHardware);
            // Waits up to 5 s for the publisher thread to stop on its own after repeated failures.
            var aborted = SpinWait.SpinUntil(() => !failedPublisher.IsAlive, TimeSpan.FromSeconds(5));
            check("independent publisher real write failures remain scoped and abort after three attempts",
                !result.Write.Success && aborted && attempts == 3 && notified == 1 && failedPublisher.Failure is not null);
        }

        var transient = 0;
        using var recovered = new ManualResetEventSlim();
        using (var transientPublisher = new IndependentFrameSnapshotPublisher(
            () => new GameFramesInfo { State = "unavailable", Reason = "No guessed frames" },
            snapshot =>
            {
                // The first two calls report a failure without writing; the third signals recovery
                // and writes the real file.
                if (Interlocked.Increment(ref transient) < 3)
                    return new SnapshotWriteResult(false, "SyntheticWriteCollision", "Temporary collision");
                recovered.Set();
                return SnapshotWriter.WriteDetailed(path, snapshot);
            },
            _ => { }, null))
        {
            var result = transientPublisher.SubmitAndWait(frozenHardware);
            var success = recovered.Wait(TimeSpan.FromSeconds(5));
            transientPublisher.Dispose();
            // The file must show the collector's "unavailable" state, not a made-up frame reading.
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            check("independent publisher transient write failures recover without fabricated native readings",
                !result.Write.Success && success && transientPublisher.Failure is null
                && doc.RootElement.GetProperty("gameFrames").GetProperty("state").GetString() == "unavailable");
        }

        // Prefer scratch-only publisher isolation.  This intentionally does not
        // install a synthetic settled frame into the user's live snapshot file.
        if (File.Exists(path)) File.Delete(path);
        // Directory.Delete without the recursive flag needs an empty directory, which is why the
        // snapshot file is deleted first.
        Directory.Delete(scratch);
    }
}
