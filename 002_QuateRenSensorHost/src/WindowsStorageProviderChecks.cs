/*
 * Runs fixture checks of the storage provider with injected fakes, prints PASS or FAIL for each,
 * and returns 0 only when every check passed, else 1. The first provider's health reader and clock
 * close over the locals reader and now, so reassigning them between polls changes readings and
 * time without building a new provider. The static Apply and the counter Key helper are then
 * checked on their own, with no provider involved.
 */
namespace QuateRen.SensorHost;

/// <summary>`--windows-storage-self-test`: fixture checks of WindowsStorageProvider with fake readers and clock.</summary>
internal static class WindowsStorageProviderChecks
{
    internal static int Run()
    {
        int passed = 0, failed = 0;
        // Tallies both outcomes; the totals feed the RESULT line and the exit code.
        void Check(string name, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + name); if (ok) passed++; else failed++; }

        var start = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
        var now = start;
        int reads = 0;
        // Counts its calls so the checks can tell which polls reached the reader.
        Func<WinDisk, DateTime, DiskHealthReading> reader = (disk, at) =>
        {
            reads++;
            return new DiskHealthReading(true, "", at, 41, 1200, 97, "healthy", "nvme-health-log");
        };
        var activity = new Dictionary<int, DiskActivity> { [0] = new(12.5, 1000, 2000) };
        var nvme = new WinDisk(0, "Fixture NVMe", ["C"], 40, "healthy", "NVMe", "SSD", 1000, "NVME-0001");
        // The reader is wrapped in a lambda that looks up the variable on each call, so the later
        // reassignments of reader reach this provider.
        using (var provider = new WindowsStorageProvider((d, at) => reader(d, at), () => activity, () => now))
        {
            var first = provider.Poll([nvme]);
            // One second short of the 30-second window, so reads must still be 1 after this poll.
            now = start.AddSeconds(29);
            provider.Poll([nvme]);
            Check("a measured disk is not read again within 30 seconds",
                reads == 1 && first.Status.Single().State == "measured" && first.Health[0].Temperature == 41);
            now = start.AddSeconds(30);
            provider.Poll([nvme]);
            Check("a measured disk is read again after 30 seconds", reads == 2);

            // Each reading is now stamped 61 seconds before the poll time, just past the 60-second
            // limit the check names.
            reader = (disk, at) => new DiskHealthReading(true, "", at.AddSeconds(-61), 41, 1200, 97, "healthy", "nvme-health-log");
            now = start.AddSeconds(60);
            var stale = provider.Poll([nvme]);
            Check("a reading older than 60 seconds is not shown",
                stale.Health.Count == 0 && stale.Status.Single() is { State: "unavailable" } s && s.Reason!.Contains("stale"));

            reader = (disk, at) => throw new IOException("fixture");
            now = start.AddSeconds(120);
            var thrown = provider.Poll([nvme with { SerialNumber = "NVME-0002" }]);
            Check("a reader that throws makes the disk unavailable with the failure named",
                thrown.Status.Single() is { State: "unavailable" } t && t.Reason!.Contains("IOException"));
        }

        using (var provider = new WindowsStorageProvider(
            (d, at) => new DiskHealthReading(false, "collecting", at, null, null, null, "unknown", "nvme-health-log", Pending: true),
            () => throw new InvalidOperationException("no counters"), () => start))
        {
            var sample = provider.Poll([
                nvme,
                new WinDisk(1, "Twin A", [], null, "healthy", "SATA", "SSD", 500, "SATA-A"),
                new WinDisk(1, "Twin B", [], null, "healthy", "SATA", "SSD", 500, "SATA-B"),
                new WinDisk(2, "Array", ["R"], 10, "healthy", "RAID", "SSD", 2000, "RAID-2"),
                new WinDisk(3, "No serial", ["E"], 10, "healthy", "USB", "HDD", 2000, " "),
            ]);
            // Single throws unless exactly one status row has the number, so the check on disk 1
            // also needs the two twins to yield one row between them.
            string State(int n) => sample.Status.Single(x => x.DiskNumber == n).State;
            Check("a pending first reading is collecting", State(0) == "collecting" && sample.Health.Count == 0);
            Check("two disks sharing a number get no detailed health", State(1) == "unavailable");
            Check("arrays and disks without a serial keep Windows health only", State(2) == "windows" && State(3) == "windows");
            Check("failed activity counters leave no activity", sample.Activity.Count == 0);
        }

        // Apply is checked on a hand-built sample; the activity entry for disk 0 is the one made
        // above, whose third value 2000 the check expects as WriteRateBytes.
        var storage = new List<StorageConvenience> { new() { Name = "Fixture NVMe", DiskNumber = 0, HealthState = "healthy" } };
        WindowsStorageProvider.Apply(storage, [nvme], new WindowsStorageSample(activity,
            new Dictionary<int, DiskHealthReading> { [0] = new(true, "", start, 44, 1300, 8, "warning", "nvme-health-log") },
            [new DiskReaderStatus(0, "measured", "", start)]));
        var row = storage.Single();
        Check("a sample fills activity, health and life onto its disk",
            row.ActivityPercent == 12.5 && row.WriteRateBytes == 2000 && row.TempC == 44 && row.PowerOnHours == 1300 &&
            row.RemainingLifePercent == 8 && row.HealthState == "warning" && row.DetailedHealthState == "measured");

        // The check expects a leading number, alone or before a space, and expects null for _Total
        // and for the zero-padded 01.
        Check("counter instances map to disk numbers only",
            WindowsDiskCounters.Key("0 C:") == "0" && WindowsDiskCounters.Key("12") == "12" &&
            WindowsDiskCounters.Key("_Total") is null && WindowsDiskCounters.Key("01 D:") is null);

        Console.WriteLine($"RESULT {passed}/{passed + failed} windows-storage checks");
        return failed == 0 ? 0 : 1;
    }
}
