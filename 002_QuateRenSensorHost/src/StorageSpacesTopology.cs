/*
 * Turns the Windows Storage Spaces object graph into a checked mapping from each Spaces disk to
 * its physical member disks, then merges that mapping into a list of Windows disks. Query runs an
 * IReader (by default WmiReader, which reads disks, pools, virtual disks, physical disks and their
 * association classes over WMI) and hands the raw snapshot to Build. Build accepts only unique
 * object ids and fully resolvable association endpoints, and returns either "unavailable" with a
 * reason code, or "complete" or "partial" mappings plus physical members left unmapped. Enrich
 * then replaces or annotates entries in a disk list and appends each unmapped member as a diskless
 * entry.
 */
using System.Globalization;
using System.Management;

namespace QuateRen.SensorHost;

/// <summary>
/// Reads and validates Windows Storage Spaces relationships through WMI object
/// references.
/// </summary>
internal static class StorageSpacesTopology
{
    /// <summary>
    /// Every failure reason starts with this text, and a "; " detail is appended after it, so
    /// consumers can match on the shared prefix.
    /// </summary>
    internal const string MissingRelationshipReason =
        "Storage Spaces membership requires a complete, readable MSFT_VirtualDiskToPhysicalDisk relationship chain";

    /// <summary>
    /// Used by every searcher in WmiReader and by the fallback object fetch in ResolveReference.
    /// </summary>
    private const string StorageNamespace = @"root\Microsoft\Windows\Storage";

    /// <summary>
    /// Callers can pass any reader to Query, so Build can run on a snapshot that did not come from
    /// WMI.
    /// </summary>
    internal interface IReader { RawSnapshot Read(); }
    internal sealed record DiskRow(
        string ObjectId, int DiskNumber, string FriendlyName, string? HealthState,
        string? BusType, double? SizeGB, string? SerialNumber, string? PhysicalLocation);
    internal sealed record VirtualDiskRow(string ObjectId, string FriendlyName);
    internal sealed record StoragePoolRow(string ObjectId, string FriendlyName, bool IsPrimordial);
    internal sealed record PhysicalDiskRow(
        string ObjectId, string? FriendlyName, string? SerialNumber, string? UniqueId,
        string? HealthState, string? BusType, string? MediaType, double? SizeGB,
        string? PhysicalLocation, int? SlotNumber = null);
    /// <summary>
    /// For pool associations, the first field holds the storage pool id rather than a virtual disk
    /// id. An empty id on either side marks a reference that could not be read.
    /// </summary>
    internal sealed record AssociationRow(string VirtualDiskObjectId, string RelatedObjectId);
    /// <summary>
    /// The pool lists are optional. When they are null, Build treats them as empty and only the
    /// virtual-disk chain is used.
    /// </summary>
    internal sealed record RawSnapshot(IReadOnlyList<DiskRow> Disks, IReadOnlyList<VirtualDiskRow> VirtualDisks,
        IReadOnlyList<PhysicalDiskRow> PhysicalDisks, IReadOnlyList<AssociationRow> VirtualDiskToDisks,
        IReadOnlyList<AssociationRow> VirtualDiskToPhysicalDisks,
        IReadOnlyList<StoragePoolRow>? StoragePools = null,
        IReadOnlyList<AssociationRow>? StoragePoolToPhysicalDisks = null);
    internal sealed record ExactMapping(DiskRow Disk, VirtualDiskRow VirtualDisk,
                                        IReadOnlyList<PhysicalDiskRow> PhysicalMembers);
    internal sealed record MappingResult(
        string State, string? ReasonCode, string? Reason,
        IReadOnlyList<ExactMapping> Mappings,
        IReadOnlyList<PhysicalDiskRow> UnassignedPhysicalMembers)
    {
        /// <summary>
        /// Carries no mappings, but can still carry the physical members seen in associations, so
        /// Enrich can show them as unassigned.
        /// </summary>
        internal static MappingResult Unavailable(string code, string reason,
            IReadOnlyList<PhysicalDiskRow>? unassigned = null) => new(
            "unavailable", code, reason, Array.Empty<ExactMapping>(),
            unassigned ?? Array.Empty<PhysicalDiskRow>());
    }

