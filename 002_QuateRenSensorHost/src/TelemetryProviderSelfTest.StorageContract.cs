/*
 * Runs the storage self-tests by building small fixtures and passing each labelled boolean to the
 * supplied check callback. The fixtures cover Windows enum mapping, serial-based enrichment of
 * MSFT_Disk rows with PhysicalDisk metadata, snapshot building from Windows inventory plus LHM
 * sensors, SMART member attribution to RAID and Storage Spaces arrays, and serial redaction in
 * serialized output. Most scenarios stand alone. duplicateResult is reused by the controller/port,
 * snapshot, diagnostics and visibility checks, nvmeSensors by two builder runs and sameSerial by
 * two member applications, so changing those fixtures moves several checks at once.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuateRen.SensorHost;

internal static partial class TelemetryProviderSelfTest
{
    /// <summary>
    /// Each condition is evaluated and reported through check rather than thrown, so one failing
    /// contract does not stop the later ones. Exceptions from production calls or from Single() are
    /// not caught here and abort the whole run instead of producing a failed label.
    /// </summary>
    private static void RunStorageContractSelfTests(Action<string, bool> check)
    {
        // The conditions are joined with &&, so one wrong mapping fails the whole label without
        // saying which value broke. 65535 stands for any value outside the known set and must fall
        // back to "Unknown" for both bus and media.
        check("Windows storage enum values map to the customer-facing bus and media types",
            StorageMerge.MapBusType(7) == "USB" &&
            StorageMerge.MapBusType(8) == "RAID" &&
            StorageMerge.MapBusType(11) == "SATA" &&
            StorageMerge.MapBusType(16) == "Spaces" &&
            StorageMerge.MapBusType(17) == "NVMe" &&
            StorageMerge.MapBusType(65535) == "Unknown" &&
            StorageMerge.MapMediaType(3) == "HDD" &&
            StorageMerge.MapMediaType(4) == "SSD" &&
            StorageMerge.MapMediaType(65535) == "Unknown");
        // Disk 7 carries a serial that also appears in the physical metadata. Disk 4 has a null
        // serial, so it has nothing to match on.
        var windowsRows = new[]
        {
            new StorageMerge.OsDiskRow(7, "Exact NVMe", 1000, "healthy", "NVMe", "SERIAL-7"),
            new StorageMerge.OsDiskRow(4, "No serial disk", 4000, "healthy", "SATA", null)
        };
        // The first physical row's device id "99" differs from disk number 7, while "4" equals
        // disk number 4. The expected result shows that the device id is never a join key: only
        // the serial links disk 7, and disk 4 gets no HDD media type even though its number
        // matches.
        var physicalRows = new[]
        {
            new StorageMerge.PhysicalDiskMetadata("99", "Exact NVMe", 1000, "healthy", "NVMe", "SSD", "SERIAL-7", "Slot 2"),
            new StorageMerge.PhysicalDiskMetadata("4", "Example HDD", 4000, "healthy", "SATA", "HDD", null, "Slot 4")
        };
        // Drive letters are keyed by MSFT_Disk number, which is the only link between a disk and
        // its letters.
        var letters = new Dictionary<int, List<string>>
        {
            [7] = ["C"],
            [4] = ["D"]
        };
        // The per-letter figures use a case-insensitive key comparer, so a lowercase letter would
        // still find its entry.
        var inventory = StorageMerge.BuildWindowsInventory(windowsRows, physicalRows, letters, new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase)
        {
            ["C"] = (1000, 250),
            ["D"] = (4000, 2000)
        });
        // The input order is 7 then 4, but the output must list disk 4 first, so the inventory
        // comes back ordered by disk number here. Only disk 7 gains SSD and "Slot 2", through its
        // serial match.
        check("MSFT_Disk.Number owns letters while PhysicalDisk.DeviceId remains opaque",
            inventory.Count == 2 && inventory[0].DiskNumber == 4 && inventory[0].Letters.SequenceEqual(["D"]) && inventory[0].MediaType == "Unknown" &&
            inventory[1].DiskNumber == 7 && inventory[1].Letters.SequenceEqual(["C"]) && inventory[1].MediaType == "SSD" && inventory[1].PhysicalLocation == "Slot 2");
        // Disks 20 and 21 share one serial on the OS side. Disk 22's serial is unique among OS
        // rows but is claimed by two physical rows.
        var sameSerialOsRows = new[]
        {
            new StorageMerge.OsDiskRow(20, "OS collision A", 1000, "healthy", "SATA", "OS-DUP"),
            new StorageMerge.OsDiskRow(21, "OS collision B", 1000, "healthy", "SATA", "OS-DUP"),
            new StorageMerge.OsDiskRow(22, "Physical collision", 1000, "healthy", "SATA", "PD-DUP"),
        };
        // The OS-DUP serial has exactly one physical candidate and PD-DUP has two. Duplication
        // therefore occurs on each side separately.
        var sameSerialPhysicalRows = new[]
        {
            new StorageMerge.PhysicalDiskMetadata("opaque-a", "OS candidate", 1000, "healthy", "SATA", "SSD", "OS-DUP", "Wrong slot"),
            new StorageMerge.PhysicalDiskMetadata("opaque-b", "PD candidate A", 1000, "healthy", "SATA", "SSD", "PD-DUP", "Slot A"),
            new StorageMerge.PhysicalDiskMetadata("opaque-c", "PD candidate B", 1000, "healthy", "SATA", "HDD", "PD-DUP", "Slot B"),
        };
        // Letters and per-letter figures are empty, so only the serial merge can change the rows.
        var duplicateInventory = StorageMerge.BuildWindowsInventory(sameSerialOsRows, sameSerialPhysicalRows,
            new Dictionary<int, List<string>>(), new Dictionary<string, (double, double)>());
        // All three rows must stay Unknown with no location. A duplicate on either side blocks
        // enrichment outright rather than letting the first candidate win.
        check("duplicate serial identities never label the wrong physical drive type or location",
            duplicateInventory.Count == 3 && duplicateInventory.All(disk =>
                disk.MediaType == "Unknown" && disk.PhysicalLocation == null));
        // The serials "0" and "0000" stand for placeholder values that match a physical row
        // exactly. The physical rows carry critical health and a different bus, so any transfer
        // would show up in the result.
        var placeholderSerialRows = new[]
        {
            new StorageMerge.OsDiskRow(30, "Placeholder zero", 1000, "healthy", "Unknown", "0"),
            new StorageMerge.OsDiskRow(31, "Placeholder zeros", 2000, "healthy", "Unknown", "0000"),
        };
        var placeholderPhysicalRows = new[]
        {
            new StorageMerge.PhysicalDiskMetadata("opaque-zero", "Wrong HDD", 1000, "critical", "USB", "HDD", "0", "Wrong bay"),
            new StorageMerge.PhysicalDiskMetadata("opaque-zeros", "Wrong SSD", 2000, "critical", "SATA", "SSD", "0000", "Wrong slot"),
        };
        var placeholderInventory = StorageMerge.BuildWindowsInventory(
            placeholderSerialRows, placeholderPhysicalRows, new Dictionary<int, List<string>>(),
            new Dictionary<string, (double, double)>());
        // Bus type must stay the OS row's "Unknown" rather than USB or SATA, and health must stay
        // "healthy" rather than "critical".
        check("placeholder serials cannot transfer drive type, location, or health",
            placeholderInventory.Count == 2 && placeholderInventory.All(disk =>
                disk.BusType == "Unknown" && disk.MediaType == "Unknown" &&
                disk.PhysicalLocation == null && disk.WindowsHealthState == "healthy"));
        // A failed optional PhysicalDisk query falls back to its default, so the MSFT_Disk
        // baseline is kept.
        var blockedPhysicalRows = new List<StorageMerge.PhysicalDiskMetadata>();
        // The reader throws, and ReadOptional must hand back the very fallback list it was given.
        // The check compares references, not just contents.
        var readBlocked = StorageMerge.ReadOptional(
            () => throw new UnauthorizedAccessException("fixture"), blockedPhysicalRows);
        var preservedRows = new[]
        {
            new StorageMerge.OsDiskRow(9, "Visible baseline", 500, "healthy", "USB", null)
        };
        // The empty fallback goes in as the physical rows, so only the OS row, its letter and its
        // per-letter figures shape the result.
        var preservedInventory = StorageMerge.BuildWindowsInventory(preservedRows, readBlocked,
            new Dictionary<int, List<string>> { [9] = ["E"] },
            new Dictionary<string, (double, double)> { ["E"] = (500, 250) });
        // The bus comes from the OS row. With no physical metadata, the media type stays
        // "Unknown".
        check("blocked PhysicalDisk enrichment cannot erase the MSFT_Disk baseline",
            ReferenceEquals(readBlocked, blockedPhysicalRows) &&
            preservedInventory.Count == 1 && preservedInventory[0].DiskNumber == 9 &&
            preservedInventory[0].Letters.SequenceEqual(["E"]) &&
            preservedInventory[0].BusType == "USB" &&
            preservedInventory[0].MediaType == "Unknown");
        // A Storage Spaces member proven by a Windows association is attached to its pool.
        var successfulMember = new SmartMember
        {
            MemberId = "spaces-member-1",
            Model = "Windows pool member",
            SerialSuffix = "A101",
            IdentityProvenance = "windows-object-id",
            BusType = "NVMe",
            MediaType = "SSD",
            HealthState = "healthy",
            RelationshipProvenance = "windows-storage-spaces-association",
            RelationshipConfidence = 1.0,
        };

        // These direct fixtures defend the production contract without launching smartctl.
        var sensors = new List<RawSensor>();
        // Disk 23 carries successfulMember and the attribution state "complete". Disk 40 passes
        // 1490.4 as its last positional argument, which the checks read back as FreeSpaceGB.
        var disks = new[]
        {
            new WinDisk(12, "External archive", ["E"], 25, "healthy", "USB", "HDD", 3726, "USB-EXAMPLE", "USB enclosure"),
            new WinDisk(23, "Windows storage pool", ["Z"], 50, "healthy", "Spaces", "SSD", 1863, "VIRTUAL-EXAMPLE", "Storage Spaces", null, [successfulMember], "complete"),
            // RAID is a controller/topology declaration, not proof of inferior or superior media
            // quality. A direct disk without a smartctl snapshot keeps its visible Windows facts.
            new WinDisk(40, "Firmware RAID", ["R"], 20, "healthy", "RAID", "SSD", 1863, null, "RAID controller",
                null, null, null, null, null, 1490.4),
        };
        // The sensor list is empty, member collection is off, and the reason string is what the
        // global member collection should report when controller members cannot be probed.
        var convenience = ConvenienceBuilder.BuildWithWindowsInventory(sensors, disks, false,
            "sealed controller probe unavailable", null, null);
        // Disk 40 must keep its own 1490.4 free and 1863 total. Disk 12 supplies no free figure
        // and must stay null instead of gaining a derived number.
        check("a Windows-only RAID volume keeps its Windows free-space figure " +
            "(2026-09-09: it was dropped)",
            convenience.Storage.Any(disk => disk.DiskNumber == 40 &&
                disk.FreeSpaceGB == 1490.4 && disk.TotalSpaceGB == 1863) &&
            convenience.Storage.Any(disk => disk.DiskNumber == 12 && disk.FreeSpaceGB == null));
        // With no sensors at all, each of the three Windows disks must still appear, with a null
        // temperature and its Windows bus and media types.
        check("Windows disk inventory survives a complete hardware-sensor outage",
            convenience.Storage.Count == 3 &&
            convenience.Storage.Any(disk => disk.DiskNumber == 12 && disk.BusType == "USB" &&
                disk.MediaType == "HDD" && disk.TempC == null) &&
            convenience.Storage.Any(disk => disk.DiskNumber == 23 && disk.BusType == "Spaces" &&
                disk.Members.Count == 1 && disk.MemberAttributionState == "complete") &&
            convenience.Storage.Any(disk => disk.DiskNumber == 40 && disk.BusType == "RAID" &&
                disk.MemberAttributionState == "unavailable"));
        // Disk 23 is complete and disk 40 is unavailable, so the combined state must be "partial",
        // and the reason is the string passed to the builder.
        check("mixed Storage Spaces and controller RAID never reports global member coverage as complete",
            convenience.StorageMemberCollection.State == "partial" &&
            convenience.StorageMemberCollection.Reason == "sealed controller probe unavailable");

        // The protected splash/daemon hardware cycle uses the same builder with its mandatory
        // empty sensor set.

        var protectedProbeCalled = false;
        // Only a direct USB disk is present, with no RAID or Spaces volume that would need
        // members.
        var standaloneDisks = new[]
        {
            new WinDisk(12, "External archive", ["E"], 25, "healthy", "USB", "HDD", 3726, "USB-EXAMPLE", "USB enclosure")
        };
        // A smart probe is supplied even though includeSmartMembers is false, so the check can
        // detect whether the builder ignores that flag.
        var protectedConvenience = ConvenienceBuilder.BuildWithWindowsInventory(
            [], standaloneDisks, includeSmartMembers: false, memberProbeUnavailableReason: "sealed controller probe unavailable",
            smartProbe: () =>
            {
                // The flag is set before the throw. The check still sees the call even if the
                // builder catches the exception.
                protectedProbeCalled = true;
                throw new InvalidOperationException("protected mode must not call this fixture");
            });
        check("protected empty-sensor storage path never launches a smart probe",
            !protectedProbeCalled && protectedConvenience.Storage.Count == 1);
        // The unavailable reason was supplied, yet with no array disk the collection must be
        // "not-applicable" with a null reason.
        check("standalone disks never inherit an unavailable RAID-member warning",
            protectedConvenience.StorageMemberCollection.State == "not-applicable" &&
            protectedConvenience.StorageMemberCollection.Reason == null);

        var raidDisks = new[]
        {
            new WinDisk(40, "Firmware RAID", ["R"], 20, "healthy", "RAID", "SSD", 1863, null, "RAID controller")
        };
        // No smart probe is passed. The RAID row must still be built and marked unavailable, not
        // dropped.
        var protectedRaid = ConvenienceBuilder.BuildWithWindowsInventory(
            [], raidDisks, includeSmartMembers: false, memberProbeUnavailableReason: "sealed controller probe unavailable");
        check("controller RAID survives an empty hardware-sensor cycle with honest unavailable members",
            protectedRaid.Storage.Count == 1 &&
            protectedRaid.Storage[0].MemberAttributionState == "unavailable" &&
            protectedRaid.StorageMemberCollection.State == "unavailable");
        // The list starts empty, so Apply must create exactly one row from the Windows disk;
        // Single() throws otherwise.
        var user = new List<StorageConvenience>();
        var userDisk = new WinDisk(42, "Controller RAID", ["R"], 20, "healthy", "RAID", "SSD", 1000, "RAID-IDENTITY-42");
        StorageMerge.Apply(user, [userDisk]);
        var userIdentity = user.Single().ArrayIdentity;
        // The serial differs only in casing and in a space versus a hyphen. The check expects the
        // same identity, so the derivation treats these two spellings as equal.
        var casingChanged = StorageMerge.UserConfirmedArrayIdentity(userDisk with { SerialNumber = "raid identity 42" });
        // Changing the bus from RAID to NVMe must yield null: this identity exists only for RAID
        // disks.
        var transportChanged = StorageMerge.UserConfirmedArrayIdentity(userDisk with { BusType = "NVMe" });
        // The identity must be 30 characters with the "ccoa1-" prefix. The serialized row must not
        // contain the serial with its separators removed, so even a normalized serial never
        // reaches the snapshot.
        check("user-confirmed RAID transport uses an opaque serial-scoped identity",
            userIdentity is { Length: 30 } && userIdentity.StartsWith("ccoa1-", StringComparison.Ordinal) &&
            userIdentity == casingChanged && transportChanged == null &&
            !JsonSerializer.Serialize(user.Single(), SnapshotWriter.Json).Contains("RAIDIDENTITY42", StringComparison.Ordinal));
        // A RAID topology row with no members yet, which SmartMembers.Apply fills in place.
        var raidTopology = new List<StorageConvenience>
        {
            new() { Name = "Firmware RAID", DiskNumber = 41, HealthState = "healthy" }
        };
        // A single device reported under a RAID volume model stands in for the array itself rather
        // than for one of its physical members.
        var raidPseudoVolume = CreateSmartMember("RAID-VOLUME-41", "Intel Raid 0 Volume", false, "healthy",
            null, "/dev/sda", null);
        // The probe reports "complete", but its only member is the pseudo-volume.
        var topologyMembers = SmartMembers.Apply(raidTopology,
            [CreateWinDisk(41, "Firmware RAID", "RAID", "SSD", "healthy", null, null, Array.Empty<string>())],
            new SmartProbeResult("complete", null, null, [raidPseudoVolume]), null);
        // A complete probe that returns no physical member must still leave the array "partial",
        // with the inventory-incomplete reason code.
        check("a RAID pseudo-volume cannot make an empty physical-member inventory complete",
            raidTopology[0].Members.Count == 0 &&
            raidTopology[0].MemberAttributionState == "partial" &&
            topologyMembers.State == "partial" &&
            topologyMembers.ReasonCode == "array-member-inventory-incomplete");

        // The sealed path above retains the original platform contract. Developer-only storage
        // merging is host-selected, so tests can exercise the same builder without a subprocess.
        var developerProbeCalls = 0;
        // With includeSmartMembers true, the probe must run even when the sensor and disk lists
        // are both empty.
        _ = ConvenienceBuilder.BuildWithWindowsInventory([], Array.Empty<WinDisk>(), includeSmartMembers: true, smartProbe: () =>
        {
            developerProbeCalls++;
            return new SmartProbeResult("complete", null, null, []);
        });
        check("developer empty-sensor storage path invokes its supplied smart probe exactly once",
            developerProbeCalls == 1);

        // This payload declares only an NVMe device type and has no rotation_rate.
        using var nvme = JsonDocument.Parse("{\"device\":{\"type\":\"nvme\"}}");
        // A rotation_rate of 0 must map to "SSD" despite the variable name; the checks below go by
        // the value.
        using var declaredHdd = JsonDocument.Parse("{\"rotation_rate\":0}");
        using var rotatingHdd = JsonDocument.Parse("{\"rotation_rate\":7200}");
        // A negative rate is malformed and must map to "Unknown", not to either media type.
        using var malformedRotation = JsonDocument.Parse("{\"rotation_rate\":-1}");
        // 1e999 is a valid JSON number token, but read as a double it overflows to infinity. The
        // evidence reports WasFinite false and the media type stays "Unknown".
        using var nonfiniteRotation = JsonDocument.Parse("{\"rotation_rate\":1e999}");
        var rotatingEvidence = SmartMembers.MediaEvidenceFromSmartEvidence(rotatingHdd.RootElement);
        var nonfiniteEvidence = SmartMembers.MediaEvidenceFromSmartEvidence(nonfiniteRotation.RootElement);
        // Worked cases: no rate gives Unknown, 0 gives SSD, 7200 gives HDD, -1 gives Unknown,
        // 1e999 gives Unknown. The NVMe device type alone never implies SSD.
        check(
            "media type requires rotation evidence instead of assuming every NVMe device is an SSD",
            SmartMembers.MediaTypeFromSmartEvidence(nvme.RootElement) == "Unknown" &&
            SmartMembers.MediaTypeFromSmartEvidence(declaredHdd.RootElement) == "SSD" &&
            SmartMembers.MediaTypeFromSmartEvidence(rotatingHdd.RootElement) == "HDD" &&
            SmartMembers.MediaTypeFromSmartEvidence(malformedRotation.RootElement) == "Unknown" &&
            SmartMembers.MediaTypeFromSmartEvidence(nonfiniteRotation.RootElement) == "Unknown" &&
            rotatingEvidence.WasFinite && !nonfiniteEvidence.WasFinite);

        // Keep the LHM identifier as a stable physical-drive key.
        var identifiedDuplicates = new List<RawSensor>
        {
            new() { HardwareType = "Storage", HardwareName = "SAME DIRECT MODEL", HardwareIdentifier = "/storage/1", SensorType = "Temperature", SensorName = "Temperature", Value = 31f },
            new() { HardwareType = "Storage", HardwareName = "SAME DIRECT MODEL", HardwareIdentifier = "/storage/2", SensorType = "Temperature", SensorName = "Temperature", Value = 42f },
        };
        // Both sensors share a hardware name but not a hardware identifier, so the identifier must
        // be what keeps them apart.
        var identifiedConvenience = new List<StorageConvenience>();
        // BuildStorage appends to the list passed in rather than returning a new one.
        ConvenienceBuilder.BuildStorage(identifiedDuplicates, identifiedConvenience);
        // The two rows must keep their own temperatures, 31 then 42, in sensor order.
        check("duplicate LHM storage models remain separate physical rows",
            identifiedConvenience.Count == 2 &&
            identifiedConvenience.Select(disk => disk.TempC).SequenceEqual([31.0, 42.0]));

        // All three readings share "/storage/lhm/61": a temperature of 61, a Life level of 0 and a
        // Total Space of 1000. These match Windows disk 61's model and size.
        var nvmeSensors = new List<RawSensor>
        {
            new RawSensor
            {
                HardwareType = "Storage", HardwareName = "SAME MODEL SSD",
                HardwareIdentifier = "/storage/lhm/61", SensorType = "Temperature", SensorName = "Temperature",
                Value = 61f
            },
            new RawSensor
            {
                HardwareType = "Storage", HardwareName = "SAME MODEL SSD",
                HardwareIdentifier = "/storage/lhm/61", SensorType = "Level", SensorName = "Life", Value = 0f
            },
            new RawSensor
            {
                HardwareType = "Storage", HardwareName = "SAME MODEL SSD",
                HardwareIdentifier = "/storage/lhm/61", SensorType = "Data",
                SensorName = "Total Space", Value = 1000f
            }
        };
        var nvmeDisks = new[]
        {
            new WinDisk(61, "SAME MODEL SSD", ["C"], 30, "healthy", "NVMe", "SSD", 1000, "WINDOWS-61", "Slot 1")
        };
        // Model and size agree with disk 61, but the identifier is not a canonical direct-drive
        // path, so the sensor row must not join the disk.
        var exactLhm = ConvenienceBuilder.BuildWithWindowsInventory(nvmeSensors, nvmeDisks, false,
            "sealed controller probe unavailable", null, null);
        var exactDisk = exactLhm.Storage.Single();
        // Single() here also asserts that exactly one LHM drive is withheld. Any other count
        // throws instead of failing the check.
        var withheldLhm = exactLhm.StorageMemberCollection.UnassignedMembers.Single();
        // The Windows disk keeps its healthy state with no temperature or life. The withheld
        // member carries temperature 61 and life 0, which maps to critical health.
        check("LHM model and size cannot cross-wire health onto a Windows drive",
            exactDisk.DiskNumber == 61 && exactDisk.HealthState == "healthy" &&
            exactDisk.TempC == null && exactDisk.RemainingLifePercent == null &&
            withheldLhm.Model == "SAME MODEL SSD" && withheldLhm.HealthState == "critical" &&
            withheldLhm.TempC == 61 && withheldLhm.RemainingLifePercent == 0 &&
            withheldLhm.RelationshipProvenance == "lhm-drive-unverified" &&
            exactLhm.StorageMemberCollection.ReasonCode == "drive-identity-ambiguous");

        // These rows are already storage entries whose identifiers "/nvme/61" and "/hdd/64" end in
        // the numbers of the Windows disks they should enrich.
        var exactSensors = new List<StorageConvenience>
        {
            new()
            {
                SensorHardwareIdentifier = "/nvme/61", Name = "Unknown drive", TempC = 61,
                HealthPercent = 4, RemainingLifePercent = 4, RemainingLifeSource = "smart-endurance",
                HealthState = "critical", HealthSource = "smart-endurance",
                HealthReasons = ["Device-reported remaining life: 4%"], UsedSpacePercent = 99, ActivityPercent = 37,
                ReadActivityPercent = 12, WriteActivityPercent = 25, ReadRateBytes = 1000, WriteRateBytes = 2000,
                TotalSpaceGB = 999, FreeSpaceGB = 7, PowerOnHours = 444
            },
            new()
            {
                SensorHardwareIdentifier = "/hdd/64", Name = "Unknown drive", TempC = 42, ActivityPercent = 9,
                PowerOnHours = 55, TotalSpaceGB = 15
            }
        };
        var exactDisks = new[]
        {
            new WinDisk(61, "Windows system drive", ["C"], 30, "healthy", "NVMe", "SSD", 1000, "WINDOWS-61", "Slot 1"),
            new WinDisk(64, "USB backup", ["D"], 20, "healthy", "USB", "HDD", 16, "WINDOWS-64", "USB enclosure")
        };
        // The returned list holds rows that could not be attached. Zero means both sensor rows
        // found their exact disk.
        var identified = StorageMerge.Apply(exactSensors, exactDisks);
        var firstMerged = exactSensors.Single(disk => disk.DiskNumber == 61);
        var secondMerged = exactSensors.Single(disk => disk.DiskNumber == 64);
        // Windows facts replace sensor facts for name, letters, size and usage. For disk 61 that
        // means 1000 rather than 999 total and 30 rather than 99 percent used. Sensor temperature,
        // life, health, activity and power-on hours are kept. Disk 64 has no sensor health, so it
        // stays healthy.
        check("canonical LHM direct-drive identifiers enrich only their exact Windows disks",
            identified.Count == 0 &&
            firstMerged.Name == "Windows system drive (C:)" && firstMerged.DriveLetters == "C" &&
            firstMerged.TotalSpaceGB == 1000 && firstMerged.UsedSpacePercent == 30 &&
            firstMerged.BusType == "NVMe" && firstMerged.MediaType == "SSD" &&
            firstMerged.TempC == 61 && firstMerged.RemainingLifePercent == 4 &&
            firstMerged.HealthState == "critical" && firstMerged.HealthSource == "smart-endurance" &&
            firstMerged.ActivityPercent == 37 && firstMerged.ReadRateBytes == 1000 &&
            firstMerged.PowerOnHours == 444 &&
            secondMerged.Name == "USB backup (D:)" && secondMerged.DriveLetters == "D" &&
            secondMerged.TotalSpaceGB == 16 && secondMerged.TempC == 42 &&
            secondMerged.ActivityPercent == 9 && secondMerged.PowerOnHours == 55 &&
            secondMerged.HealthState == "healthy");

        // Rows 70 and 71 point at RAID and Spaces volumes, two rows share "/nvme/72", and
        // "/storage/lhm/73" is not a canonical path. Each case must be refused.
        var malformedStorageRows = new List<StorageConvenience>
        {
            new() { SensorHardwareIdentifier = "/nvme/70", Name = "RAID-looking sensor", TempC = 70, HealthState = "critical" },
            new() { SensorHardwareIdentifier = "/hdd/71", Name = "Spaces-looking sensor", TempC = 71, HealthState = "critical" },
            new() { SensorHardwareIdentifier = "/nvme/72", Name = "Duplicate first", TempC = 72 },
            new() { SensorHardwareIdentifier = "/nvme/72", Name = "Duplicate second", TempC = 73 },
            new() { SensorHardwareIdentifier = "/storage/lhm/73", Name = "Malformed path", TempC = 74 },
        };
        var malformedDisks = new[]
        {
            new WinDisk(70, "Intel RAID volume", ["R"], 20, "healthy", "RAID", "SSD", 1000, "RAID-70"),
            new WinDisk(71, "Storage Spaces volume", ["S"], 20, "healthy", "Spaces", "SSD", 1000, "SPACES-71"),
            new WinDisk(72, "Direct duplicate target", ["T"], 20, "healthy", "NVMe", "SSD", 1000, "WINDOWS-72"),
            new WinDisk(73, "Malformed target", ["U"], 20, "healthy", "NVMe", "SSD", 1000, "WINDOWS-73"),
        };
        var malformedResult = StorageMerge.Apply(malformedStorageRows, malformedDisks);
        // Every remaining row must lack a temperature and be healthy, which the original sensor
        // rows do not satisfy. Apply therefore removes or rewrites them, and all five come back as
        // unverified members.
        check("canonical sensor identity fails closed for RAID, Spaces, duplicate, and malformed paths",
            malformedResult.Count == 5 &&
            malformedStorageRows.All(disk => disk.TempC == null && disk.HealthState == "healthy") &&
            malformedResult.All(member => member.RelationshipProvenance == "lhm-drive-unverified"));

        // Both disks are 1000 GB, the same as the nvmeSensors Total Space, but neither name
        // matches the sensor's hardware name.
        var sameSizeWindowsDisks = new[]
        {
            new WinDisk(62, "WINDOWS DISK A", ["D"], 20, "healthy", "SATA", "SSD", 1000, "WINDOWS-62", "Bay 1"),
            new WinDisk(63, "WINDOWS DISK B", ["E"], 40, "healthy", "USB", "SSD", 1000, "WINDOWS-63", "USB enclosure")
        };
        var unmatchedMerge = ConvenienceBuilder.BuildWithWindowsInventory(nvmeSensors, sameSizeWindowsDisks, false,
            "sealed controller probe unavailable", null, null);
        // Equal capacity must not pick either disk. The single sensor drive goes to the unassigned
        // list as unverified.
        check("same-size Windows disks never inherit an unmatched sensor row",
            unmatchedMerge.Storage.Count == 2 &&
            unmatchedMerge.Storage.All(disk => disk.TempC == null && disk.RemainingLifePercent == null &&
                disk.HealthState == "healthy") &&
            unmatchedMerge.StorageMemberCollection.UnassignedMembers.Count == 1 &&
            unmatchedMerge.StorageMemberCollection.UnassignedMembers[0].RelationshipProvenance == "lhm-drive-unverified");
        // Same capacity does not prove the same disk. Without readOk/MODEL/SERIAL/compatible media
        // evidence, a Windows-only disk stays its Windows disk and the LHM drive stays in its own
        // explicit list instead of inheriting temperature or another correct-looking drive's health.
        var ambiguousSensors = new List<RawSensor>
        {
            new() { HardwareType = "Storage", HardwareName = "UNRELATED SENSOR NAME", HardwareIdentifier = "/storage/lhm/usb", SensorType = "Temperature", SensorName = "Temperature", Value = 72 },
            new() { HardwareType = "Storage", HardwareName = "UNRELATED SENSOR NAME", HardwareIdentifier = "/storage/lhm/usb", SensorType = "Level", SensorName = "Life", Value = 4 },
            new() { HardwareType = "Storage", HardwareName = "UNRELATED SENSOR NAME", HardwareIdentifier = "/storage/lhm/usb", SensorType = "Data", SensorName = "Total Space", Value = 2000 },
        };
        // The disk's size of 2000 equals the sensor's Total Space of 2000, and nothing else links
        // them.
        var ambiguousDisks = new[]
        {
            new WinDisk(64, "External backup", ["F"], 10, "healthy", "USB", "HDD", 2000, "WINDOWS-64", "USB enclosure")
        };
        var ambiguousMerge = ConvenienceBuilder.BuildWithWindowsInventory(
            ambiguousSensors, ambiguousDisks, false, "sealed controller probe unavailable", null, null);
        // The Windows name must lead the row, and the sensor temperature of 72 must appear only on
        // the unassigned member.
        check("former USB ghost merge cannot transfer sensor health by size",
            ambiguousMerge.Storage.Count == 1 &&
            ambiguousMerge.Storage[0].Name.StartsWith("External backup", StringComparison.Ordinal) &&
            ambiguousMerge.Storage[0].TempC == null && ambiguousMerge.Storage[0].RemainingLifePercent == null &&
            ambiguousMerge.StorageMemberCollection.UnassignedMembers.Single().TempC == 72);

        // This drive reports only a capacity of 4000 and an activity load, with no temperature or
        // life.
        var sameSizeSensors = new List<RawSensor>
        {
            new()
            {
                HardwareType = "Storage", HardwareName = "SECOND LHM DRIVE",
                HardwareIdentifier = "/storage/lhm/capacity-only", SensorType = "Data",
                SensorName = "Total Space", Value = 4000f
            },
            new()
            {
                HardwareType = "Storage", HardwareName = "SECOND LHM DRIVE",
                HardwareIdentifier = "/storage/lhm/capacity-only", SensorType = "Load",
                SensorName = "Total Activity", Value = 37f
            }
        };
        var sameSizeDisks = new[]
        {
            new WinDisk(65, "Visible Windows disk", ["C"], 10, "healthy", "NVMe", "SSD", 1000,
                "WINDOWS-65", "Slot 1")
        };
        var preservedSameSize = ConvenienceBuilder.BuildWithWindowsInventory(
            sameSizeSensors, sameSizeDisks, false, "sealed controller probe unavailable",
            null, null);
        var withheldSameSize = preservedSameSize.StorageMemberCollection.UnassignedMembers.Single();
        // The capacity-only drive must surface as an unassigned member with CapacityGB 4000 beside
        // the unrelated Windows disk 65.
        check("a capacity-only LHM drive stays visible beside a partial Windows inventory",
            preservedSameSize.Storage.Count == 1 &&
            preservedSameSize.Storage[0].DiskNumber == 65 &&
            withheldSameSize.Model == "SECOND LHM DRIVE" &&
            withheldSameSize.CapacityGB == 4000 &&
            withheldSameSize.RelationshipProvenance == "lhm-drive-unverified");
        // With an empty Windows list, the LHM drive itself becomes the storage row, named from its
        // hardware name.
        var lhmOnlyInventory = ConvenienceBuilder.BuildWithWindowsInventory(
            ambiguousSensors, [], false, "sealed controller probe unavailable",
            null, null);
        check("LHM storage remains visible when the Windows inventory is unavailable",
            lhmOnlyInventory.Storage.Count == 1 &&
            lhmOnlyInventory.Storage[0].Name == "UNRELATED SENSOR NAME" &&
            lhmOnlyInventory.Storage[0].TempC == 72 &&
            lhmOnlyInventory.Storage[0].RemainingLifePercent == 4);

        var controllerWarning = new List<StorageConvenience>();
        // CreateWinDisk's seventh argument is the controller's serial list and its last is the
        // drive letters. Both are passed as null or a single letter here.
        StorageMerge.Apply(controllerWarning,
            [CreateWinDisk(7, "Controller RAID Volume", "RAID", "SSD", "warning", null, null, ["Z"])]);
        var warning = controllerWarning.Single();
        // No size is passed, so the total of 1000 is whatever CreateWinDisk supplies. Health stays
        // the categorical "warning" with no percentage.
        check("controller-only health stays categorical without invented life percentage",
            warning.HealthState == "warning" && warning.RemainingLifePercent == null &&
            warning.HealthPercent == null && warning.HealthSource == "windows-health" &&
            warning.BusType == "RAID" && warning.MediaType == "SSD" && warning.TotalSpaceGB == 1000);

        // Identity is the sole acceptance test. A second equally-sized SMART member must not be
        // discarded, and the matching observation must be two distinct suffix-bearing disks.
        var twoDrives = new List<StorageConvenience>
        {
            new() { Name = "SSD RAID", DiskNumber = 1, HealthState = "healthy" }
        };
        // Same model and same size, with different serials and different ports on one controller
        // path.
        var duplicateMembers = new[]
        {
            CreateSmartMember("SERIAL-A111", "SAME MODEL 1TB", false, "healthy", null, "/dev/csmi0,28", null),
            CreateSmartMember("SERIAL-B222", "SAME MODEL 1TB", false, "healthy", null, "/dev/csmi0,29", null)
        };
        // The RAID disk lists no controller serials, so nothing proves which drives belong to it.
        var duplicateResult = SmartMembers.Apply(twoDrives,
            [CreateWinDisk(1, "SSD RAID", "RAID", "SSD", "healthy", null, null, Array.Empty<string>())],
            new SmartProbeResult("complete", null, null, duplicateMembers), null);
        // Neither member is attached. Both stay unassigned with distinct ids, marked
        // single-compatible-array with confidence 0.65.
        check("duplicate member models retain two stable physical identities",
            twoDrives[0].Members.Count == 0 &&
            duplicateResult.UnassignedMembers.Select(member => member.MemberId).Distinct(StringComparer.Ordinal).Count() == 2 &&
            duplicateResult.UnassignedMembers.All(member => member.RelationshipProvenance == "single-compatible-array" && member.RelationshipConfidence == 0.65));

        // Both members share one serial and one model and differ only in their device path.
        var sameSerial = new[]
        {
            CreateSmartMember("VENDOR-PLACEHOLDER", "DUPLICATE SERIAL SSD", false, "healthy", null, "/dev/csmi0,30", null),
            CreateSmartMember("VENDOR-PLACEHOLDER", "DUPLICATE SERIAL SSD", false, "healthy", null, "/dev/csmi0,31", null)
        };
        var sameSerialResult = SmartMembers.Apply([
            new StorageConvenience { Name = "SSD RAID", DiskNumber = 3, HealthState = "healthy" }
        ],
        [CreateWinDisk(3, "SSD RAID", "RAID", "SSD", "healthy", null, null, Array.Empty<string>())],
        new SmartProbeResult("complete", null, null, sameSerial), null);
        // Serial and model are identical, so the distinct ids must draw on the controller port as
        // well as the serial.
        check("duplicate vendor serials on different controller ports remain distinct physical drives",
            sameSerialResult.UnassignedMembers.Count == 2 &&
            sameSerialResult.UnassignedMembers.Select(member => member.MemberId).Distinct(StringComparer.Ordinal).Count() == 2);

        var controllerWithDuplicates = new List<StorageConvenience>
        {
            new() { Name = "Controller list with duplicate serials", DiskNumber = 4, HealthState = "healthy" }
        };
        // The controller serial list names the shared serial twice, against the two sameSerial
        // members.
        SmartMembers.Apply(controllerWithDuplicates,
            [CreateWinDisk(4, "Controller list with duplicate serials", "RAID", "SSD", "healthy", null,
                ["VENDOR-PLACEHOLDER", "VENDOR-PLACEHOLDER"], Array.Empty<string>())],
            new SmartProbeResult("complete", null, null, sameSerial), null);
        // A repeated serial cannot prove the member count. The array stays partial, and its reason
        // mentions inference.
        check("duplicate controller serials cannot prove a complete RAID member count",
            controllerWithDuplicates[0].Members.Count == 0 &&
            controllerWithDuplicates[0].MemberAttributionState == "partial" &&
            (controllerWithDuplicates[0].MemberAttributionReason?.Contains("inferred", StringComparison.OrdinalIgnoreCase) ?? false));
        // Worked example: "/dev/csmi0,28" becomes controller "csmi0" and port 28, and the order of
        // the probe's members is kept.
        check("proven controller and port survive member normalization",
            duplicateResult.UnassignedMembers.Select(member => (member.Controller, member.Port))
                .SequenceEqual([("csmi0", 28), ("csmi0", 29)]));
        // SnapshotWriter.Json is the serializer setting used for customer snapshots, so this
        // output shows what a snapshot would expose.
        var customerMembers = JsonSerializer.Serialize(duplicateResult, SnapshotWriter.Json);
        // The suffix is the last four characters of the serial, "A111" from "SERIAL-A111". The
        // full serial and any "serial" property must be absent.
        check("customer snapshot exposes serial suffix but never full member serial",
            customerMembers.Contains("\"serialSuffix\":\"A111\"", StringComparison.Ordinal) &&
            customerMembers.Contains("\"serialSuffix\":\"B222\"", StringComparison.Ordinal) &&
            !customerMembers.Contains("SERIAL-A111", StringComparison.Ordinal) &&
            !customerMembers.Contains("\"serial\":", StringComparison.Ordinal));

        var debugMember = duplicateResult.UnassignedMembers.Single(member => member.SerialSuffix == "A111");
        // The member being serialized already passed through Apply, so its id and suffix are the
        // normalized ones.
        var debugJson = SmartMembers.BuildDebugJsonForTest(
            new SmartProbeResult("complete", null, null, [debugMember]));
        // The diagnostics must carry the suffix and member id but no full serial and no fullSerial
        // field.
        check("shareable SMART diagnostics never contain a full drive serial",
            debugJson.Contains("A111", StringComparison.Ordinal) && debugJson.Contains(debugMember.MemberId, StringComparison.Ordinal) &&
            !debugJson.Contains("SERIAL-A111", StringComparison.Ordinal) &&
            !debugJson.Contains("fullSerial", StringComparison.Ordinal));

        // Both inferred members stay in the global unassigned list, and neither the array nor the
        // overall result claims completeness.
        check("inferred duplicate members remain globally visible instead of falsely joined",
            duplicateResult.State == "partial" && duplicateResult.UnassignedMembers.Count == 2 &&
            twoDrives[0].MemberAttributionState == "partial");

        var likelyArray = new List<StorageConvenience>
        {
            new()
            {
                Name = "Likely SSD RAID", DiskNumber = 2, HealthState = "healthy",
                HealthSource = "windows-health"
            }
        };
        // A warning member that would change the array's health if it were attached.
        var likelyMember = CreateSmartMember("SERIAL-WARN", "LIKELY MEMBER", false, "warning", null, "/dev/csmi0,0", null);
        likelyMember.HealthReasons.Add("Synthetic fixture warning");
        // A single RAID array of the same media type, with no controller serial list, is the only
        // inferred candidate.
        var likelyResult = SmartMembers.Apply(likelyArray,
            [CreateWinDisk(2, "Likely SSD RAID", "RAID", "SSD", "healthy", null, null, Array.Empty<string>())],
            new SmartProbeResult("complete", null, null, [likelyMember]), null);
        // The returned copy carries array disk 2 and confidence 0.65, while likelyMember itself
        // keeps null values. The array keeps its healthy state and has no worst member.
        check("inferred failing member cannot alter array health or worst-member identity",
            likelyArray[0].HealthState == "healthy" && likelyArray[0].WorstMemberId == null &&
            likelyArray[0].Members.Count == 0 &&
            likelyResult.UnassignedMembers.Single().HealthState == "warning" &&
            likelyResult.UnassignedMembers.Single().ArrayDiskNumber == 2 &&
            likelyResult.UnassignedMembers.Single().RelationshipConfidence == 0.65 &&
            likelyMember.ArrayDiskNumber == null && likelyMember.RelationshipConfidence == null);

        // Two arrays with no health set and the same media type, so a single member fits either
        // one.
        var practicallyAmbiguousArrays = new List<StorageConvenience>
        {
            new() { Name = "SSD RAID A", DiskNumber = 10 },
            new() { Name = "SSD RAID B", DiskNumber = 11 }
        };
        var sharedMember = CreateSmartMember("SERIAL-C333", "SAME SSD MODEL", false, "healthy", null, "/dev/csmi0,0", null);
        var sharedResult = SmartMembers.Apply(practicallyAmbiguousArrays,
            [CreateWinDisk(10, "SSD RAID A", "RAID", "SSD", "healthy", null, null, Array.Empty<string>()),
             CreateWinDisk(11, "SSD RAID B", "RAID", "SSD", "healthy", null, null, Array.Empty<string>())],
            new SmartProbeResult("complete", null, null, [sharedMember]), null);
        // Both arrays and the overall result are "ambiguous", and the member has no array guess.
        // The input member's id stays empty, since ids are given only to the returned copies.
        check("two same-media arrays never receive a guessed member",
            practicallyAmbiguousArrays.All(array => array.Members.Count == 0 && array.MemberAttributionState == "ambiguous") &&
            sharedResult.State == "ambiguous" &&
            sharedResult.UnassignedMembers.Single().Model == sharedMember.Model &&
            sharedResult.UnassignedMembers.Single().ArrayDiskNumber == null &&
            sharedMember.ArrayDiskNumber == null &&
            sharedMember.MemberId.Length == 0);

        // The same probe result can be applied to a changed topology; its members are copied,
        // never mutated.
        var reusableSerial = CreateSmartMember("SERIAL-REUSE", "REUSABLE SSD", false, "healthy", null, "/dev/csmi0,0", null);
        // One probe result is applied to two different topologies to show that Apply does not
        // write into it.
        var reusableProbe = new SmartProbeResult("complete", null, null, [reusableSerial]);
        // A single compatible array yields the guess of disk 50 on the returned copy.
        var firstReuseResult = SmartMembers.Apply([
            new StorageConvenience { Name = "First RAID", DiskNumber = 50 }
        ],
        [CreateWinDisk(50, "First RAID", "RAID", "SSD", "healthy", null, null, Array.Empty<string>())],
        reusableProbe, null);
        // The same member now fits two arrays, so no guess may be made.
        var secondReuseResult = SmartMembers.Apply([
            new StorageConvenience { Name = "Second RAID A", DiskNumber = 51 },
            new StorageConvenience { Name = "Second RAID B", DiskNumber = 52 }
        ],
        [CreateWinDisk(51, "Second RAID A", "RAID", "SSD", "healthy", null, null, Array.Empty<string>()),
         CreateWinDisk(52, "Second RAID B", "RAID", "SSD", "healthy", null, null, Array.Empty<string>())],
        reusableProbe, null);
        // The earlier guess of 50 must not leak into the second result or into the cached member.
        check("cached probe members never retain an array guess when topology changes",
            firstReuseResult.UnassignedMembers.Single().ArrayDiskNumber == 50 &&
            secondReuseResult.State == "ambiguous" &&
            secondReuseResult.UnassignedMembers.Single().ArrayDiskNumber == null &&
            secondReuseResult.UnassignedMembers.Single().RelationshipConfidence == null &&
            reusableSerial.ArrayDiskNumber == null && reusableSerial.RelationshipConfidence == null);
        var fourDriveArray = new List<StorageConvenience>
        {
            new() { Name = "Four-drive RAID", DiskNumber = 53 }
        };
        var onlyOneMember = CreateSmartMember("SERIAL-ONE1", "ONE OF FOUR", false, "healthy", null, "/dev/csmi0,0", null);
        // The controller lists four serials, and only the first is returned by the probe.
        var fourDriveResult = SmartMembers.Apply(fourDriveArray,
            [CreateWinDisk(53, "Four-drive RAID", "RAID", "SSD", "healthy", null,
                ["SERIAL-ONE1", "SERIAL-TWO2", "SERIAL-THR3", "SERIAL-FOR4"], Array.Empty<string>())],
            new SmartProbeResult("complete", null, null, [onlyOneMember]), null);
        // The one proven member is attached, but three of four are missing, so the array and the
        // result stay partial.
        check("one returned drive cannot make a four-drive RAID inventory complete",
            fourDriveArray[0].Members.Count == 1 &&
            fourDriveArray[0].MemberAttributionState == "partial" &&
            fourDriveResult.State == "partial" &&
            fourDriveResult.ReasonCode == "array-member-inventory-incomplete");
        // Two NVMe disks share the member's model name exactly.
        var sameModelArrays = new List<StorageConvenience>
        {
            new() { Name = "DUPLICATE MODEL", DiskNumber = 20 },
            new() { Name = "DUPLICATE MODEL", DiskNumber = 21 }
        };
        var directDisk = CreateSmartMember("SERIAL-D444", "DUPLICATE MODEL", false, "healthy", null, "/dev/nvme0", null);
        var directResult = SmartMembers.Apply(sameModelArrays,
            [CreateWinDisk(20, "DUPLICATE MODEL", "NVMe", "SSD", "healthy", null, null, Array.Empty<string>()),
             CreateWinDisk(21, "DUPLICATE MODEL", "NVMe", "SSD", "healthy", null, null, Array.Empty<string>())],
            new SmartProbeResult("complete", null, null, [directDisk]), null);
        // With two equal candidates, the member stays unassigned but receives an id, and the
        // reason is identity ambiguity.
        check("ambiguous direct-disk identity remains globally visible and unassigned",
            sameModelArrays.All(array => array.Members.Count == 0) &&
            directResult.UnassignedMembers.Single().Model == directDisk.Model &&
            directResult.UnassignedMembers.Single().MemberId.Length > 0 &&
            directResult.ReasonCode == "drive-identity-ambiguous");
        var matchingModel = new List<StorageConvenience>
        {
            new() { Name = "MATCHING MODEL", DiskNumber = 22 }
        };
        // The measured capacity of 2000 differs from the size CreateWinDisk gives the Windows
        // disk.
        var sizeMismatchedMember = CreateSmartMember("SERIAL-SIZE", "MATCHING MODEL", false, "healthy", null, "/dev/nvme1", 2000);
        var matchingModelResult = SmartMembers.Apply(matchingModel,
            [CreateWinDisk(22, "MATCHING MODEL", "NVMe", "SSD", "healthy", null, null, Array.Empty<string>())],
            new SmartProbeResult("complete", null, null, [sizeMismatchedMember]), null);
        // A matching model with an incompatible capacity gives no attachment, though the member
        // still gets an id.
        check("unique-model-size provenance requires a compatible measured capacity",
            matchingModel[0].Members.Count == 0 &&
            matchingModelResult.UnassignedMembers.Single().Model == sizeMismatchedMember.Model &&
            matchingModelResult.UnassignedMembers.Single().MemberId.Length > 0);
        // The standalone disk already carries temperature and life figures, and the member must
        // not overwrite them.
        var standaloneDisk = new StorageConvenience
        {
            Name = "UNIQUE STANDALONE SSD", DiskNumber = 24, HealthState = "healthy", HealthSource = "windows-health",
            TempC = 31, RemainingLifePercent = 100, HealthPercent = 100
        };
        // Model and the capacity of 1000 both match disk 24. The member is set to warning and a
        // temperature of 79, so any transfer would be visible.
        var guessedDuplicate = CreateSmartMember("SERIAL-HEURISTIC", "UNIQUE STANDALONE SSD", false, "warning", 12,
            "/dev/nvme24", 1000);
        guessedDuplicate.TempC = 79;
        guessedDuplicate.HealthReasons.Add("Synthetic warning must stay unassigned");
        var standaloneResult = SmartMembers.Apply([standaloneDisk],
            [CreateWinDisk(24, "UNIQUE STANDALONE SSD", "NVMe", "SSD", "healthy", null, null, Array.Empty<string>())],
            new SmartProbeResult("complete", null, null, [guessedDuplicate]), null);
        // The returned copy is labelled unique-model-size with confidence 0.9 yet stays
        // unassigned. The disk keeps 31 degrees and 100 percent life, and the input member stays
        // "unresolved".
        check("model and size guesses cannot alter a named standalone drive",
            standaloneDisk.HealthState == "healthy" && standaloneDisk.TempC == 31 &&
            standaloneDisk.RemainingLifePercent == 100 && standaloneDisk.Members.Count == 0 &&
            standaloneResult.UnassignedMembers.Single().Model == guessedDuplicate.Model &&
            standaloneResult.UnassignedMembers.Single().RelationshipProvenance == "unique-model-size" &&
            standaloneResult.UnassignedMembers.Single().RelationshipConfidence == 0.9 &&
            guessedDuplicate.RelationshipProvenance == "unresolved" &&
            standaloneResult.ReasonCode == "drive-identity-ambiguous");
        var storageSpacesMatch = new List<StorageConvenience> { new() { Name = "Storage Spaces virtual disk", DiskNumber = 23 } };
        // A member whose model matches, offered to a Spaces disk that has no association data.
        var someoneElsesMember = CreateSmartMember("SERIAL-SPACES", "MATCHING MODEL", false, "healthy", null, "/dev/csmi0,0", null);
        var storageSpacesResult = SmartMembers.Apply(storageSpacesMatch,
            [CreateWinDisk(23, "Storage Spaces virtual disk", "Spaces", "SSD", "healthy", null, null, Array.Empty<string>())],
            new SmartProbeResult("complete", null, null, [someoneElsesMember]), null);
        // A Spaces disk without MSFT_VirtualDiskToPhysicalDisk evidence is "unavailable", and its
        // reason names that association.
        check("Storage Spaces members require explicit virtual-to-physical relationship evidence",
            storageSpacesMatch[0].Members.Count == 0 &&
            storageSpacesMatch[0].MemberAttributionState == "unavailable" &&
            (storageSpacesMatch[0].MemberAttributionReason?.Contains("MSFT_VirtualDiskToPhysicalDisk", StringComparison.Ordinal) ?? false) &&
            storageSpacesResult.UnassignedMembers.Single().Model == someoneElsesMember.Model &&
            storageSpacesResult.UnassignedMembers.Single().MemberId.Length > 0);

        var hddArray = new List<StorageConvenience>
        {
            new()
            {
                Name = "HDD RAID", DiskNumber = 30, HealthState = "healthy",
                HealthSource = "windows-health"
            }
        };
        // The third argument is true for both HDD fixtures, and their ports 4 and 5 are distinct.
        var hddMember = CreateSmartMember("SERIAL-E555", "HDD MODEL", true, "healthy", null, "/dev/csmi0,4", null);
        var degradedHddMember = CreateSmartMember("SERIAL-F666", "HDD MODEL", true, "warning", null, "/dev/csmi0,5", null);
        degradedHddMember.HealthReasons.Add("Pending sectors: 2");
        // The controller lists both serials, which is the proof that gives controller-membership
        // provenance at confidence 1.0.
        SmartMembers.Apply(hddArray,
            [CreateWinDisk(30, "HDD RAID", "RAID", "HDD", "healthy", null,
                ["SERIAL-E555", "SERIAL-F666"], Array.Empty<string>())],
            new SmartProbeResult("complete", null, null, [hddMember, degradedHddMember]), null);
        // One warning member makes the array "warning" with no percentage. The worst member is
        // that exact member, the composition reads "2 x HDD" and its health reason is copied onto
        // the array.
        check("degraded member drives categorical array health and exact worst-member identity",
            hddArray[0].Members.Count == 2 &&
            hddArray[0].Members.All(member => member.RelationshipProvenance == "controller-membership" &&
                member.RelationshipConfidence == 1.0) &&
            hddArray[0].HealthState == "warning" &&
            hddArray[0].HealthPercent == null &&
            hddArray[0].WorstMemberId == hddArray[0].Members.Single(member => member.HealthState == "warning").MemberId &&
            hddArray[0].MemberAttributionState == "complete" &&
            hddArray[0].MemberComposition == "2 x HDD" &&
            (hddArray[0].MemberSummary?.Contains("1 warning", StringComparison.Ordinal) ?? false) &&
            hddArray[0].HealthReasons.Any(reason => reason.Contains("Pending sectors: 2", StringComparison.Ordinal)));
        var protectedArray = new List<StorageConvenience>
        {
            new() { Name = "Protected RAID", DiskNumber = 40 }
        };
        // NotRequested builds a probe result that carries a reason code and detail instead of
        // members.
        var protectedUnavailable = SmartMembers.Apply(protectedArray,
            [CreateWinDisk(40, "Protected RAID", "RAID", "SSD", "healthy", null, null, Array.Empty<string>())],
            SmartProbeResult.NotRequested("dependency-unavailable", "sealed smartctl payload absent"), null);
        // A missing dependency must surface as "unavailable" with its reason code, never as an
        // empty healthy member list.
        check("unavailable member dependency fails honestly instead of emitting empty healthy members",
            protectedUnavailable.State == "unavailable" && protectedUnavailable.ReasonCode == "dependency-unavailable" &&
            protectedArray[0].MemberAttributionState == "unavailable");
    }
}
