/*
 * Reads the Windows Storage WMI classes for partitions, volumes, disks and physical disks, and
 * merges them into one WinDisk per Windows disk number. It then rewrites a list of sensor-derived
 * storage entries as Windows-based entries. Inventory caches its result in shared static fields
 * for 30 seconds. It treats letters, volumes and physical metadata as optional and the MSFT_Disk
 * rows as required, builds the inventory, and passes it through StorageSpacesTopology for
 * enrichment. Apply attaches sensor telemetry to a disk only through an exact
 * identifier-to-disk-number match. It returns the unmatched sensor entries that carry evidence as
 * SmartMember records.
 */
using System.Management;
namespace QuateRen.SensorHost;
/// <summary>Merges Windows storage metadata into one list per physical drive (stable identity).</summary>
public static class StorageMerge
{
    /// <summary>
    /// Every searcher in this class queries this namespace, so all four datasets come from the same
    /// provider.
    /// </summary>
    private const string StorageNamespace = @"root\Microsoft\Windows\Storage";

    // Cache briefly and degrade to an empty storage section when WMI fails.
    private static List<WinDisk>? _cache;
    /// <summary>
    /// Time of the last refresh, whether it succeeded or failed. Inventory serves _cache unchanged
    /// for 30 seconds after it, so a failed query is also not retried during that window.
    /// </summary>
    private static DateTime _cachedAtUtc = DateTime.MinValue;
    /// <summary>
    /// One MSFT_Disk result. SizeGB is whole gigabytes, or null when the size was missing or not
    /// positive. HealthState and BusType are already mapped strings.
    /// </summary>
    internal sealed record OsDiskRow(int DiskNumber, string Name, double? SizeGB, string HealthState,
        string BusType, string? SerialNumber, string? PhysicalLocation = null);
    /// <summary>
    /// One MSFT_PhysicalDisk result, used only to fill gaps in an OsDiskRow with a matching serial
    /// key. DeviceId and Name become empty strings when WMI omits them.
    /// </summary>
    internal sealed record PhysicalDiskMetadata(string DeviceId, string Name, double? SizeGB,
        string HealthState, string BusType, string MediaType, string? SerialNumber, string? PhysicalLocation);

    // Wire-contract enum maps shared by the OS-disk and physical-disk queries.
    internal static string MapBusType(ushort v) => v switch
    {
        1 => "SCSI", 3 => "ATA", 7 => "USB", 8 => "RAID", 9 => "iSCSI", 10 => "SAS",
        11 => "SATA", 16 => "Spaces", 17 => "NVMe", _ => "Unknown",
    };

    /// <summary>
    /// Used only for physical-disk rows. Any code other than 3, 4 or 5 gives "Unknown", and so does
    /// a missing MediaType in ReadPhysicalDiskMetadata.
    /// </summary>
    internal static string MapMediaType(ushort v) => v switch
    {
        3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "Unknown",
    };