    /// <summary>
    /// Read and Build both run inside the try, so a provider failure at any stage becomes a coded
    /// "unavailable" result instead of an exception.
    /// </summary>
    internal static MappingResult Query(IReader? reader = null)
    {
        try { return Build((reader ?? new WmiReader()).Read()); }
        catch (UnauthorizedAccessException)
        { return MappingResult.Unavailable("storage-spaces-access-denied",
            MissingRelationshipReason + "; Windows denied read access to the storage association provider"); }
        catch (ManagementException e)
        {
            // Only this one error code is reported as access denied. Any other ManagementException
            // is reported as provider-unavailable.
            var code = unchecked((int)e.ErrorCode) == unchecked((int)0x80041003)
                ? "storage-spaces-access-denied" : "storage-spaces-provider-unavailable";
            var detail = unchecked((int)e.ErrorCode) == unchecked((int)0x80041003)
                ? "Windows denied read access to the storage association provider"
                : "the Windows storage association provider was unavailable";
            return MappingResult.Unavailable(code, MissingRelationshipReason + "; " + detail);
        }
        catch (System.Runtime.InteropServices.COMException)
        { return MappingResult.Unavailable("storage-spaces-provider-unavailable",
            MissingRelationshipReason + "; the Windows storage association provider was unavailable"); }
        catch (InvalidOperationException)
        { return MappingResult.Unavailable("storage-spaces-provider-invalid",
            MissingRelationshipReason + "; Windows returned an invalid association result"); }
    }

