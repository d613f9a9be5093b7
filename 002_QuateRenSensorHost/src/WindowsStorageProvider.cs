/*
 * Polls Windows disks for I/O activity and device-reported health, and merges the results into
 * storage entries. Poll runs under a lock and does several things in turn: it reads activity
 * counters, removes cache entries for disk numbers that are no longer present, and refreshes
 * health only for uniquely numbered direct-bus disks that have a serial. It then builds one status
 * per disk number. Apply copies activity, status and fresh health onto entries whose disk number
 * is unique in both lists. After Dispose, Poll throws.
 */
using QuateRen.App;
using System.Globalization;

namespace QuateRen.SensorHost;

internal sealed class WindowsStorageProvider : IDisposable
{
    private readonly Func<WinDisk, DateTime, DiskHealthReading> health;
    private readonly Func<DateTime> utcNow;
    private readonly Func<IReadOnlyDictionary<int, DiskActivity>> activity;
    private readonly Action dispose;
    private readonly object gate = new();
    /// <summary>
    /// Identity ties an entry to bus, serial and name. Committed is the latest reading, and
    /// LastSuccessful keeps the prior available reading so a pending refresh can still show data.
    /// </summary>
    private readonly Dictionary<int, (string Identity, DiskHealthReading Committed, DiskHealthReading? LastSuccessful)> cache = new();
    private bool disposed;

    internal WindowsStorageProvider()
    {
        var healthWorker = new DiskHealthWorker(WindowsDiskReliability.Read);
        health = healthWorker.Request;
        utcNow = () => DateTime.UtcNow;
        WindowsDiskCounters? counters = null;
        // The counters are created on the first activity read, so dispose must tolerate a null.
        activity = () => (counters ??= new()).Read();
        dispose = () => { counters?.Dispose(); healthWorker.Dispose(); };
    }

    /// <summary>
    /// Takes injected delegates for health, activity and clock; disposing this instance releases
    /// nothing.
    /// </summary>
    internal WindowsStorageProvider(Func<WinDisk, DateTime, DiskHealthReading> health, Func<IReadOnlyDictionary<int, DiskActivity>> activity, Func<DateTime> utcNow)
    {
        this.health = health;
        this.activity = activity;
        this.utcNow = utcNow;
        dispose = () => { };
    }

    internal WindowsStorageSample Poll(IReadOnlyList<WinDisk> inventory)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            var now = utcNow();
            IReadOnlyDictionary<int, DiskActivity> activity;
            // If activity reading fails, an empty map is used so the health work still runs.
            try { activity = this.activity(); } catch (Exception ex) when (ex is not OutOfMemoryException) { activity = new Dictionary<int, DiskActivity>(); }
            var readings = new Dictionary<int, DiskHealthReading>();
            var status = new List<DiskReaderStatus>();
            var groups = inventory.Where(d => d.DiskNumber is { } n && n >= 0).GroupBy(d => d.DiskNumber!.Value).ToArray();
            var present = groups.Select(g => g.Key).ToHashSet();
            foreach (var stale in cache.Keys.Where(k => !present.Contains(k)).ToArray()) cache.Remove(stale);
            foreach (var group in groups)
            {
                // Several inventory disks share this number, so any cached reading is dropped and
                // the disk is reported unavailable.
                if (group.Count() != 1) { cache.Remove(group.Key); status.Add(new(group.Key, "unavailable", "Windows reported an ambiguous disk identity.")); continue; }
                var disk = group.Single();
                string[] directBuses = ["NVMe", "SATA", "ATA", "SCSI", "SAS", "USB", "iSCSI"];
                // Disks on other buses, or without a serial, get only Windows health and activity;
                // no detailed reading is requested.
                if (!directBuses.Contains(disk.BusType, StringComparer.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(disk.SerialNumber)) { cache.Remove(group.Key); status.Add(new(group.Key, "windows", "Windows health and activity; detailed health requires a verified direct device identity.")); continue; }
                var identity = disk.BusType + "\0" + disk.SerialNumber!.Trim() + "\0" + disk.Name;
                // Health is refetched when there is no entry, the identity changed, the reading is
                // pending, or an available reading is 30 seconds old or more. An unavailable,
                // non-pending reading is not retried while the identity stays the same.
                if (!cache.TryGetValue(group.Key, out var cached) || cached.Identity != identity || cached.Committed.Pending || (cached.Committed.Available && now - cached.Committed.ObservedUtc >= TimeSpan.FromSeconds(30)))
                {
                    DiskHealthReading reading;
                    try { reading = health(disk, now); }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        // A failed request becomes an unavailable reading that carries the
                        // exception type name as its reason.
                        reading = new(false, "Detailed drive health could not be collected (" + ex.GetType().Name + ").", now, default, default, default, "unknown", "nvme-health-log");
                    }
                    // A missing cache entry leaves cached at its default, whose null Identity
                    // never matches. In that case a pending reading keeps no LastSuccessful.
                    cache[group.Key] = (identity, reading, reading.Available ? reading : reading.Pending && cached.Identity == identity ? cached.LastSuccessful : null);
                }
                var entry = cache[group.Key];
                var committed = entry.Committed;
                var verified = committed.Pending ? entry.LastSuccessful : committed;
                // A reading is shown for up to 60 seconds. For example, a reading observed at
                // 10:00:00 is fresh at 10:00:45 and stale at 10:01:05, and future timestamps are
                // rejected.
                var fresh = verified is not null && verified.Available && now >= verified.ObservedUtc && now - verified.ObservedUtc <= TimeSpan.FromSeconds(60);
                if (fresh) readings[group.Key] = verified!;
                // Fresh data is "measured", with a note if a refresh is pending. Otherwise the
                // state is "collecting" or "unavailable", with the committed reason or a staleness
                // message.
                status.Add(new(group.Key, fresh ? "measured" : committed.Pending ? "collecting" : "unavailable", fresh ? (committed.Pending ? "Refreshing detailed health; showing the last completed measurement." : "") : committed.Reason.Length > 0 ? committed.Reason : "The last detailed health measurement is stale.", fresh ? verified!.ObservedUtc : committed.ObservedUtc));
            }
            return new(activity, readings, status);
        }
    }

    internal static void Apply(List<StorageConvenience> storage, IReadOnlyList<WinDisk> inventory, WindowsStorageSample sample)
    {
        // Only disk numbers that occur once in the inventory qualify, matching the groups Poll
        // measured.
        var unambiguous = inventory.Where(d => d.DiskNumber is { } n && n >= 0).GroupBy(d => d.DiskNumber!.Value).Where(g => g.Count() == 1).Select(g => g.Key).ToHashSet();
        foreach (var group in storage.Where(d => d.DiskNumber is { } n && n >= 0).GroupBy(d => d.DiskNumber!.Value))
        {
            if (!unambiguous.Contains(group.Key) || group.Count() != 1) continue;
            var disk = group.Single();
            if (sample.Activity.TryGetValue(group.Key, out var measured)) { disk.ActivityPercent = measured.Active; disk.ReadRateBytes = measured.ReadBytes; disk.WriteRateBytes = measured.WriteBytes; }
            // Poll adds at most one status per disk number, so SingleOrDefault finds one or none.
            var status = sample.Status.SingleOrDefault(s => s.DiskNumber == group.Key);
            disk.DetailedHealthState = status?.State ?? "unavailable";
            disk.DetailedHealthReason = status?.Reason;
            disk.DetailedHealthObservedAtUtc = status?.ObservedAtUtc?.ToString("o", CultureInfo.InvariantCulture);
            if (sample.Health.TryGetValue(group.Key, out var health))
            {
                disk.TempC = health.Temperature;
                disk.PowerOnHours = health.PowerOnHours;
                disk.RemainingLifePercent = health.RemainingLife;
                disk.HealthPercent = health.RemainingLife;
                disk.RemainingLifeSource = health.RemainingLife is null ? null : health.Source;
                // The health state is replaced only when the device state ranks at least as high
                // as the current one.
                if (StorageHealth.Rank(health.State) >= StorageHealth.Rank(disk.HealthState)) { disk.HealthState = health.State; disk.HealthSource = health.Source; }
                if (health.RemainingLife is { } life) disk.HealthReasons.Add("Verified device-reported remaining life: " + life.ToString("0.#", CultureInfo.InvariantCulture) + "%");
            }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            // The owned resources are released before the cache is cleared, all under the same
            // lock as Poll.
            dispose();
            cache.Clear();
        }
    }
}