    /// <summary>
    /// Hashes with SHA-256 the UTF-8 bytes of a fixed prefix, a NUL separator and the serial key.
    /// It keeps the uppercase hex of the digest, so the same key always yields the same
    /// 30-character result.
    /// </summary>
    internal static string? UserConfirmedArrayIdentity(WinDisk disk)
    {
        // The serial becomes an exact durable filter, so only map it for a protocol that declares a
        // stable controller-array serial. Never derive one from friendly names, paths, or capacity.
        if (!disk.BusType.Equals("RAID", StringComparison.OrdinalIgnoreCase)) return null;
        // The hash input is the key returned here, not the raw SerialNumber, and an empty key
        // means no identity.
        string serial = StorageIdentity.TrustedSerialKey(disk.SerialNumber);
        if (serial.Length == 0) return null;
        byte[] identity = System.Text.Encoding.UTF8.GetBytes("QuateRenOrbs-array-identity-v1\0" + serial);
        string digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(identity));
        // Twenty-four hex characters keep 96 of the 256 digest bits; with the six-character prefix
        // the result is 30 characters long.
        return "ccoa1-" + digest[..24];
    }

    /// <summary>
    /// Shared by both row readers; any code other than 0, 1 or 2 becomes "unknown".
    /// </summary>
    private static string MapHealth(ushort v) => v switch
    {
        0 => "healthy", 1 => "warning", 2 => "critical", _ => "unknown",
    };

    /// <summary>
    /// Returns one entry per Windows <c>MSFT_Disk</c> with serial, disk number, bus type,
    /// drive letters, size, available space and overall health. On query failure the cache is
    /// returned when available; an empty list signals "no inventory right now".
    /// </summary>
    public static List<WinDisk> Inventory()
    {
        // The field is read once so that the freshness check and the return use the same list.
        var cached = _cache;
        // Example: after a refresh at time t, a call at t+29 s returns this list and a call at
        // t+30 s queries WMI again.
        if (cached != null && DateTime.UtcNow - _cachedAtUtc < TimeSpan.FromSeconds(30)) return cached;
        // Only the three exception types caught below are absorbed; any other exception propagates
        // to the caller and leaves the cache and timestamp unchanged.
        try
        {
            // Each optional read falls back to an empty collection. The inventory then still lists
            // disks, just without letters, usage or media type.
            var lettersByDisk = ReadOptional(ReadLettersByDisk, new Dictionary<int, List<string>>());
            var volumes = ReadOptional(ReadVolumes, new Dictionary<string, (double Size, double Free)>(StringComparer.OrdinalIgnoreCase));
            // This read is not wrapped in ReadOptional, so a WMI failure here jumps to the catch
            // blocks and keeps the previous cache.
            var osRows = ReadOsDiskRows();
            var physicalRows = ReadOptional(ReadPhysicalDiskMetadata, new List<PhysicalDiskMetadata>());
            var windowsInventory = BuildWindowsInventory(osRows, physicalRows, lettersByDisk, volumes);

            // The topology result and the same letter and volume maps go to Enrich, whose output
            // becomes the cache. Handled exceptions raised by these calls also land in the
            // catches.
            var mapping = StorageSpacesTopology.Query(null);
            _cache = StorageSpacesTopology.Enrich(windowsInventory, mapping, lettersByDisk, volumes);
            _cachedAtUtc = DateTime.UtcNow;
        }
        catch (ManagementException)
        {
            // ??= assigns only when the cache is still null. A failure after a successful run
            // therefore keeps serving the last good list, while a first-ever failure caches an
            // empty one.
            _cache ??= new List<WinDisk>();
            _cachedAtUtc = DateTime.UtcNow;
        }
        catch (UnauthorizedAccessException)
        {
            _cache ??= new List<WinDisk>();
            _cachedAtUtc = DateTime.UtcNow;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // WMI providers can throw raw COM exceptions.
            _cache ??= new List<WinDisk>();
            _cachedAtUtc = DateTime.UtcNow;
        }
        return _cache ?? new List<WinDisk>();
    }

    // Loads one optional dataset, degrading to a benign fallback on WMI trouble.
    internal static T ReadOptional<T>(Func<T> read, T fallback)
    {
        // Any other exception type propagates to Inventory and is handled there or by its caller.
        try { return read(); }
        catch (ManagementException) { return fallback; }
        catch (UnauthorizedAccessException) { return fallback; }
        catch (System.Runtime.InteropServices.COMException) { return fallback; }
    }

    /// <summary>
    /// Maps each disk number to the distinct drive letters of its partitions. Partitions lacking a
    /// letter or a disk number are skipped.
    /// </summary>
    private static Dictionary<int, List<string>> ReadLettersByDisk()
    {
        var lettersByDisk = new Dictionary<int, List<string>>();
        using var letterSearch = new ManagementObjectSearcher(StorageNamespace,
            "SELECT DiskNumber, DriveLetter FROM MSFT_Partition");
        // Each ManagementObject is disposed as soon as its properties are read.
        foreach (ManagementObject partition in letterSearch.Get().Cast<ManagementObject>())
            using (partition)
            {
                string? letter = ToLetter(partition["DriveLetter"]);
                if (letter == null || partition["DiskNumber"] == null)
                    continue;
                // DiskNumber is converted with InvariantCulture so the result does not depend on
                // the host's regional settings.
                int diskNumber = Convert.ToInt32(partition["DiskNumber"], System.Globalization.CultureInfo.InvariantCulture);
                if (!lettersByDisk.TryGetValue(diskNumber, out var letters))
                    lettersByDisk[diskNumber] = letters = [];
                // List.Contains compares ordinally, so a letter repeated across several partitions
                // of one disk is stored once.
                if (!letters.Contains(letter))
                    letters.Add(letter);
            }
        return lettersByDisk;
    }

    /// <summary>
    /// Keys are compared case-insensitively, and sizes stay in bytes. Volumes without a letter or
    /// with a zero or missing size are dropped, and a later volume with the same letter overwrites
    /// an earlier one.
    /// </summary>
    private static Dictionary<string, (double Size, double Free)> ReadVolumes()
    {
        var volumes = new Dictionary<string, (double Size, double Free)>(StringComparer.OrdinalIgnoreCase);
        using var volumeSearch = new ManagementObjectSearcher(StorageNamespace,
            "SELECT DriveLetter, Size, SizeRemaining FROM MSFT_Volume");
        foreach (ManagementObject volume in volumeSearch.Get().Cast<ManagementObject>())
            using (volume)
            {
                string? letter = ToLetter(volume["DriveLetter"]);
                if (letter == null)
                    continue;
                double size = ToDouble(volume["Size"]) ?? 0;
                // A missing SizeRemaining counts as zero free space, so such a volume contributes
                // as fully used.
                double free = ToDouble(volume["SizeRemaining"]) ?? 0;
                if (size > 0)
                    volumes[letter] = (size, free);
            }
        return volumes;
    }

    /// <summary>
    /// Produces one row per MSFT_Disk that has a Number; rows without one cannot be keyed and are
    /// skipped.
    /// </summary>
    private static List<OsDiskRow> ReadOsDiskRows()
    {
        var rows = new List<OsDiskRow>();
        using var diskSearch = new ManagementObjectSearcher(StorageNamespace,
            "SELECT Number, FriendlyName, Model, Size, HealthStatus, BusType, SerialNumber, Location FROM MSFT_Disk");
        foreach (ManagementObject disk in diskSearch.Get().Cast<ManagementObject>())
            using (disk)
            {
                if (disk["Number"] == null)
                    continue;
                double? sizeBytes = ToDouble(disk["Size"]);
                string? friendly = disk["FriendlyName"]?.ToString();
                // FriendlyName falls back to Model when blank. If both are missing the name is
                // empty, and BuildWindowsInventory may then take the physical disk's name.
                if (string.IsNullOrWhiteSpace(friendly))
                    friendly = disk["Model"]?.ToString();
                // Size example: 500107862016 bytes divided by 1073741824 (2^30) is 465.76, which
                // Math.Round turns into 466.
                rows.Add(new OsDiskRow(
                    Convert.ToInt32(disk["Number"], System.Globalization.CultureInfo.InvariantCulture),
                    friendly ?? string.Empty,
                    sizeBytes is > 0 ? Math.Round(sizeBytes.Value / 1073741824d) : null,
                    disk["HealthStatus"] != null ? MapHealth(Convert.ToUInt16(disk["HealthStatus"], System.Globalization.CultureInfo.InvariantCulture)) : "unknown",
                    disk["BusType"] != null ? MapBusType(Convert.ToUInt16(disk["BusType"], System.Globalization.CultureInfo.InvariantCulture)) : "Unknown",
                    disk["SerialNumber"]?.ToString(),
                    disk["Location"]?.ToString()));
            }
        return rows;
    }

    /// <summary>
    /// Unlike the MSFT_Disk reader, no row is skipped here, even one without a DeviceId.
    /// </summary>
    private static List<PhysicalDiskMetadata> ReadPhysicalDiskMetadata()
    {
        var rows = new List<PhysicalDiskMetadata>();
        using var physicalSearch = new ManagementObjectSearcher(StorageNamespace,
            "SELECT DeviceId, FriendlyName, Size, HealthStatus, BusType, MediaType, SerialNumber, PhysicalLocation FROM MSFT_PhysicalDisk");
        foreach (ManagementObject disk in physicalSearch.Get().Cast<ManagementObject>())
            using (disk)
            {
                double? sizeBytes = ToDouble(disk["Size"]);
                rows.Add(new PhysicalDiskMetadata(
                    disk["DeviceId"]?.ToString() ?? string.Empty,
                    disk["FriendlyName"]?.ToString() ?? string.Empty,
                    sizeBytes is > 0 ? Math.Round(sizeBytes.Value / 1073741824d) : null,
                    disk["HealthStatus"] != null ? MapHealth(Convert.ToUInt16(disk["HealthStatus"], System.Globalization.CultureInfo.InvariantCulture)) : "unknown",
                    disk["BusType"] != null ? MapBusType(Convert.ToUInt16(disk["BusType"], System.Globalization.CultureInfo.InvariantCulture)) : "Unknown",
                    disk["MediaType"] != null ? MapMediaType(Convert.ToUInt16(disk["MediaType"], System.Globalization.CultureInfo.InvariantCulture)) : "Unknown",
                    disk["SerialNumber"]?.ToString(),
                    disk["PhysicalLocation"]?.ToString()));
            }
        return rows;
    }

    /// <summary>
    /// Returns one WinDisk per OS row, in ascending disk-number order. Physical metadata is
    /// attached only when a disk's serial key is unique among the OS rows and also unique among the
    /// physical rows.
    /// </summary>
    internal static List<WinDisk> BuildWindowsInventory(
        IReadOnlyList<OsDiskRow> osRows,
        IReadOnlyList<PhysicalDiskMetadata> physicalRows,
        IReadOnlyDictionary<int, List<string>> lettersByDisk,
        IReadOnlyDictionary<string, (double Size, double Free)> volumes)
    {
        // Physical-only metadata is an enrichment seed, not an inventory. Exactly one physical
        // disk must own a raw serial before its media type/model can participate in the match.
        var physicalBySerial = physicalRows
            .Select(p => (Row: p, Serial: StorageIdentity.TrustedSerialKey(p.SerialNumber)))
            .Where(x => x.Serial.Length > 0)
            .GroupBy(x => x.Serial, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single().Row, StringComparer.OrdinalIgnoreCase);
        // Counts OS rows per serial key. If two Windows disks report the same key, the count is 2
        // and neither disk receives physical metadata.
        var serialCounts = osRows
            .Select(r => StorageIdentity.TrustedSerialKey(r.SerialNumber))
            .Where(s => s.Length > 0)
            .GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        var inventory = new List<WinDisk>(osRows.Count);
        foreach (var row in osRows.OrderBy(r => r.DiskNumber))
        {
            // Letters are sorted case-insensitively, so the derived name suffix and DriveLetters
            // come out in a stable order.
            var letters = lettersByDisk.TryGetValue(row.DiskNumber, out var ls)
                ? ls.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();
            // Volume figures are summed across the disk's letters; a letter without a volume entry
            // adds nothing. Example: C is 100 GB with 40 free and D is 200 GB with 70 free. That
            // gives a 300 GB total, 190 GB used and 110 GB free, so usage is 63.3%.
            double sizeSum = 0, freeSum = 0, usedSum = 0;
            foreach (var letter in letters)
                if (volumes.TryGetValue(letter, out var v))
                {
                    sizeSum += v.Size;
                    usedSum += v.Size - v.Free;
                    freeSum += v.Free;
                }
            PhysicalDiskMetadata? physical = null;
            string serial = StorageIdentity.TrustedSerialKey(row.SerialNumber);
            if (serial.Length > 0 && serialCounts.TryGetValue(serial, out int serialCount) && serialCount == 1)
                physicalBySerial.TryGetValue(serial, out physical);
            // The state with the higher rank wins; on a tie the OS row's state is kept.
            string health = StorageHealth.Rank(physical?.HealthState) > StorageHealth.Rank(row.HealthState)
                ? physical!.HealthState : row.HealthState;
            // The OS bus type is used unless it is "Unknown", then the physical disk's value, then
            // "Unknown".
            string bus = row.BusType != "Unknown" ? row.BusType : physical?.BusType ?? "Unknown";
            string name = string.IsNullOrWhiteSpace(row.Name) ? physical?.Name ?? string.Empty : row.Name;
            // Capacity and location prefer the OS row, and the physical row only fills nulls.
            // Usage and free space are null when no lettered volume supplied a size.
            // UnassignedPhysicalMembers is always null here.
            inventory.Add(new WinDisk(
                row.DiskNumber,
                name,
                letters,
                sizeSum > 0 ? Math.Round(100d * usedSum / sizeSum, 1) : null,
                health,
                bus,
                physical?.MediaType ?? "Unknown",
                row.SizeGB ?? physical?.SizeGB,
                row.SerialNumber,
                row.PhysicalLocation ?? physical?.PhysicalLocation,
                UnassignedPhysicalMembers: null,
                FreeSpaceGB: sizeSum > 0 ? Math.Round(freeSum / 1073741824d, 1) : null));
        }
        return inventory;
    }

    /// <summary>
    /// Applies the storage section: merges the Windows inventory into the snapshot, preferring
    /// exactly matching direct LibreHardwareMonitor telemetry and demoting all other sensor entries.
    /// </summary>
    public static void Apply(List<StorageConvenience> storage) => Apply(storage, Inventory());

    /// <summary>
    /// Returns the unmatched sensor evidence. With no Windows disks it returns an empty list and
    /// leaves storage as it was; otherwise storage is replaced entirely by Windows-based entries.
    /// </summary>
    internal static List<SmartMember> Apply(List<StorageConvenience> storage, IReadOnlyList<WinDisk> winDisks)
    {
        if (winDisks.Count == 0)
            return new List<SmartMember>();

        // Unknown hardware must never borrow health/age/capacity from any Windows inventory row.
        // Exact filter: a LibreHardwareMonitor storage identifier must be the direct-drive leaf
        // shape (/nvme/, /ssd/, or /hdd/) AND its final integer must be the Windows disk number.
        // RAID/Spaces rows have no direct mapping.
        var directSensorByDiskNumber = ExactDirectSensorsByWindowsDisk(storage, winDisks);
        // Sensors matched to a disk are excluded below, so the same sensor entry is never both
        // copied onto a disk and reported as unassigned.
        var consumedSensors = directSensorByDiskNumber.Values.ToHashSet();
        var unassigned = storage
            .Where(entry => !consumedSensors.Contains(entry))
            .Where(HasCustomerEvidence)
            .Select(ToUnassignedEvidence)
            .ToList();
        // Clearing must follow the ToList above, which has already materialized the unassigned
        // evidence from the original entries.
        storage.Clear();
        foreach (var d in winDisks)
        {
            // Disks with UnassignedPhysicalMembers set are not added to storage by this method.
            if (d.UnassignedPhysicalMembers != null) continue;
            string? usedLetters = d.Letters.Count > 0 ? string.Join(",", d.Letters) : null;
            string name = d.Name;
            // Example: letters "C,D" turn the name "Disk" into "Disk (C: D:)".
            if (usedLetters != null)
                name += " (" + usedLetters.Replace(",", ": ") + ":)";
            var converted = new StorageConvenience
            {
                Name = name,
                HealthState = StorageHealth.Normalize(d.WindowsHealthState),
                UsedSpacePercent = d.UsedSpacePercent,
                TotalSpaceGB = d.TotalSpaceGB,
                FreeSpaceGB = d.FreeSpaceGB,
                DriveLetters = usedLetters,
                DiskNumber = d.DiskNumber,
                BusType = d.BusType,
                MediaType = d.MediaType,
                ArrayIdentity = UserConfirmedArrayIdentity(d),
                HealthSource = StorageHealth.Rank(d.WindowsHealthState) > 0 ? "windows-health" : null,
            };
            // A Windows reason is added before any sensor reasons, so it stays first in
            // HealthReasons.
            if (StorageHealth.Rank(converted.HealthState) > 0)
                converted.HealthReasons.Add("Windows storage health state: " + converted.HealthState);
            // Sensor telemetry is copied only onto its exact Windows disk.
            if (d.DiskNumber is int diskNumber && directSensorByDiskNumber.TryGetValue(diskNumber, out var snapshot))
                CopyVerifiedSensorTelemetry(converted, snapshot);
            storage.Add(converted);
        }
        // Sorts ordinally by the letter list. Entries without letters use "~", which sorts after
        // letters in ordinal order, so they come last. OrderBy is stable, so ties keep the
        // winDisks order.
        var sorted = storage
            .OrderBy(e => string.IsNullOrEmpty(e.DriveLetters) ? "~" : e.DriveLetters, StringComparer.Ordinal)
            .ToList();
        storage.Clear();
        storage.AddRange(sorted);
        return unassigned;
    }

    /// <summary>
    /// A disk number qualifies only when exactly one non-RAID, non-Spaces WinDisk carries it and
    /// exactly one sensor identifier resolves to it. Any duplicate on either side drops that number
    /// from the result.
    /// </summary>
    private static Dictionary<int, StorageConvenience> ExactDirectSensorsByWindowsDisk(
        IReadOnlyList<StorageConvenience> storage, IReadOnlyList<WinDisk> winDisks)
    {
        var uniqueDirectWindowsDisks = winDisks
            .Where(d => d.UnassignedPhysicalMembers == null && IsDirectWindowsDisk(d))
            .GroupBy(d => d.DiskNumber!.Value)
            .Where(group => group.Count() == 1)
            .Select(group => group.Key)
            .ToHashSet();

        return storage
            .Select(entry => (Entry: entry, Exact: TryGetCanonicalLhmDiskNumber(entry.SensorHardwareIdentifier, out var number), Number: number))
            .Where(candidate => candidate.Exact && uniqueDirectWindowsDisks.Contains(candidate.Number))
            .GroupBy(candidate => candidate.Number)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single().Entry);
    }

    private static bool IsDirectWindowsDisk(WinDisk disk)
        => !string.Equals(disk.BusType, "RAID", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(disk.BusType, "Spaces", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts only "/kind/N" with kind exactly "nvme", "ssd" or "hdd" in lowercase.
    /// NumberStyles.None rejects signs and whitespace. Examples: "/nvme/0" gives 0; "/nvme/01",
    /// "nvme/0" and "/gpu/0" all return false.
    /// </summary>
    private static bool TryGetCanonicalLhmDiskNumber(string identifier, out int diskNumber)
    {
        diskNumber = -1;
        var parts = identifier.Split('/');
        if (parts.Length != 3 || parts[0].Length != 0
            || (!parts[1].Equals("nvme", StringComparison.Ordinal)
                && !parts[1].Equals("ssd", StringComparison.Ordinal)
                && !parts[1].Equals("hdd", StringComparison.Ordinal))
            || !int.TryParse(parts[2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out diskNumber)
            || diskNumber < 0)
            return false;
        // Preserve LibreHardwareMonitor's byte-for-byte canonical integer, rejecting "01" as distinct.
        return parts[2].Equals(diskNumber.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }

    /// <summary>
    /// Temperature, activity, rates and power-on hours are copied unconditionally, so a null on the
    /// sensor replaces any earlier value on the destination.
    /// </summary>
    private static void CopyVerifiedSensorTelemetry(StorageConvenience destination, StorageConvenience sensor)
    {
        destination.TempC = sensor.TempC;
        destination.ActivityPercent = sensor.ActivityPercent;
        destination.ReadActivityPercent = sensor.ReadActivityPercent;
        destination.WriteActivityPercent = sensor.WriteActivityPercent;
        destination.ReadRateBytes = sensor.ReadRateBytes;
        destination.WriteRateBytes = sensor.WriteRateBytes;
        // Windows WMI free space is authoritative whenever it supplied capacity. The sensor
        // free space remains only an enrichment for providers without volume metadata.
        destination.FreeSpaceGB ??= sensor.FreeSpaceGB;
        destination.PowerOnHours = sensor.PowerOnHours;
        // Remaining-life fields change only when the sensor has a value. HealthPercent then falls
        // back to the remaining life when the sensor has no separate health percent.
        if (sensor.RemainingLifePercent is double remainingLife)
        {
            destination.RemainingLifePercent = remainingLife;
            destination.HealthPercent = sensor.HealthPercent ?? remainingLife;
            destination.RemainingLifeSource = sensor.RemainingLifeSource;
        }

        // Sensor health replaces the Windows state only when it ranks worse, or ties it while
        // carrying remaining-life data.
        string incomingHealth = StorageHealth.Normalize(sensor.HealthState);
        int incomingRank = StorageHealth.Rank(incomingHealth);
        int currentRank = StorageHealth.Rank(destination.HealthState);
        // Example: when both states share the same rank and the sensor carries remaining life, the
        // sensor's state and source replace the Windows ones. A lower sensor rank never replaces
        // them.
        if (incomingRank > currentRank ||
            (sensor.RemainingLifePercent is not null && incomingRank == currentRank))
        {
            destination.HealthState = incomingHealth;
            destination.HealthSource = sensor.HealthSource ?? "lhm-storage";
        }
        // Blank reasons are skipped, and duplicates are detected by ordinal comparison, so reasons
        // already present are not repeated.
        foreach (string reason in sensor.HealthReasons)
            if (!string.IsNullOrWhiteSpace(reason) && !destination.HealthReasons.Contains(reason, StringComparer.Ordinal))
                destination.HealthReasons.Add(reason);
    }

    /// <summary>
    /// An unmatched sensor entry is reported only if it has a temperature, remaining life, positive
    /// capacity, a non-healthy rank or any health reason; the rest are dropped.
    /// </summary>
    private static bool HasCustomerEvidence(StorageConvenience entry)
        => entry.TempC != null || entry.RemainingLifePercent != null
            || (entry.TotalSpaceGB is double t && t > 0)
            || StorageHealth.Rank(entry.HealthState) > 0
            || entry.HealthReasons.Count > 0;

    /// <summary>
    /// Bus and media type are "Unknown" because no Windows disk backs this entry. A blank sensor
    /// identifier is replaced by a fixed placeholder before it feeds the member id and Device.
    /// </summary>
    private static SmartMember ToUnassignedEvidence(StorageConvenience entry)
    {
        string hardwareIdentifier = string.IsNullOrWhiteSpace(entry.SensorHardwareIdentifier)
            ? "unmatched-storage-sensor" : entry.SensorHardwareIdentifier;
        return new SmartMember
        {
            MemberId = SmartMembers.StableMemberId(null, entry.Name, hardwareIdentifier, "lhm-storage"),
            Device = hardwareIdentifier,
            DevType = "lhm-storage",
            Model = entry.Name,
            IdentityProvenance = "lhm-hardware-identifier",
            CapacityGB = entry.TotalSpaceGB,
            BusType = "Unknown",
            MediaType = "Unknown",
            HealthPercent = entry.RemainingLifePercent,
            RemainingLifePercent = entry.RemainingLifePercent,
            RemainingLifeSource = entry.RemainingLifeSource,
            HealthState = StorageHealth.Normalize(entry.HealthState),
            HealthSource = entry.HealthSource,
            HealthReasons = entry.HealthReasons.ToList(),
            TempC = entry.TempC,
            RelationshipProvenance = "lhm-drive-unverified",
        };
    }

    /// <summary>
    /// The value is a character code, so 67 becomes "C". Null, zero and values that fail conversion
    /// give null, which callers treat as no letter.
    /// </summary>
    private static string? ToLetter(object? value)
    {
        if (value == null) return null;
        try
        {
            // The WMI value is a character code; 0 means no drive letter.
            char character = (char)Convert.ToUInt16(value, System.Globalization.CultureInfo.InvariantCulture);
            return character == '\0' ? null : character.ToString();
        }
        catch (InvalidCastException)
        {
            return null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null stays null; other values are converted with InvariantCulture.
    /// </summary>
    private static double? ToDouble(object? value)
        => value == null ? null : Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
}