    /// <summary>
    /// Checks run in a fixed order: unique ids first, then at least one row in both chains, then
    /// every endpoint known, then per-disk ambiguity. Each check returns early with its own reason
    /// code.
    /// </summary>
    internal static MappingResult Build(RawSnapshot raw)
    {
        // Primordial pools are dropped, together with every pool association that starts from one,
        // before the uniqueness checks run.
        var poolRows = raw.StoragePools ?? Array.Empty<StoragePoolRow>();
        var primordialPoolIds = poolRows.Where(p => p.IsPrimordial)
            .Select(p => p.ObjectId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var physicalRaw = poolRows.Where(p => !p.IsPrimordial).ToList();
        var physicalAssociations = (raw.StoragePoolToPhysicalDisks ?? Array.Empty<AssociationRow>())
            .Where(a => !primordialPoolIds.Contains(a.VirtualDiskObjectId)).ToList();
        // TryUnique fails on a blank or duplicate id (case-insensitive after trimming), so any one
        // of the four collections can make the whole result ambiguous.
        if (!TryUnique(raw.Disks, d => d.ObjectId, out var disks) ||
            !TryUnique(raw.VirtualDisks, d => d.ObjectId, out var virtualDisks) ||
            !TryUnique(raw.PhysicalDisks, d => d.ObjectId, out var physicalDisks) ||
            !TryUnique(physicalRaw, d => d.ObjectId, out var storagePools))
        {
            return MappingResult.Unavailable("storage-spaces-object-id-ambiguous",
                MissingRelationshipReason + "; Windows returned duplicate storage object identities");
        }
        // All or nothing: if any pool association names an unknown pool or physical disk, every
        // pool association is ignored instead of being kept in part.
        var physicalPoolAssociations = physicalAssociations.All(a =>
            storagePools.ContainsKey(a.VirtualDiskObjectId) && physicalDisks.ContainsKey(a.RelatedObjectId))
            ? physicalAssociations : new List<AssociationRow>();

        // Candidate unassigned members are the known physical disks referenced by any virtual-disk
        // or pool association, each listed once. The list is attached even to early failures.
        var unassigned = raw.VirtualDiskToPhysicalDisks.Select(a => a.RelatedObjectId)
            .Concat(physicalPoolAssociations.Select(a => a.RelatedObjectId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(physicalDisks.ContainsKey).Select(id => physicalDisks[id]).ToList();
        // Both chains must have at least one row. Pool associations alone are not enough to
        // produce a mapping.
        if (raw.VirtualDiskToDisks.Count == 0 || raw.VirtualDiskToPhysicalDisks.Count == 0)
        {
            return MappingResult.Unavailable("storage-spaces-association-missing",
                MissingRelationshipReason + "; Windows returned no complete virtual-disk association chain", unassigned);
        }
        // Rows that WmiReader could not resolve have empty ids, and TryUnique never admits an
        // empty key, so any failed reference read ends here.
        if (raw.VirtualDiskToDisks.Any(a => !virtualDisks.ContainsKey(a.VirtualDiskObjectId) || !disks.ContainsKey(a.RelatedObjectId)) ||
            raw.VirtualDiskToPhysicalDisks.Any(a => !virtualDisks.ContainsKey(a.VirtualDiskObjectId) || !physicalDisks.ContainsKey(a.RelatedObjectId)))
        {
            return MappingResult.Unavailable("storage-spaces-association-unknown-endpoint",
                MissingRelationshipReason + "; Windows returned an association endpoint that could not be verified", unassigned);
        }

        // Keyed by disk ObjectId, not virtual disk id. Each entry lists the distinct virtual disks
        // associated with that disk.
        var diskByVirtual = raw.VirtualDiskToDisks
            .Where(a => disks.ContainsKey(a.RelatedObjectId) && virtualDisks.ContainsKey(a.VirtualDiskObjectId))
            .GroupBy(a => a.RelatedObjectId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(x => x.VirtualDiskObjectId).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), StringComparer.OrdinalIgnoreCase);
        // Keyed by virtual disk ObjectId, listing its distinct physical member ids.
        var membersByVirtual = raw.VirtualDiskToPhysicalDisks
            .Where(a => virtualDisks.ContainsKey(a.VirtualDiskObjectId) && physicalDisks.ContainsKey(a.RelatedObjectId))
            .GroupBy(a => a.VirtualDiskObjectId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(x => x.RelatedObjectId).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), StringComparer.OrdinalIgnoreCase);

        var mappings = new List<ExactMapping>();
        var rejected = 0;
        // Iterating in disk-number order keeps the mapping order stable. Example: disk 2 with
        // virtual disk V1, where V1 has members P1 and P2, is mapped. Disk 3 associated with both
        // V1 and V2 is rejected, which makes the result "partial".
        foreach (var pair in diskByVirtual.OrderBy(p => disks[p.Key].DiskNumber))
        {
            // A disk tied to more than one virtual disk cannot be attributed to a single set of
            // members.
            if (pair.Value.Count != 1) { rejected++; continue; }
            var virtualId = pair.Value[0];
            // A virtual disk without members would give an empty member list, so it is counted as
            // rejected.
            if (!membersByVirtual.TryGetValue(virtualId, out var memberIds) || memberIds.Count == 0) { rejected++; continue; }
            var members = memberIds.Select(id => physicalDisks[id]).ToList();
            // Keeps the mapping only when each member id resolves to its own distinct physical
            // disk row.
            if (members.Count != memberIds.Count || members.Select(m => m.ObjectId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != members.Count)
            { rejected++; continue; }
            mappings.Add(new ExactMapping(disks[pair.Key], virtualDisks[virtualId], members));
        }
        // Chooses "ambiguous" when at least one disk was rejected, and "missing" when no disk was
        // even considered.
        if (mappings.Count == 0)
        {
            return MappingResult.Unavailable(rejected > 0
                ? "storage-spaces-association-ambiguous" : "storage-spaces-association-missing",
                MissingRelationshipReason + "; Windows did not return one complete, unambiguous association chain", unassigned);
        }
        // Physical disks that belong to any accepted mapping are removed from the unassigned list,
        // so each one appears either as a member or as unassigned.
        var mappedPhysicalIds = mappings.SelectMany(m => m.PhysicalMembers)
            .Select(m => m.ObjectId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unmapped = unassigned.Where(m => !mappedPhysicalIds.Contains(m.ObjectId)).ToList();
        return new MappingResult(rejected == 0 ? "complete" : "partial",
            rejected == 0 ? null : "storage-spaces-some-associations-rejected",
            rejected == 0 ? null : "One or more Storage Spaces relationships were incomplete or ambiguous and were not mapped",
            mappings, unmapped);
    }

    /// <summary>
    /// lettersByDisk is keyed by disk number. volumes maps a drive letter to its total and free
    /// bytes.
    /// </summary>
    internal static List<WinDisk> Enrich(IReadOnlyList<WinDisk> source, MappingResult result,
        IReadOnlyDictionary<int, List<string>> lettersByDisk,
        IReadOnlyDictionary<string, (double totalBytes, double freeBytes)> volumes)
    {
        var output = source.ToList();
        // Without mappings, Spaces disks already in the list only receive the result's state and
        // reason. Their fields are otherwise left as they were.
        if (result.Mappings.Count == 0)
        {
            output = output.Select(d => d.BusType == "Spaces"
                ? d with { MemberMappingState = result.State, MemberMappingReason = result.Reason }
                : d).ToList();
            AppendUnassignedPhysical(output, result);
            return output;
        }

        // Counts distinct physical disks per trusted serial across all mappings. Pairing with
        // ObjectId means a member shared by two mappings counts once, while two different disks
        // with one serial count twice.
        var mappedMemberSerialCounts = result.Mappings
            .SelectMany(mapping => mapping.PhysicalMembers)
            .Select(member => (member.ObjectId, Serial: StorageIdentity.TrustedSerialKey(member.SerialNumber)))
            .Where(item => item.Serial.Length > 0)
            .Distinct()
            .GroupBy(item => item.Serial, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(),
                StringComparer.OrdinalIgnoreCase);
        // Counts how many source disks carry each trusted serial. Blank keys are excluded from
        // both maps.
        var sourceSerialCounts = source
            .Select(d => StorageIdentity.TrustedSerialKey(d.SerialNumber))
            .Where(s => s.Length > 0)
            .GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        foreach (var mapping in result.Mappings)
        {
            // Mapped members carry the association provenance with confidence 1.0. Unassigned
            // members leave the confidence null.
            var members = mapping.PhysicalMembers.Select(m => ToSmartMember(m,
                "windows-storage-spaces-association", 1.0)).ToList();
            // Letters are sorted case-insensitively, so the letter list and the volume sums do not
            // depend on input order.
            var letters = lettersByDisk.TryGetValue(mapping.Disk.DiskNumber, out var mappedLetters)
                ? mappedLetters.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();
            var used = UsedPercent(letters, volumes);
            // Any existing entry with this disk number is replaced, so the mapped disk appears
            // once. Replacements are appended at the end of the list.
            output.RemoveAll(d => d.DiskNumber == mapping.Disk.DiskNumber);
            // The disk's friendly name wins, and the virtual disk's name is used only when the
            // disk's name is blank. Bus type is always "Spaces" and media type is derived from the
            // members.
            output.Add(new WinDisk(
                mapping.Disk.DiskNumber,
                string.IsNullOrWhiteSpace(mapping.Disk.FriendlyName)
                    ? mapping.VirtualDisk.FriendlyName : mapping.Disk.FriendlyName,
                letters, used, mapping.Disk.HealthState, "Spaces",
                AggregateMedia(mapping.PhysicalMembers), mapping.Disk.SizeGB,
                mapping.Disk.SerialNumber, mapping.Disk.PhysicalLocation,
                mapping.PhysicalMembers.Select(m => m.SerialNumber)
                    .Where(s => !string.IsNullOrWhiteSpace(s)).Cast<string>().ToList(),
                members, result.State, result.Reason, FreeSpaceGB: FreeGB(letters, volumes)));
        }
        // Drops a non-Spaces disk with no letters when its serial matches exactly one mapped
        // member and exactly one source disk. That disk is then shown only as a member, and a
        // serial shared by several disks never causes a removal.
        output.RemoveAll(d => d.BusType != "Spaces" && d.Letters.Count == 0 &&
            StorageIdentity.TrustedSerialKey(d.SerialNumber) is { Length: > 0 } serial &&
            mappedMemberSerialCounts.TryGetValue(serial, out var memberCount) && memberCount == 1 &&
            sourceSerialCounts.TryGetValue(serial, out var sourceCount) && sourceCount == 1);
        var mappedNumbers = result.Mappings.Select(m => m.Disk.DiskNumber).ToHashSet();
        // Spaces disks that got no mapping still receive the overall state and reason. A null disk
        // number never matches the mapped set.
        output = output.Select(d => d.BusType == "Spaces" &&
                !(d.DiskNumber is int n && mappedNumbers.Contains(n)) ? d with
            { MemberMappingState = result.State, MemberMappingReason = result.Reason } : d).ToList();
        AppendUnassignedPhysical(output, result);
        return output;
    }

    /// <summary>
    /// Each unassigned physical disk becomes an entry with no disk number, no letters and no usage,
    /// state "unassigned", and itself as the only member.
    /// </summary>
    private static void AppendUnassignedPhysical(List<WinDisk> output, MappingResult result)
    {
        foreach (var row in result.UnassignedPhysicalMembers)
        {
            var member = ToSmartMember(row, "windows-storage-pool-association");
            output.Add(new WinDisk(null, row.FriendlyName, Array.Empty<string>(), null,
                row.HealthState, row.BusType, row.MediaType, row.SizeGB, row.SerialNumber,
                row.PhysicalLocation, null, null, "unassigned", result.Reason, new[] { member }));
        }
    }

    /// <summary>
    /// A member's health reasons get an entry only for "warning" or "critical". Identity provenance
    /// is serial-based when the trusted serial key is non-empty, and object-id-based otherwise.
    /// </summary>
    private static SmartMember ToSmartMember(PhysicalDiskRow row, string relationshipProvenance,
        double? relationshipConfidence = null)
    {
        var reasons = new List<string>();
        if (row.HealthState is "warning" or "critical") reasons.Add(
            "Windows Storage Spaces reports member health as " + row.HealthState);
        return new SmartMember
        {
            MemberId = SmartMembers.StableMemberId(null, row.FriendlyName, row.ObjectId, "windows-storage"),
            Device = "Windows Storage Spaces member", DevType = "windows-storage",
            Controller = "Storage Spaces", SlotNumber = row.SlotNumber,
            Model = row.FriendlyName, Serial = row.SerialNumber ?? string.Empty,
            SerialSuffix = SmartMembers.SerialSuffix(row.SerialNumber),
            IdentityProvenance = StorageIdentity.TrustedSerialKey(row.SerialNumber).Length > 0
                ? "windows-storage-serial" : "windows-storage-object-id",
            CapacityGB = row.SizeGB,
            BusType = row.BusType, MediaType = row.MediaType, HealthState = row.HealthState,
            HealthSource = "windows-storage-spaces", HealthReasons = reasons,
            PhysicalLocation = row.PhysicalLocation,
            RelationshipProvenance = relationshipProvenance,
            RelationshipConfidence = relationshipConfidence,
        };
    }

    /// <summary>
    /// Sums free bytes over every letter found in volumes and converts to GiB with one decimal.
    /// Example: two letters each with 100 GiB free give 200.0. Returns null when no letter matches
    /// or the totals add up to zero.
    /// </summary>
    private static double? FreeGB(List<string> letters, IReadOnlyDictionary<string, (double totalBytes, double freeBytes)> volumes)
    {
        double total = 0, free = 0;
        foreach (var letter in letters)
            if (volumes.TryGetValue(letter, out var v)) { total += v.totalBytes; free += v.freeBytes; }
        return total > 0 ? Math.Round(free / 1073741824d, 1) : null;
    }

    /// <summary>
    /// Used share of the summed capacity. Example: 1000 GiB total with 200 GiB free gives 80.0.
    /// Returns null for the same cases as FreeGB.
    /// </summary>
    private static double? UsedPercent(List<string> letters, IReadOnlyDictionary<string, (double totalBytes, double freeBytes)> volumes)
    {
        double total = 0, used = 0;
        foreach (var letter in letters)
            if (volumes.TryGetValue(letter, out var v)) { total += v.totalBytes; used += v.totalBytes - v.freeBytes; }
        return total > 0 ? Math.Round(100.0 * used / total, 1) : null;
    }
    /// <summary>
    /// Only HDD, SSD and SCM count. Example: HDD plus Unknown gives "HDD", HDD plus SSD gives
    /// "Mixed", and no recognised media gives "Unknown".
    /// </summary>
    private static string AggregateMedia(IReadOnlyList<PhysicalDiskRow> members)
    {
        var values = members.Select(m => m.MediaType)
            .Where(m => m is "HDD" or "SSD" or "SCM").Distinct(StringComparer.Ordinal).ToList();
        return values.Count == 1 ? values[0] : (values.Count > 1 ? "Mixed" : "Unknown");
    }
    /// <summary>
    /// Returns false on the first blank or duplicate key. The partly filled dictionary is then
    /// discarded by Build.
    /// </summary>
    private static bool TryUnique<T>(IReadOnlyList<T> values, Func<T, string> key,
        out Dictionary<string, T> result)
    {
        result = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in values)
        {
            var id = key(value)?.Trim() ?? string.Empty;
            if (id.Length == 0 || !result.TryAdd(id, value)) return false;
        }
        return true;
    }
    private static string NormalizeIdentity(string? value) => string.IsNullOrWhiteSpace(value)
        ? string.Empty : new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Queries MSFT classes in the storage namespace and records each object's WMI path against its
    /// ObjectId, so association references can be resolved without fetching each object again.
    /// </summary>
    private sealed class WmiReader : IReader
    {
        /// <summary>
        /// Disks, pools, virtual disks and physical disks must be read before the associations,
        /// because ReadAssociations looks their paths up in the shared map.
        /// </summary>
        public RawSnapshot Read()
        {
            var disks = new List<DiskRow>();
            var vdisks = new List<VirtualDiskRow>();
            var pools = new List<StoragePoolRow>();
            var pdisks = new List<PhysicalDiskRow>();
            var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            using (var s = new ManagementObjectSearcher(StorageNamespace, "SELECT ObjectId, Number, FriendlyName, HealthStatus, BusType, Size, SerialNumber, Location FROM MSFT_Disk"))
            foreach (ManagementObject o in s.Get())
                using (o)
                {
                    // A disk without an ObjectId or a parsable integer Number is skipped, since
                    // mappings and Enrich both depend on the disk number.
                    var id = Text(o["ObjectId"]); if (id.Length == 0 || !TryInt(o["Number"], out var number)) continue;
                    RememberPath(paths, o.Path, id);
                    disks.Add(new DiskRow(id, number, Text(o["FriendlyName"]), Health(o["HealthStatus"]),
                        Bus(o["BusType"]), Gib(o["Size"]), NullText(o["SerialNumber"]), NullText(o["Location"])));
                }
            // Pool associations are read only when every pool was read successfully.
            var hasPools = TryReadStoragePools(pools, paths);
            using (var s = new ManagementObjectSearcher(StorageNamespace, "SELECT ObjectId, FriendlyName FROM MSFT_VirtualDisk"))
            foreach (ManagementObject o in s.Get())
                using (o)
                {
                    var id = Text(o["ObjectId"]); if (id.Length == 0) continue;
                    RememberPath(paths, o.Path, id);
                    vdisks.Add(new VirtualDiskRow(id, Text(o["FriendlyName"])));
                }
            using (var s = new ManagementObjectSearcher(StorageNamespace, "SELECT ObjectId, FriendlyName, SerialNumber, UniqueId, HealthStatus, BusType, MediaType, Size, PhysicalLocation, SlotNumber FROM MSFT_PhysicalDisk"))
            foreach (ManagementObject o in s.Get())
                using (o)
                {
                    var id = Text(o["ObjectId"]); if (id.Length == 0) continue;
                    RememberPath(paths, o.Path, id);
                    pdisks.Add(new PhysicalDiskRow(id, Text(o["FriendlyName"]), NullText(o["SerialNumber"]),
                        NullText(o["UniqueId"]), Health(o["HealthStatus"]), Bus(o["BusType"]), Media(o["MediaType"]),
                        Gib(o["Size"]), NullText(o["PhysicalLocation"]), TryInt(o["SlotNumber"], out var slot) ? slot : null));
                }

            // Failed reads come back as rows with empty endpoints rather than as exceptions, and
            // Build rejects those rows as unverifiable.
            var associations = ReadAssociations("MSFT_VirtualDiskToDisk", "VirtualDisk", "Disk", paths);
            var virtualMembers = ReadAssociations("MSFT_VirtualDiskToPhysicalDisk", "VirtualDisk", "PhysicalDisk", paths);
            var storageAssociations = hasPools
                ? ReadAssociations("MSFT_StoragePoolToPhysicalDisk", "StoragePool", "PhysicalDisk", paths)
                : new List<AssociationRow>();
            // One unresolved pool association discards the whole pool list, so partial pool
            // membership is never passed on.
            if (storageAssociations.Any(a => a.VirtualDiskObjectId.Length == 0 ||
                a.RelatedObjectId.Length == 0)) storageAssociations.Clear();
            storageAssociations.RemoveAll(a => a.VirtualDiskObjectId.Length == 0);
            return new RawSnapshot(disks, vdisks, pdisks, associations, virtualMembers, pools,
                storageAssociations);
        }

        /// <summary>
        /// All or nothing: a pool with no ObjectId or an unreadable IsPrimordial flag, or a query
        /// failure, returns false before anything is added to the destination list or the shared
        /// path map.
        /// </summary>
        private static bool TryReadStoragePools(List<StoragePoolRow> destination,
            Dictionary<string, string> sharedObjectIdsByPath)
        {
            var pools = new List<StoragePoolRow>();
            var localPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var searcher = new ManagementObjectSearcher(StorageNamespace,
                    "SELECT ObjectId, FriendlyName, IsPrimordial FROM MSFT_StoragePool");
                foreach (ManagementObject o in searcher.Get())
                    using (o)
                    {
                        var id = Text(o["ObjectId"]);
                        if (id.Length == 0 || !TryBool(o["IsPrimordial"], out var primordial)) return false;
                        RememberPath(localPaths, o.Path, id);
                        pools.Add(new StoragePoolRow(id, Text(o["FriendlyName"]), primordial));
                    }
            }
            catch (Exception ex) when (IsAssociationReadFailure(ex)) { return false; }
            destination.AddRange(pools);
            foreach (var path in localPaths) sharedObjectIdsByPath[path.Key] = path.Value;
            return true;
        }

        /// <summary>
        /// The SELECT lists only the two reference properties. Each row is resolved separately, so
        /// one bad reference adds a single empty row and the rest are kept.
        /// </summary>
        private static List<AssociationRow> ReadAssociations(string className,
            string virtualProperty, string relatedProperty,
            IReadOnlyDictionary<string, string> idsByPath)
        {
            var result = new List<AssociationRow>();
            try
            {
                using var searcher = new ManagementObjectSearcher(StorageNamespace,
                    $"SELECT {virtualProperty}, {relatedProperty} FROM {className}");
                foreach (ManagementObject o in searcher.Get())
                    using (o)
                    {
                        try
                        {
                            var v = ResolveReference(o[virtualProperty], idsByPath);
                            var r = ResolveReference(o[relatedProperty], idsByPath);
                            result.Add(new AssociationRow(v ?? string.Empty, r ?? string.Empty));
                        }
                        catch (Exception ex) when (IsAssociationReadFailure(ex))
                        {
                            // An empty row is recorded rather than skipped, so a read failure
                            // shows up downstream as an unknown endpoint instead of a silently
                            // shorter chain.
                            result.Add(new AssociationRow(string.Empty, string.Empty));
                        }
                    }
            }
            catch (Exception ex) when (IsAssociationReadFailure(ex))
            { result.Add(new AssociationRow(string.Empty, string.Empty)); }
            return result;
        }

        private static bool IsAssociationReadFailure(Exception ex) =>
            ex is ManagementException or UnauthorizedAccessException
                or System.Runtime.InteropServices.COMException or InvalidOperationException;

        /// <summary>
        /// Tries three sources in turn: an ObjectId embedded in the value, a path already recorded
        /// by RememberPath, and finally a direct fetch of the object. The fetch can throw, and
        /// ReadAssociations catches that for the row.
        /// </summary>
        private static string? ResolveReference(object? value,
            IReadOnlyDictionary<string, string> idsByPath)
        {
            if (value is ManagementBaseObject embedded &&
                embedded.Properties["ObjectId"]?.Value is { } embeddedValue &&
                NullText(embeddedValue) is string embeddedId) return embeddedId;

            var path = (value as ManagementPath)?.Path ?? value?.ToString();
            if (string.IsNullOrWhiteSpace(path)) return null;
            foreach (var key in PathKeys(path))
                if (idsByPath.TryGetValue(key, out var objectId)) return objectId;

            using var local = new ManagementObject(StorageNamespace, path, null);
            local.Get();
            return NullText(local["ObjectId"]);
        }

        /// <summary>
        /// Records both the full path and the relative path, each also without its prefix, so a
        /// reference written in either form finds the same ObjectId.
        /// </summary>
        private static void RememberPath(Dictionary<string, string> map, ManagementPath path, string objectId)
        {
            foreach (var key in PathKeys(path.Path)) map[key] = objectId;
            foreach (var key in PathKeys(path.RelativePath)) map[key] = objectId;
        }

        /// <summary>
        /// Yields the trimmed path and, when a colon appears with text after it, everything after
        /// the first colon.
        /// </summary>
        private static IEnumerable<string> PathKeys(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) yield break;
            var trimmed = path.Trim();
            yield return trimmed;
            var colon = trimmed.IndexOf(':');
            if (colon >= 0 && colon + 1 < trimmed.Length) yield return trimmed[(colon + 1)..];
            // Relative references supply the canonical escaped property sequence while
            // remaining independent of the querying process's server name. Comparisons
            // are case-insensitive.
        }

        /// <summary>
        /// Never returns null. Missing values become an empty string, which callers treat as
        /// absent.
        /// </summary>
        private static string Text(object? value) => value?.ToString()?.Trim() ?? string.Empty;
        private static string? NullText(object? value) { var s = Text(value); return s.Length == 0 ? null : s; }
        private static bool TryInt(object? value, out int number) =>
            int.TryParse(value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
        private static bool TryBool(object? value, out bool result)
        {
            if (value is bool b) { result = b; return true; }
            return bool.TryParse(value?.ToString(), out result);
        }
        /// <summary>
        /// Bytes to whole GiB, rounded. Example: 500107862016 bytes is about 465.76, which rounds
        /// to 466. Zero, negative or unparsable sizes give null.
        /// </summary>
        private static double? Gib(object? value) =>
            double.TryParse(value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var b) && b > 0
                ? Math.Round(b / (1024d * 1024d * 1024d)) : null;
        /// <summary>
        /// Unlisted or unparsable health codes become "unknown". Build and ToSmartMember compare
        /// against these exact strings.
        /// </summary>
        private static string Health(object? value) => ushort.TryParse(value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? v switch { 0 => "healthy", 1 => "warning", 2 => "critical", _ => "unknown" } : "unknown";
        /// <summary>
        /// Enrich identifies Spaces disks by the exact string "Spaces" produced here.
        /// </summary>
        private static string Bus(object? value) => ushort.TryParse(value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? v switch { 1 => "SCSI", 3 => "ATA", 7 => "USB", 8 => "RAID", 9 => "iSCSI", 10 => "SAS", 11 => "SATA", 16 => "Spaces", 17 => "NVMe", _ => "Unknown" } : "Unknown";
        /// <summary>
        /// AggregateMedia only counts the three named values produced here.
        /// </summary>
        private static string Media(object? value) => ushort.TryParse(value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? v switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "Unknown" } : "Unknown";
    }
}
