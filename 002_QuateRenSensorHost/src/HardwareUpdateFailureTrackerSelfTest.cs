/*
 * Runs a console self-test of HardwareUpdateFailureTracker. It records failures, takes snapshots
 * and checks several rules: repeats of one hardware-and-error signature fold into one row, the
 * first sighting is kept, BeginCycle separates the active view from history, and history has a
 * cap. Run returns 0 when every check passes and 2 otherwise.
 */
namespace QuateRen.SensorHost;

internal static class HardwareUpdateFailureTrackerSelfTest
{
    public static int Run()
    {
        int passed = 0, failed = 0;
        // Tallies each named check, with passes going to stdout and failures to stderr.
        void Check(string name, bool condition)
        {
            if (condition) { passed++; Console.WriteLine("PASS " + name); }
            else { failed++; Console.Error.WriteLine("FAIL " + name); }
        }

        var tracker = new HardwareUpdateFailureTracker();
        var timestamp = new DateTime(2026, 8, 24, 01, 02, 03, DateTimeKind.Utc);
        tracker.Record("/cpu/0", new InvalidOperationException("register unavailable"), timestamp);
        // Same identifier, exception type and message one second later, so the test expects
        // Occurrences 2 and FirstSeenUtc still at the first timestamp.
        tracker.Record("/cpu/0", new InvalidOperationException("register unavailable"), timestamp.AddSeconds(1));
        tracker.Record("/storage/1", new IOException("drive asleep"), timestamp.AddSeconds(2));
        var snapshot = tracker.Snapshot();

        Check("repeated hardware-update signature is one diagnostic row",
            snapshot.Count == 2 && snapshot.Single(r => r.HardwareIdentifier == "/cpu/0").Occurrences == 2);
        // FirstSeenUtc is a string, so it is compared with the round-trip "o" format in the
        // invariant culture.
        Check("first observation is retained when a failure repeats",
            snapshot.Single(r => r.HardwareIdentifier == "/cpu/0").FirstSeenUtc
                == timestamp.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        Check("different hardware/error signature remains independently visible",
            snapshot.Any(r => r.HardwareIdentifier == "/storage/1"
                && r.ErrorType.Contains("IOException", StringComparison.Ordinal)
                && r.Message == "drive asleep"));
        Check("current-cycle failures are separately visible",
            tracker.SnapshotActive().Count == 2 && tracker.SnapshotActive().All(r => r.Active));
        // A cycle with no new records should empty the active view while both rows stay in
        // history, marked inactive.
        tracker.BeginCycle();
        Check("recovered failures leave active view but remain in bounded history",
            tracker.SnapshotActive().Count == 0 && tracker.Snapshot().Count == 2 && tracker.Snapshot().All(r => !r.Active));
        // Each of the 306 distinct identifiers gets its own cycle, giving 308 signatures in all,
        // yet only 256 rows at most may remain.
        for (int i = 0; i < 306; i++)
        {
            tracker.BeginCycle();
            tracker.Record("/fixture/" + i, new IOException("failure " + i), timestamp.AddSeconds(i + 3));
        }
        Check("hardware-update failure history is bounded", tracker.Snapshot().Count <= 256);

        Console.WriteLine($"Sensor host update-failure self-test: {passed} passed, {failed} failed.");
        // Exit code: 0 for all passed, 2 if any check failed.
        return failed == 0 ? 0 : 2;
    }
}
