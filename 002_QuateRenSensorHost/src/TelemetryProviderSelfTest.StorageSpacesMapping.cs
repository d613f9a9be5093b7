/*
 * Runs the Storage Spaces topology code against in-memory fixtures and reports each outcome
 * through a label-and-pass callback. Each scenario builds a raw snapshot of OS disks, virtual
 * disks, physical disks, their associations and optional pools, then passes it to
 * StorageSpacesTopology.Query through a fixture reader. Some scenarios pass the query result to
 * Enrich, which merges it with Windows disk rows and drive-letter capacity maps. Some then pass
 * that output to SmartMembers.Apply, which attaches members to provider health rows. The
 * three-member fixture and its first query result are reused by several later stages, so they must
 * be built first.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace QuateRen.SensorHost;

internal static partial class TelemetryProviderSelfTest
{
    /// <summary>
    /// Each call to check passes a scenario label and whether its expectation held; failing checks
    /// do not stop the later scenarios.
    /// </summary>
    private static void RunStorageSpacesMappingSelfTests(Action<string, bool> check)
    {
        // Every OS disk built here has the same name, bus "Spaces", size 1800 and serial
        // "VIRTUAL-23"; only the object id and disk number change, so disk 24 also carries that
        // serial.
        StorageSpacesTopology.DiskRow OsDisk(string objectId, int number) =>
            new(objectId, number, "Three-way NVMe mirror", "healthy", "Spaces", 1800, "VIRTUAL-23", "Storage Spaces");
        StorageSpacesTopology.VirtualDiskRow Virtual(string objectId) => new(objectId, "Three-way NVMe mirror");
        // Shared three-member array used by the first query and by several later scenarios; the
        // second member is "warning", which later drives the roll-up health.
        var members = new[]
        {
            CreatePhysicalDiskRow("physical-1", "NVME-A111", 1, "healthy"),
            CreatePhysicalDiskRow("physical-2", "NVME-B222", 2, "warning"),
            CreatePhysicalDiskRow("physical-3", "NVME-C333", 3, "healthy"),
        };
        // CreateRawSnapshot takes, in order: OS disks, virtual disks, physical disks,
        // virtual-to-OS-disk links, virtual-to-physical links, pools and pool-to-physical links.
        // Null pools mean no pool inventory is supplied.
        var mapped = StorageSpacesTopology.Query(new FixtureSpacesReader(
            CreateRawSnapshot(
                [OsDisk("disk-23", 23)],
                [Virtual("virtual-23")],
                members,
                [new StorageSpacesTopology.AssociationRow("virtual-23", "disk-23")],
                members.Select(m => new StorageSpacesTopology.AssociationRow("virtual-23", m.ObjectId)).ToList(),
                null,
                null)));
        // The full chain is disk-23 to virtual-23 to three physical rows. The check expects one
        // complete mapping for disk 23 with three members, each reporting NVMe and SSD.
        check("Storage Spaces exact chain maps one OS disk to all three NVMe members",
            mapped.State == "complete" && mapped.Mappings.Count == 1 && mapped.Mappings[0].Disk.DiskNumber == 23 &&
            mapped.Mappings[0].PhysicalMembers.Count == 3 &&
            mapped.Mappings[0].PhysicalMembers.All(m => m.BusType == "NVMe" && m.MediaType == "SSD"));
        // This Windows row has an unknown bus and media type but the same disk number as the
        // mapped OS disk, so Enrich has to merge it rather than add a second row.
        var rawUnknown = new WinDisk(
            DiskNumber: 23,
            Name: "Windows did not label this as Spaces",
            Letters: new[] { "Z" },
            UsedSpacePercent: 50,
            WindowsHealthState: "healthy",
            BusType: "Unknown",
            MediaType: "Unknown",
            TotalSpaceGB: 1800,
            SerialNumber: "VIRTUAL-23");
        // Enrich takes the Windows rows, the query result, a disk-number-to-letters map and a
        // letter-to-capacity-pair map.
        var enriched = StorageSpacesTopology.Enrich(
            [rawUnknown],
            mapped,
            new Dictionary<int, List<string>> { [23] = new List<string> { "Z" } },
            new Dictionary<string, (double, double)> { ["Z"] = (1800, 900) });
        check("exact Storage Spaces proof replaces an unknown-bus row without duplicating its disk number",
            enriched.Count == 1 && enriched.Single().DiskNumber == 23 &&
            enriched.Single().BusType == "Spaces" && enriched.Single().ProvenMembers?.Count == 3);

        // A physical member with serial "0" is the only member of virtual-23; disk 99 below reuses
        // that serial to test that serial matching alone does not remove a Windows disk.
        var duplicateRawSerial = CreatePhysicalDiskRow("physical-placeholder", "0", 6, "healthy");
        var impossibleAssociation = StorageSpacesTopology.Query(new FixtureSpacesReader(
            CreateRawSnapshot(
                [OsDisk("disk-23", 23)],
                [Virtual("virtual-23")],
                [duplicateRawSerial],
                [new StorageSpacesTopology.AssociationRow("virtual-23", "disk-23")],
                [new StorageSpacesTopology.AssociationRow("virtual-23", "physical-placeholder")],
                null,
                null)));
        // Disk 99 is a letterless USB HDD, so the check expects it to survive unchanged next to
        // the Spaces row for disk 23, giving two rows in total.
        var guarded = StorageSpacesTopology.Enrich(
            [rawUnknown, new WinDisk(DiskNumber: 99, Name: "Unrelated placeholder-serial disk",
                Letters: Array.Empty<string>(), UsedSpacePercent: null, WindowsHealthState: "healthy", BusType: "USB", MediaType: "HDD",
                TotalSpaceGB: 4000, SerialNumber: "0", PhysicalLocation: "External enclosure")],
            impossibleAssociation,
            new Dictionary<int, List<string>> { [23] = new List<string> { "Z" } },
            new Dictionary<string, (double, double)> { ["Z"] = (1800, 900) });
        check("a placeholder Storage Spaces member serial cannot erase an unrelated Windows disk",
            guarded.Count == 2 && guarded.Count(d => d.DiskNumber == 23 && d.BusType == "Spaces") == 1 &&
            guarded.Count(d => d.DiskNumber == 99 && d.BusType == "USB" && d.Letters.Count == 0) == 1);

        // Same fixture as the first query, with null pool arguments; the check expects the same
        // complete three-member mapping.
        var warningMapped = StorageSpacesTopology.Query(new FixtureSpacesReader(
            CreateRawSnapshot(
                [OsDisk("disk-23", 23)],
                [Virtual("virtual-23")],
                members,
                [new StorageSpacesTopology.AssociationRow("virtual-23", "disk-23")],
                members.Select(m => new StorageSpacesTopology.AssociationRow("virtual-23", m.ObjectId)).ToList(),
                null,
                null)));
        check("blocked optional pool inventory cannot erase an exact Storage Spaces member mapping",
            warningMapped.State == "complete" && warningMapped.Mappings.Count == 1 &&
            warningMapped.Mappings[0].PhysicalMembers.Count == 3);

        // Two distinct physical object ids share one vendor serial, so member identity cannot be
        // keyed on the serial alone.
        var duplicatePhysical = new[]
        {
            CreatePhysicalDiskRow("physical-dup-a", "VENDOR-DUPLICATE", 8, "healthy"),
            CreatePhysicalDiskRow("physical-dup-b", "VENDOR-DUPLICATE", 9, "healthy"),
        };
        var duplicateMapped = StorageSpacesTopology.Query(new FixtureSpacesReader(
            CreateRawSnapshot(
                [OsDisk("disk-24", 24)],
                [Virtual("virtual-24")],
                duplicatePhysical,
                [new StorageSpacesTopology.AssociationRow("virtual-24", "disk-24")],
                duplicatePhysical.Select(m => new StorageSpacesTopology.AssociationRow("virtual-24", m.ObjectId)).ToList(),
                null,
                null)));
        // Disk 98 shares the duplicated vendor serial but is a letterless USB disk; the check
        // expects it to remain beside the merged Spaces row for disk 24.
        var duplicateEnriched = StorageSpacesTopology.Enrich(
            [
                new WinDisk(DiskNumber: 24, Name: "Unlabelled pool volume", Letters: new[] { "Y" },
                    UsedSpacePercent: 50, WindowsHealthState: "healthy", BusType: "Unknown", MediaType: "Unknown",
                    TotalSpaceGB: 1800, SerialNumber: "VIRTUAL-24"),
                new WinDisk(DiskNumber: 98, Name: "Unrelated duplicate-serial disk", Letters: Array.Empty<string>(),
                    UsedSpacePercent: null, WindowsHealthState: "healthy", BusType: "USB", MediaType: "HDD",
                    TotalSpaceGB: 1000, SerialNumber: "VENDOR-DUPLICATE", PhysicalLocation: "External bay"),
            ],
            duplicateMapped,
            new Dictionary<int, List<string>> { [24] = new List<string> { "Y" } },
            new Dictionary<string, (double, double)> { ["Y"] = (1800, 900) });
        check("duplicate mapped member serials cannot erase an unrelated letterless Windows disk",
            duplicateEnriched.Count(d => d.DiskNumber == 24 && d.BusType == "Spaces") == 1 &&
            duplicateEnriched.Count(d => d.DiskNumber == 98 && d.BusType == "USB") == 1);
        // Provider health row for disk 24 whose Members list Apply fills from the enriched rows;
        // the return value of this Apply call is not used.
        var providerHealthTable = new List<StorageConvenience>
        {
            new()
            {
                Name = "Three-way NVMe mirror",
                DiskNumber = 24,
                HealthState = "healthy",
            },
        };
        SmartMembers.Apply(
            providerHealthTable,
            duplicateEnriched,
            SmartProbeResult.NotRequested("protected-dependency-not-sealed", "sealed smartctl payload absent"),
            null);
        // Both members share a serial, so the check requires two members, two distinct MemberId
        // values and complete attribution.
        check("duplicate serials in exact Storage Spaces associations retain distinct provider identities",
            providerHealthTable[0].Members.Count == 2 &&
            providerHealthTable[0].Members.Select(m => m.MemberId).Distinct(StringComparer.Ordinal).Count() == 2 &&
            providerHealthTable[0].MemberAttributionState == "complete");

        // A non-primordial pool lists an endpoint that matches no physical row. The check expects
        // the exact mapping to stay complete and no member to be reported as unassigned.
        var mixedEndpointAccess = StorageSpacesTopology.Query(new FixtureSpacesReader(
            CreateRawSnapshot(
                [OsDisk("disk-23", 23)],
                [Virtual("virtual-23")],
                members,
                [new StorageSpacesTopology.AssociationRow("virtual-23", "disk-23")],
                members.Select(m => new StorageSpacesTopology.AssociationRow("virtual-23", m.ObjectId)).ToList(),
                new[] { new StorageSpacesTopology.StoragePoolRow("pool-1", "Main pool", false) },
                new[] { new StorageSpacesTopology.AssociationRow("pool-1", "unknown-pool-member") })));
        check("bad optional pool endpoint cannot erase an exact Storage Spaces member mapping",
            mixedEndpointAccess.State == "complete" && mixedEndpointAccess.Mappings.Count == 1 &&
            mixedEndpointAccess.Mappings[0].PhysicalMembers.Count == 3 &&
            mixedEndpointAccess.UnassignedPhysicalMembers.Count == 0);

        // Builds one Windows row per fixture member, numbered 0, 1 and 2 by index, with no letters
        // and the member's own serial, location, bus and media.
        var fixtureWindows = members
            .Select((member, index) => new WinDisk(index, member.FriendlyName, Array.Empty<string>(), null,
                member.HealthState, member.BusType, member.MediaType, member.SizeGB, member.SerialNumber,
                member.PhysicalLocation))
            .ToList();
        // Only this capacity map is case-insensitive on letters. The pair (1800, 900) yields a
        // used-space figure of 50, since one value is half the other.
        var letterEnriched = StorageSpacesTopology.Enrich(
            fixtureWindows,
            mapped,
            new Dictionary<int, List<string>> { [23] = new List<string> { "Z" } },
            new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase) { ["Z"] = (1800, 900) });
        // Single() requires Enrich to fold the three member rows into one row for disk 23; more
        // than one row would throw here.
        var rollupRow = letterEnriched.Single();
        // The table starts "healthy" with a windows-health source; the roll-up check expects
        // "warning" because member physical-2 is in warning.
        var rollupTable = new List<StorageConvenience>
        {
            new()
            {
                Name = rollupRow.Name,
                DiskNumber = 23,
                HealthState = "healthy",
                HealthSource = "windows-health",
            },
        };
        // The smartctl probe is marked not requested, so members can only come from the Windows
        // Storage Spaces association.
        var probeWasUnavailable = SmartMembers.Apply(
            rollupTable,
            letterEnriched,
            SmartProbeResult.NotRequested("protected-dependency-not-sealed", "sealed smartctl payload absent"),
            null);
        // Each member must carry association provenance, confidence 1.0, NVMe and SSD, and a
        // location starting with "Slot ". The row must still have letter Z and 50 percent used.
        check("exact Windows members remain available without smartctl and drive truthful roll-up",
            rollupRow.Letters.SequenceEqual(new[] { "Z" }) && rollupRow.UsedSpacePercent == 50 &&
            rollupRow.ProvenMembers?.Count == 3 && rollupTable[0].Members.Count == 3 &&
            rollupTable[0].Members.All(m => m.RelationshipProvenance == "windows-storage-spaces-association" &&
                m.RelationshipConfidence == 1.0 && m.BusType == "NVMe" && m.MediaType == "SSD" &&
                m.PhysicalLocation?.StartsWith("Slot ", StringComparison.Ordinal) == true) &&
            rollupTable[0].HealthState == "warning" &&
            rollupTable[0].MemberAttributionState == "complete" && probeWasUnavailable.UnassignedMembers.Count == 0);
        // Even with the probe not requested, the overall collection must report complete, provider
        // "windows-storage" and no reason.
        check("exact Storage Spaces remains complete when the optional controller-RAID probe is unavailable",
            probeWasUnavailable.State == "complete" && probeWasUnavailable.Provider == "windows-storage" &&
            probeWasUnavailable.ReasonCode is null && probeWasUnavailable.Reason is null);
        // The member suffixes are the last four characters of each serial, for example "A111" from
        // "NVME-A111". The serialized row must not contain any full serial.
        check("exact Storage Spaces member identities expose suffixes without full serials",
            rollupTable[0].Members.Select(m => m.SerialSuffix).SequenceEqual(new[] { "A111", "B222", "C333" }) &&
            !JsonSerializer.Serialize(rollupTable[0], SnapshotWriter.Json).Contains("NVME-A111", StringComparison.Ordinal));

        // Pairs the proven Spaces row (disk 23) with a firmware RAID row (disk 40) that has no
        // Storage Spaces mapping.
        var firmwareTable = new List<StorageConvenience>
        {
            new()
            {
                Name = rollupRow.Name,
                DiskNumber = 23,
                HealthState = "healthy",
            },
            new()
            {
                Name = "Firmware RAID",
                DiskNumber = 40,
                HealthState = "healthy",
            },
        };
        // Adds a Windows row for disk 40 with bus "RAID" and letter R to the enriched Spaces row.
        var firmwareDisks = letterEnriched
            .Concat(new[]
            {
                new WinDisk(DiskNumber: 40, Name: "Firmware RAID", Letters: new[] { "R" },
                    UsedSpacePercent: 20, WindowsHealthState: "healthy", BusType: "RAID", MediaType: "SSD", TotalSpaceGB: 1000),
            })
            .ToList();
        SmartMembers.Apply(
            firmwareTable,
            firmwareDisks,
            SmartProbeResult.NotRequested("protected-dependency-not-sealed", "sealed smartctl payload absent"),
            null);
        // Disk 40 must report unavailable attribution, and its reason must be the probe's reason
        // text passed to NotRequested.
        check("Windows Storage Spaces proof does not hide an unavailable firmware-RAID probe",
            firmwareTable[0].MemberAttributionState == "complete" && firmwareTable[0].Members.Count == 3 &&
            firmwareTable[1].MemberAttributionState == "unavailable" &&
            firmwareTable[1].MemberAttributionReason == "sealed smartctl payload absent");

        // Disk-23 is linked to two virtual disks, each with a different member. The check expects
        // no mapping and the ambiguity reason code instead of a pick of one side.
        var ambiguousVirtual = StorageSpacesTopology.Query(new FixtureSpacesReader(CreateRawSnapshot(
            [OsDisk("disk-23", 23)],
            [Virtual("virtual-a"), Virtual("virtual-b")],
            members,
            [new StorageSpacesTopology.AssociationRow("virtual-a", "disk-23"),
             new StorageSpacesTopology.AssociationRow("virtual-b", "disk-23")],
            [new StorageSpacesTopology.AssociationRow("virtual-a", "physical-1"),
             new StorageSpacesTopology.AssociationRow("virtual-b", "physical-2")],
            null,
            null)));
        check("ambiguous virtual-disk associations fail closed", ambiguousVirtual.State == "unavailable" &&
            ambiguousVirtual.Mappings.Count == 0 && ambiguousVirtual.ReasonCode == "storage-spaces-association-ambiguous");

        // The virtual-to-physical link list is empty, so membership cannot be proven; the check
        // expects a reason text naming the MSFT_VirtualDiskToPhysicalDisk chain.
        var missingPhysical = StorageSpacesTopology.Query(new FixtureSpacesReader(CreateRawSnapshot(
            [OsDisk("disk-23", 23)],
            [Virtual("virtual-23")],
            members,
            [new StorageSpacesTopology.AssociationRow("virtual-23", "disk-23")],
            [],
            null,
            null)));
        check("missing physical association preserves explicit unsupported reason", missingPhysical.State == "unavailable" &&
            missingPhysical.Mappings.Count == 0 &&
            missingPhysical.Reason?.StartsWith("Storage Spaces membership requires a complete, readable MSFT_VirtualDiskToPhysicalDisk relationship chain", StringComparison.Ordinal) == true);
        // A reader that reports access denial must give an unavailable state, no mappings and the
        // access-denied reason code.
        var denied = StorageSpacesTopology.Query(new DeniedSpacesReader());
        check("Storage Spaces provider access denial is explicit and non-mutating",
            denied.State == "unavailable" && denied.Mappings.Count == 0 && denied.ReasonCode == "storage-spaces-access-denied");

        // The only member link points to an id that matches no physical row; the check expects no
        // mapping.
        var unknown = StorageSpacesTopology.Query(new FixtureSpacesReader(CreateRawSnapshot(
            [OsDisk("disk-23", 23)],
            [Virtual("virtual-23")],
            members,
            [new StorageSpacesTopology.AssociationRow("virtual-23", "disk-23")],
            [new StorageSpacesTopology.AssociationRow("virtual-23", "not-a-real-physical-id")],
            null,
            null)));
        check("unknown association endpoint never creates a false member mapping",
            unknown.State == "unavailable" && unknown.Mappings.Count == 0);
        // One link resolves and one does not. The whole query must be unavailable with the
        // unknown-endpoint code, rather than mapping a single member.
        var oneValidOneUnknown = StorageSpacesTopology.Query(new FixtureSpacesReader(CreateRawSnapshot(
            [OsDisk("disk-23", 23)],
            [Virtual("virtual-23")],
            members,
            [new StorageSpacesTopology.AssociationRow("virtual-23", "disk-23")],
            [new StorageSpacesTopology.AssociationRow("virtual-23", "physical-1"),
             new StorageSpacesTopology.AssociationRow("virtual-23", "not-a-real-physical-id")],
            null,
            null)));
        check("one valid and one unresolved member cannot undercount a Storage Spaces array",
            oneValidOneUnknown.State == "unavailable" && oneValidOneUnknown.Mappings.Count == 0 &&
            oneValidOneUnknown.ReasonCode == "storage-spaces-association-unknown-endpoint");

        // physical-warning is linked both to virtual-23 and to a non-primordial pool; the second
        // virtual link points to a missing row.
        var warningMember = CreatePhysicalDiskRow("physical-warning", "NVME-W777", 7, "warning");
        var partial = StorageSpacesTopology.Query(new FixtureSpacesReader(CreateRawSnapshot(
            [OsDisk("disk-23", 23)],
            [Virtual("virtual-23")],
            [warningMember],
            [new StorageSpacesTopology.AssociationRow("virtual-23", "disk-23")],
            [new StorageSpacesTopology.AssociationRow("virtual-23", "physical-warning"),
             new StorageSpacesTopology.AssociationRow("virtual-23", "missing-member")],
            new[] { new StorageSpacesTopology.StoragePoolRow("pool-1", "Main pool", false) },
            new[] { new StorageSpacesTopology.AssociationRow("pool-1", "physical-warning") })));
        // The Windows row already has bus Spaces and warning health; the partial query gives it no
        // proven members.
        var partialEnriched = StorageSpacesTopology.Enrich(
            [
                new WinDisk(DiskNumber: 23, Name: "Three-way NVMe mirror", Letters: new[] { "Z" },
                    UsedSpacePercent: 50, WindowsHealthState: "warning", BusType: "Spaces", MediaType: "Unknown", TotalSpaceGB: 1800),
            ],
            partial,
            new Dictionary<int, List<string>> { [23] = new List<string> { "Z" } },
            new Dictionary<string, (double, double)> { ["Z"] = (1800, 900) });
        var partialTable = new List<StorageConvenience>
        {
            new()
            {
                Name = "Three-way NVMe mirror",
                DiskNumber = 23,
                HealthState = "warning",
            },
        };
        // Apply's result must hold exactly one unassigned member; SingleOrDefault gives null if
        // none is present and throws if there is more than one.
        var partialCollection = SmartMembers.Apply(
            partialTable,
            partialEnriched,
            SmartProbeResult.NotRequested("protected-dependency-not-sealed", "sealed smartctl payload absent"),
            null);
        var unresolved = partialCollection.UnassignedMembers.SingleOrDefault();
        // The pool-linked member stays visible as unassigned with pool provenance and null
        // confidence, while the disk 23 row gets no members. The collection is partial, and the
        // serialized output must not contain the full serial.
        check("unresolved Storage Spaces members remain globally visible without a guessed volume relationship",
            partialTable[0].Members.Count == 0 && partialTable[0].MemberAttributionState == "unavailable" &&
            partialCollection.State == "partial" && unresolved is not null &&
            unresolved.HealthState == "warning" && unresolved.SerialSuffix == "W777" &&
            unresolved.RelationshipProvenance == "windows-storage-pool-association" &&
            unresolved.RelationshipConfidence is null &&
            !JsonSerializer.Serialize(partialCollection, SnapshotWriter.Json).Contains("NVME-W777", StringComparison.Ordinal));

        // Two standalone physical disks, USB and SATA, are used only in the primordial pool
        // scenario below.
        var usbStandalone = new StorageSpacesTopology.PhysicalDiskRow(
            "usb-standalone", "External backup", "USB-1234", "usb-unique", "healthy",
            "USB", "HDD", 3726, "USB enclosure");
        var sataStandalone = new StorageSpacesTopology.PhysicalDiskRow(
            "sata-standalone", "Internal data drive", "SATA-5678", "sata-unique", "healthy",
            "SATA", "SSD", 932, "Internal bay 2", 2);
        // No OS disks, virtual disks or virtual links are given. Both disks belong only to the
        // pool flagged true, so the check expects neither mappings nor unassigned members.
        var primordialOnly = StorageSpacesTopology.Query(new FixtureSpacesReader(CreateRawSnapshot(
            Array.Empty<StorageSpacesTopology.DiskRow>(),
            Array.Empty<StorageSpacesTopology.VirtualDiskRow>(),
            new[] { usbStandalone, sataStandalone },
            Array.Empty<StorageSpacesTopology.AssociationRow>(),
            Array.Empty<StorageSpacesTopology.AssociationRow>(),
            new[] { new StorageSpacesTopology.StoragePoolRow("primordial", "Primordial", true) },
            new[]
            {
                new StorageSpacesTopology.AssociationRow("primordial", "usb-standalone"),
                new StorageSpacesTopology.AssociationRow("primordial", "sata-standalone"),
            })));
        check("primordial available-storage pool never relabels a standalone USB or SATA disk as an array member",
            primordialOnly.Mappings.Count == 0 && primordialOnly.UnassignedPhysicalMembers.Count == 0);
    }
}