internal sealed class WindowsDiskCounters : IDisposable
{
    private readonly IntPtr idle, read, write;
    private readonly PdhQuery query = new();

    internal WindowsDiskCounters()
    {
        idle = query.Add(@"\PhysicalDisk(*)\% Idle Time");
        read = query.Add(@"\PhysicalDisk(*)\Disk Read Bytes/sec");
        write = query.Add(@"\PhysicalDisk(*)\Disk Write Bytes/sec");
    }

    internal IReadOnlyDictionary<int, DiskActivity> Read()
    {
        if (!query.Collect()) return new Dictionary<int, DiskActivity>();
        var idleValues = Collect(idle); var readValues = Collect(read); var writeValues = Collect(write);
        var result = new Dictionary<int, DiskActivity>();
        foreach (var key in idleValues.Keys.Concat(readValues.Keys).Concat(writeValues.Keys).Distinct())
        {
            // Key only yields canonical non-negative digits, so this parse cannot fail on format.
            var number = int.Parse(key, CultureInfo.InvariantCulture);
            // Activity is 100 minus idle percent. Idle is accepted up to 100.1, so 100.05 gives
            // -0.05 clamped to 0, and idle 30 gives 70.
            double? active = idleValues.TryGetValue(key, out var free) && double.IsFinite(free) && free is >= 0 and <= 100.1 ? Math.Clamp(100 - free, 0, 100) : null;
            result[number] = new(active, Rate(readValues, key), Rate(writeValues, key));
        }
        return result;
    }

    private Dictionary<string, double> Collect(IntPtr counter)
    {
        var result = new Dictionary<string, double>();
        var seen = new HashSet<string>();
        var duplicate = new HashSet<string>();
        query.SumInstancesBy(counter, name =>
        {
            var key = Key(name);
            if (key is not null && !seen.Add(key)) duplicate.Add(key);
            return key;
        }, result);
        // A disk number produced by more than one instance name is removed rather than summed.
        foreach (var key in duplicate) result.Remove(key);
        return result;
    }

    private static double? Rate(Dictionary<string, double> values, string key) => values.TryGetValue(key, out var value) && double.IsFinite(value) && value >= 0 ? value : null;

    /// <summary>
    /// Takes the text before the first space, which must be a canonical non-negative integer: "0
    /// C:" gives "0", while "01" and "_Total" give null.
    /// </summary>
    internal static string? Key(string instance)
    {
        var space = instance.IndexOf(' ');
        var text = space < 0 ? instance : instance[..space];
        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value >= 0 && text == value.ToString(CultureInfo.InvariantCulture) ? text : null;
    }

    public void Dispose() => query.Dispose();
}
