/*
 * Collects physical drive health by running smartctl, then attaches the resulting members to RAID
 * and Storage Spaces storage rows. Probe finds candidate devices from a `--scan-open` listing plus
 * direct queries of eight csmi ordinals, runs a full identity, health and attribute query on each,
 * and derives health, remaining life, media and a hashed member id; the result is cached in static
 * fields for five minutes. Apply works on cloned, normalised copies of a probe result: it merges
 * them with Windows-proven Spaces members, matches them against a controller's serial list,
 * suggests placements for leftovers and sets an overall state and reason. Every smartctl call goes
 * through a bounded runner that kills the process tree on timeout and returns output only when
 * exit and output drain are both proven. WriteDebug reads the shared cache and last scan text to
 * dump the latest probe.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuateRen.Collector;

namespace QuateRen.SensorHost;

/// <summary>
/// Holds the probe cache as static state shared by Probe and WriteDebug; Apply and the helpers work
/// only on their arguments.
/// </summary>
public static class SmartMembers
{
    /// <summary>
    /// Probe serves the stored result until five minutes after it was stored, including an
    /// "unavailable" result, so smartctl installed in the meantime is only seen once the window has
    /// passed.
    /// </summary>
    private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Per-invocation deadline; one Probe can run a scan, up to eight ordinal queries and one query
    /// per candidate, each bounded by this separately.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// After a kill on timeout, how long ProveProcessExitedAsync polls for the exit to become
    /// visible.
    /// </summary>
    private static readonly TimeSpan ProbeStopTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Bounds the wait for stdout and stderr to finish, used both after a normal exit and after a
    /// forced termination.
    /// </summary>
    private static readonly TimeSpan ProbeOutputDrainTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// MinValue makes the age check fail until Probe has stored a result at least once.
    /// </summary>
    private static DateTime _cachedAtUtc = DateTime.MinValue;
    /// <summary>
    /// Starts null; Probe tests for null before trusting the age, and BuildDebugJson reports a null
    /// result as "not-run".
    /// </summary>
    private static SmartProbeResult _cache = null!;
    /// <summary>
    /// Raw scan output of the latest Probe that reached the scan step; only whether it is non-empty
    /// reaches the debug file.
    /// </summary>
    private static string? _lastScanJson;

    /// <summary>
    /// Looks only at smartmontools\bin\smartctl.exe under the 64-bit and then the 32-bit Program
    /// Files roots; PATH is never searched and the first existing file wins.
    /// </summary>
    public static string? ResolveSmartCtl()
    {
        // When an environment variable is unset the literal default path is used instead, so both
        // roots are always checked.
        foreach (var root in new[]
        {
            Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files",
            Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? @"C:\Program Files (x86)"
        })
        {
            var c = Path.Combine(root, "smartmontools", "bin", "smartctl.exe");
            if (File.Exists(c)) return c;
        }
        return null;
    }

    /// <summary>
    /// Returns the cached result while fresh; otherwise runs smartctl several times, builds one
    /// SmartMember per device that reports a model name, and stores the new result with its
    /// timestamp.
    /// </summary>
    public static SmartProbeResult Probe()
    {
        // Yields "" for a missing or non-string property, so a missing model_name later makes the
        // device be skipped rather than throw.
        static string Str(JsonElement r, string prop)
            => r.TryGetProperty(prop, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : "";

        // A fresh cache short-circuits every process run, so callers within five minutes see
        // identical member objects.
        if (_cache is not null && DateTime.UtcNow - _cachedAtUtc < CacheFor)
            return _cache;
        var smartctl = ResolveSmartCtl();
        if (smartctl is null)
        {
            // The not-found outcome is cached too, so repeated calls do not recheck the file
            // system until the cache expires.
            _cache = new("unavailable", "dependency-unavailable", "smartctl was not found in an approved installation path; physical RAID-member health was not collected", Array.Empty<SmartMember>());
            _cachedAtUtc = DateTime.UtcNow;
            return _cache;
        }

        var candidate = new List<(string device, string devType)>();
        // Run returns null on a failed start, timeout, unproven exit or blank output; the scan
        // then adds no candidates but the ordinal probing below still runs.
        var scan = Run(smartctl, "--scan-open", "-j");
        // Stored even when null, so the debug file can report that no scan output was captured.
        _lastScanJson = scan;
        if (scan is not null)
        {
            try
            {
                using var scanDoc = JsonDocument.Parse(scan);
                // Each element of "devices" becomes a candidate; a missing name or type becomes an
                // empty string and the pair is still queried below.
                if (scanDoc.RootElement.TryGetProperty("devices", out var devs) && devs.ValueKind == JsonValueKind.Array)
                    foreach (var d in devs.EnumerateArray())
                    {
                        candidate.Add((Str(d, "name"), Str(d, "type")));
                    }
            }
            catch (JsonException)
            {
                // Keep the already-bounded candidate discovery independent.
            }
        }

        // --scan-open cannot enumerate every Intel CSMI member. Probe the observed member ordinals
        // directly as a second source; a failed ordinal remains unknown and contributes nothing.
        for (var ordinal = 0; ordinal < 8; ordinal++)
        {
            var realPath = "/dev/csmi0," + ordinal.ToString(CultureInfo.InvariantCulture);
            // Skips paths the scan already listed as csmi so the same drive is not queried or
            // reported twice; the match is exact on both path and type.
            if (candidate.Any(d => d.device == realPath && d.devType == "csmi")) continue;
            // Identity-only query without a device type; a reply that carries a string model_name
            // is taken as proof that a drive sits at this ordinal.
            var ordinalInfo = Run(smartctl, "-j", "-i", realPath);
            if (ordinalInfo is null) continue;
            try
            {
                using var doc = JsonDocument.Parse(ordinalInfo);
                var root = doc.RootElement;
                if (root.TryGetProperty("model_name", out var model) && model.ValueKind == JsonValueKind.String)
                    candidate.Add((realPath, "csmi"));
            }
            catch (JsonException)
            {
                // Invalid probe output contributes no device and never invents member health.
            }
        }

        var members = new List<SmartMember>();
        foreach (var (device, devType) in candidate)
        {
            // Full query forcing the candidate's device type: -H for overall health, -A for
            // attributes, -i for identity, all as JSON.
            var info = Run(smartctl, "-j", "-H", "-A", "-i", "-d", devType, device);
            if (info is null) continue;
            try
            {
                using var doc = JsonDocument.Parse(info);
                var root = doc.RootElement;
                var hw = Str(root, "model_name");
                // A device without a model name is not treated as a physical member and
                // contributes nothing.
                if (hw.Length == 0) continue;
                // true or false only when smart_status.passed is a JSON boolean; absent or other
                // kinds leave it null, meaning no self-assessment.
                bool? passed = root.TryGetProperty("smart_status", out var ss) && ss.TryGetProperty("passed", out var pf) && pf.ValueKind is JsonValueKind.True or JsonValueKind.False ? pf.GetBoolean() : null;
                double? temp = root.TryGetProperty("temperature", out var t) && t.TryGetProperty("current", out var tc) ? FiniteNumber(tc) : null;
                // Only NVMe output carries this log, so for ATA devices used stays null and no
                // remaining life is derived.
                double? used = root.TryGetProperty("nvme_smart_health_information_log", out var nv) && nv.TryGetProperty("percentage_used", out var pu) ? FiniteNumber(pu) : null;
                var recs = new List<string>();
                var health = "unknown";
                double? remainingLife = null;
                if (used is { } consumed)
                {
                    // Remaining life is the complement of wear, clamped to 0..100: used 93 gives 7
                    // and a warning, used 120 gives 0 and critical.
                    remainingLife = Math.Clamp(100.0 - consumed, 0, 100);
                    // Exactly 90 used sets nothing here; it is decided later, where remaining 10
                    // is not below 10 and so maps to healthy.
                    if (consumed >= 100) { health = "critical"; recs.Add("NVMe endurance estimate is fully consumed"); }
                    else if (consumed > 90) { health = "warning"; recs.Add("NVMe endurance used: " + consumed.ToString("0.#", CultureInfo.InvariantCulture) + "%"); }
                }
                // Any nonzero critical_warning bit field forces critical, overriding an endurance
                // warning; for example flags 4 are reported as 0x4.
                if (root.TryGetProperty("nvme_smart_health_information_log", out var nvLog) &&
                    nvLog.TryGetProperty("critical_warning", out var criticalWarning) &&
                    criticalWarning.ValueKind == JsonValueKind.Number &&
                    criticalWarning.TryGetInt32(out var criticalWarningFlags) &&
                    criticalWarningFlags != 0)
                { health = "critical"; recs.Add($"NVMe critical-warning flags: 0x{criticalWarningFlags:X}"); }
                // Raw values of ATA attributes 5, 197 and 198; attributes that are absent or have
                // non-numeric raw values stay 0, and a repeated id overwrites the earlier value.
                double reallocated = 0, pending = 0, offline = 0;
                if (root.TryGetProperty("ata_smart_attributes", out var ata) && ata.TryGetProperty("table", out var table) && table.ValueKind == JsonValueKind.Array)
                    foreach (var a in table.EnumerateArray())
                    {
                        // A missing or non-integer id becomes 0, which matches none of the tracked
                        // attributes, so that row is ignored.
                        var id = a.TryGetProperty("id", out var ia) && ia.ValueKind == JsonValueKind.Number && ia.TryGetInt32(out var iv) ? iv : 0;
                        var value = a.TryGetProperty("raw", out var raw) && raw.TryGetProperty("value", out var rv) ? FiniteNumber(rv) ?? 0 : 0;
                        if (id == 5) reallocated = value; else if (id == 197) pending = value; else if (id == 198) offline = value;
                    }
                // A failed self-assessment is always critical; the else branch only runs when no
                // earlier step set critical.
                if (passed is false) { health = "critical"; recs.Add("SMART overall-health self-assessment failed"); }
                else if (health != "critical")
                {
                    // Active pending or offline-uncorrectable sectors indicate an unreadable sector
                    // awaiting verification or relocation; they are actionable drive-health faults.
                    // Historical reallocated sectors alone remain a warning but are not critical.
                    if (pending > 0 || offline > 0) { health = "warning"; if (pending > 0) recs.Add("Pending sectors: " + pending.ToString("0", CultureInfo.InvariantCulture)); if (offline > 0) recs.Add("Offline-uncorrectable sectors: " + offline.ToString("0", CultureInfo.InvariantCulture)); }
                    else if (health is not "critical" and not "warning" && reallocated > 0) { health = "warning"; recs.Add("Reallocated sectors: " + reallocated.ToString("0", CultureInfo.InvariantCulture)); }
                    else if (health == "unknown" && passed == true) health = "healthy";
                }
                // Fallback for drives with no self-assessment verdict: with passed null and used
                // 50, remaining 50 yields healthy.
                if (remainingLife is { } remaining && health == "unknown") health = remaining <= 0 ? "critical" : remaining < 10 ? "warning" : "healthy";
                // The finiteness flag is discarded; an unknown rotation rate leaves media
                // "Unknown" and rotational false.
                var (media, rotational, _) = MediaEvidenceFromSmartEvidence(root);
                var serial = Str(root, "serial_number");
                // Only csmi devices yield a controller and port; other types leave both null.
                var controller = ParseControllerPort(device, devType);
                double? capacityBytes = root.TryGetProperty("user_capacity", out var capacity) && capacity.TryGetProperty("bytes", out var bytes) ? FiniteNumber(bytes) : null;
                // Converts bytes to binary gigabytes: 500107862016 bytes gives about 465.8; zero,
                // missing or non-finite capacity stays null.
                double? capacityGb = capacityBytes is > 0 ? capacityBytes.Value / 1073741824.0 : null;
                // IdentityProvenance is "serial-hash" whenever the trusted serial key is
                // non-empty, else "controller-device" for parsed csmi paths, else "device-path".
                // HealthSource is "smart-status" when a verdict or any reason exists, even an
                // endurance reason.
                members.Add(new SmartMember
                {
                    MemberId = StableMemberId(serial, hw, device, devType),
                    Device = device, DevType = devType, Controller = controller.Controller, Port = controller.Port,
                    Model = hw, Serial = serial,
                    SerialSuffix = SerialSuffix(serial),
                    IdentityProvenance = StorageIdentity.TrustedSerialKey(serial).Length > 0 ? "serial-hash" : controller.Controller is not null ? "controller-device" : "device-path",
                    Rotational = rotational,
                    CapacityGB = capacityGb,
                    BusType = InferMemberBus(devType, device),
                    MediaType = media,
                    HealthPercent = remainingLife, RemainingLifePercent = remainingLife, RemainingLifeSource = remainingLife is null ? null : "smart-endurance",
                    HealthState = health,
                    HealthSource = passed is not null || recs.Count > 0 ? "smart-status" : remainingLife is not null ? "smart-endurance" : null,
                    HealthReasons = recs,
                    TempC = temp
                });
            }
            catch (JsonException)
            {
                // JSON parse failure; skip this device.
            }
        }
        // The state is "complete" whenever at least one member was built and "failed" otherwise,
        // even if smartctl listed devices that lacked a model; both outcomes are cached.
        _cache = new(members.Count > 0 ? "complete" : "failed", members.Count > 0 ? null : "probe-returned-no-members", members.Count > 0 ? null : "smartctl ran but returned no identifiable physical members", members);
        _cachedAtUtc = DateTime.UtcNow;
        return _cache;
    }

    /// <summary>
    /// rotation_rate 0 means SSD and a positive rate such as 7200 means a rotating HDD; missing,
    /// non-numeric, negative or non-finite values give "Unknown" with WasFinite false.
    /// </summary>
    internal static (string media, bool rotational, bool WasFinite) MediaEvidenceFromSmartEvidence(JsonElement root)
    {
        if (!root.TryGetProperty("rotation_rate", out var rate) || rate.ValueKind != JsonValueKind.Number)
            return ("Unknown", false, false);
        if (!rate.TryGetDouble(out var value) || !double.IsFinite(value) || value < 0)
            return ("Unknown", false, false);
        return value == 0 ? ("SSD", false, true) : ("HDD", true, true);
    }

    internal static string MediaTypeFromSmartEvidence(JsonElement root)
        => MediaEvidenceFromSmartEvidence(root).media;

    /// <summary>
    /// Null for strings, booleans, objects or numbers that do not convert to a finite double, so
    /// callers can use null as "not reported".
    /// </summary>
    private static double? FiniteNumber(JsonElement value)
        => value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var parsed) && double.IsFinite(parsed) ? parsed : null;


    /// <summary>
    /// Attaches physical members to the storage rows they are proven to belong to: Storage Spaces
    /// members by Windows association, RAID members by the controller's serial list. Anything less
    /// than proof (one compatible array, a unique model and size) is only suggested on a copy that
    /// stays unassigned. Probe members are copied, never changed, so one probe result can serve
    /// several topologies.
    /// </summary>
    public static StorageMemberCollection Apply(List<StorageConvenience> storage, IReadOnlyList<WinDisk> disks,
        SmartProbeResult? probe, IReadOnlyList<SmartMember>? unassignedEvidence)
    {
        // A null probe becomes a not-requested result whose state is not "complete", so no probed
        // members are used and RAID rows become unavailable with its reason.
        probe ??= SmartProbeResult.NotRequested("member-probe-not-requested", "Physical drive-member collection was not requested");
        // Rows without a disk number and disks that only carry unassigned evidence are left out;
        // for a repeated disk number the first disk wins.
        var inventory = disks.Where(d => d.DiskNumber is not null && d.UnassignedPhysicalMembers is null)
            .GroupBy(d => d.DiskNumber!.Value).ToDictionary(g => g.Key, g => g.First());
        var collection = new StorageMemberCollection();
        // Shared by every container so a member id is attached at most once; a member never added
        // here ends up in UnassignedMembers.
        var assigned = new HashSet<string>(StringComparer.Ordinal);
        // Members are copied and normalised once; pseudo-volumes (the RAID volume reporting as a
        // drive) are not physical members at all.
        var probed = probe.State == "complete"
            ? probe.Members.Where(m => !IsPseudoVolume(m)).Select(CloneMember).ToList()
            : new List<SmartMember>();
        // Normalising the copies fills ids, suffixes and labels, so the later serial and media
        // comparisons see consistent values.
        foreach (var member in probed) NormalizeMember(member);
        // Counts probed members per trusted serial key, ignoring case; any key with a count above
        // one is never used for a serial match.
        var probedSerials = SerialIdentityCounts(probed.Select(m => m.Serial));
        // Only rows whose disk has bus type "RAID" or "Spaces" take part, so the inventory lookups
        // below cannot miss.
        var containers = storage.Where(e => IsRaidBacked(e, inventory) || IsSpacesBacked(e, inventory)).ToList();
        // RAID rows whose controller gives no serial list; how many there are decides ambiguous
        // versus partial and which suggestions are allowed.
        var arraysWithoutList = containers.Where(e => IsRaidBacked(e, inventory) &&
            inventory[e.DiskNumber!.Value].ProvenMemberSerialNumbers is not { Count: > 0 }).ToList();
        bool probeUnavailable = false, incomplete = false;

        foreach (var entry in containers)
        {
            var disk = inventory[entry.DiskNumber!.Value];
            if (IsSpacesBacked(entry, inventory))
            {
                // Storage Spaces members come from the Windows association itself, so they are
                // attached whether or not the probe completed; probe data only enriches them.
                if (disk.ProvenMembers is { Count: > 0 } proven)
                {
                    foreach (var exact in proven.Select(CloneMember))
                    {
                        NormalizeMember(exact);
                        var telemetry = probed.Where(m => SerialEquals(m.Serial, exact.Serial)).ToList();
                        // Telemetry is merged only when exactly one probed member has this serial
                        // and that serial is unique across all probed members; two probed drives
                        // reporting the same serial give no merge.
                        if (telemetry.Count == 1 && probedSerials.GetValueOrDefault(StorageIdentity.TrustedSerialKey(exact.Serial)) == 1)
                        {
                            MergeExactMember(exact, telemetry[0]);
                            // The merged probe member is marked as used so it is not also listed
                            // as unassigned; the Windows copy is the one attached.
                            assigned.Add(telemetry[0].MemberId);
                        }
                        Attach(exact, entry, disk, "windows-storage-spaces-association", 1.0, assigned);
                    }
                    // A proven set with no mapping state of its own counts as complete.
                    entry.MemberAttributionState = disk.MemberMappingState ?? "complete";
                    entry.MemberAttributionReason = disk.MemberMappingReason;
                    RollUp(entry);
                }
                else
                {
                    entry.MemberAttributionState = "unavailable";
                    // The disk's own reason is kept only when it already contains the standard
                    // missing-relationship text; otherwise that standard text is used.
                    entry.MemberAttributionReason = disk.MemberMappingReason is { Length: > 0 } reason &&
                        reason.Contains(StorageSpacesTopology.MissingRelationshipReason, StringComparison.Ordinal)
                        ? reason : StorageSpacesTopology.MissingRelationshipReason;
                }
                continue;
            }
            // RAID attribution needs probed members, so any probe state other than complete marks
            // the row unavailable and feeds the final reason code.
            if (probe.State != "complete")
            {
                entry.MemberAttributionState = "unavailable";
                entry.MemberAttributionReason = probe.Reason;
                probeUnavailable = true;
                continue;
            }
            var listed = disk.ProvenMemberSerialNumbers;
            if (listed is { Count: > 0 })
            {
                var listedCounts = SerialIdentityCounts(listed);
                // The second test also catches blank serials, which SerialIdentityCounts drops: a
                // list of three with one blank entry yields two keys and so counts as partial.
                if (listedCounts.Values.Any(count => count > 1) || listedCounts.Count != listed.Count)
                {
                    entry.MemberAttributionState = "partial";
                    entry.MemberAttributionReason = "The controller lists a drive identity more than once, so membership is only inferred.";
                    continue;
                }
                // Attaches each unassigned probed member whose serial is on the controller list
                // and unique among probed members.
                foreach (var member in probed.Where(m => !assigned.Contains(m.MemberId) &&
                    listedCounts.ContainsKey(StorageIdentity.TrustedSerialKey(m.Serial)) &&
                    probedSerials.GetValueOrDefault(StorageIdentity.TrustedSerialKey(m.Serial)) == 1).ToList())
                    Attach(member, entry, disk, "controller-membership", 1.0, assigned);
                // Complete only when every listed drive was found: a list of 4 with 3 matches
                // gives partial and marks the inventory incomplete.
                bool all = entry.Members.Count == listed.Count;
                entry.MemberAttributionState = all ? "complete" : "partial";
                entry.MemberAttributionReason = all ? null : "Not every drive the controller lists was returned by the member probe.";
                incomplete |= !all;
                RollUp(entry);
                continue;
            }
            // Without a controller list the array's members cannot be proven.
            entry.MemberAttributionState = arraysWithoutList.Count > 1 ? "ambiguous" : "partial";
            entry.MemberAttributionReason = "The controller does not list its drives, so membership is only inferred.";
            // Flags an incomplete inventory only when there is a single listless array and the
            // probe returned no members at all.
            incomplete |= arraysWithoutList.Count == 1 && probed.Count == 0;
        }

        // What is left is visible but unassigned; a copy may carry a suggestion, never a placement.
        var directDisks = inventory.Values.Where(d => d.BusType is not ("RAID" or "Spaces")).ToList();
        foreach (var member in probed.Where(m => !assigned.Contains(m.MemberId)))
        {
            // Listless arrays whose media type is compatible with the member; "Unknown" on either
            // side counts as compatible.
            var arrays = arraysWithoutList.Select(e => inventory[e.DiskNumber!.Value])
                .Where(d => NormalizeLabel(member.MediaType) == "Unknown" || NormalizeLabel(d.MediaType) == "Unknown" ||
                    string.Equals(member.MediaType, d.MediaType, StringComparison.OrdinalIgnoreCase)).ToList();
            var direct = directDisks.Where(d => ModelMatches(member.Model, d.Name ?? "") &&
                SizeCompatible(member.CapacityGB, d.TotalSpaceGB)).ToList();
            // One compatible array among exactly one listless array gives a 0.65 suggestion; with
            // no listless arrays, exactly one direct disk of matching model and size and a known
            // capacity give 0.9; anything else leaves no suggestion.
            if (arraysWithoutList.Count == 1 && arrays.Count == 1) Suggest(member, arrays[0], "single-compatible-array", 0.65);
            else if (arraysWithoutList.Count == 0 && direct.Count == 1 && member.CapacityGB is > 0) Suggest(member, direct[0], "unique-model-size", 0.9);
            collection.UnassignedMembers.Add(member);
        }
        // Evidence from the caller and from disks that only carry unassigned members is cloned and
        // normalised but never suggested or attached.
        foreach (var evidence in (unassignedEvidence ?? []).Concat(disks.SelectMany(d => d.UnassignedPhysicalMembers ?? [])))
        {
            var member = CloneMember(evidence);
            NormalizeMember(member);
            collection.UnassignedMembers.Add(member);
        }

        // Precedence runs not-applicable, ambiguous, complete, unavailable, then partial; for
        // example all rows complete but one unassigned member still gives partial.
        var states = containers.Select(e => e.MemberAttributionState).ToList();
        bool unassigned = collection.UnassignedMembers.Count > 0;
        if (states.Count == 0 && !unassigned) collection.State = "not-applicable";
        else if (states.Contains("ambiguous")) collection.State = "ambiguous";
        else if (!unassigned && states.All(state => state == "complete")) collection.State = "complete";
        else if (!unassigned && states.All(state => state == "unavailable")) collection.State = "unavailable";
        else collection.State = "partial";
        // The provider is set only when every container is a Storage Spaces row.
        if (containers.Count > 0 && containers.All(e => IsSpacesBacked(e, inventory))) collection.Provider = "windows-storage";
        (collection.ReasonCode, collection.Reason) = collection.State switch
        {
            "not-applicable" or "complete" => (null, null),
            _ when probeUnavailable => (probe.ReasonCode, probe.Reason),
            _ when incomplete => ("array-member-inventory-incomplete", "Some array members could not be identified."),
            _ when unassigned => ("drive-identity-ambiguous", "Some physical drives could not be tied to exactly one Windows disk."),
            "ambiguous" => ("array-member-ambiguous", "More than one array could hold the same drives."),
            _ => ("storage-spaces-association-unavailable", StorageSpacesTopology.MissingRelationshipReason),
        };
        return collection;
    }

    /// <summary>A RAID controller's own volume, reported by smartctl as if it were a drive.</summary>
    private static bool IsPseudoVolume(SmartMember member) =>
        member.Model.Contains("Raid", StringComparison.OrdinalIgnoreCase) &&
        member.Model.Contains("Volume", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Writes the relationship onto the member and adds it to the row and to the assigned set;
    /// callers pass clones, so probe results are not changed.
    /// </summary>
    private static void Attach(SmartMember member, StorageConvenience entry, WinDisk disk, string provenance, double confidence, HashSet<string> assigned)
    {
        member.ArrayDiskNumber = disk.DiskNumber;
        member.RelationshipProvenance = provenance;
        member.RelationshipConfidence = confidence;
        entry.Members.Add(member);
        assigned.Add(member.MemberId);
    }

    /// <summary>
    /// Windows-proven values win and probe telemetry only fills gaps, except that Rotational is
    /// OR-ed, health takes the worse of the two ranks and reasons are combined without duplicates.
    /// </summary>
    private static void MergeExactMember(SmartMember exact, SmartMember telemetry)
    {
        exact.TempC ??= telemetry.TempC;
        exact.RemainingLifePercent ??= telemetry.RemainingLifePercent;
        // Keeps HealthPercent equal to the remaining life after the merge, matching what
        // NormalizeMember enforces.
        exact.HealthPercent = exact.RemainingLifePercent;
        exact.RemainingLifeSource ??= telemetry.RemainingLifeSource;
        exact.Rotational |= telemetry.Rotational;
        exact.SlotNumber ??= telemetry.SlotNumber;
        exact.PhysicalLocation ??= telemetry.PhysicalLocation;
        if (StorageHealth.Rank(telemetry.HealthState) > StorageHealth.Rank(exact.HealthState))
        {
            exact.HealthState = telemetry.HealthState;
            exact.HealthSource = telemetry.HealthSource;
        }
        foreach (var reason in telemetry.HealthReasons)
            if (!exact.HealthReasons.Contains(reason, StringComparer.Ordinal)) exact.HealthReasons.Add(reason);
    }

    /// <summary>
    /// Records a placement on the member only; it is not added to any row or to the assigned set,
    /// so it stays in UnassignedMembers.
    /// </summary>
    private static void Suggest(SmartMember member, WinDisk disk, string provenance, double confidence)
    {
        member.ArrayDiskNumber = disk.DiskNumber;
        member.RelationshipProvenance = provenance;
        member.RelationshipConfidence = confidence;
    }

    /// <summary>
    /// Picks the worst member by health rank, then the lowest remaining life (a missing life sorts
    /// last), then member id, so ties resolve the same way on every run.
    /// </summary>
    private static void RollUp(StorageConvenience entry)
    {
        var worst = entry.Members.OrderByDescending(m => StorageHealth.Rank(m.HealthState)).ThenBy(m => m.RemainingLifePercent ?? double.MaxValue).ThenBy(m => m.MemberId, StringComparer.Ordinal).FirstOrDefault();
        // The row's health is only raised by a worse member, never lowered.
        if (worst is not null && StorageHealth.Rank(worst.HealthState) > 0)
        {
            entry.WorstMemberId = worst.MemberId;
            if (StorageHealth.Rank(worst.HealthState) > StorageHealth.Rank(entry.HealthState))
            {
                entry.HealthState = StorageHealth.Normalize(worst.HealthState);
                entry.HealthSource = "member-rollup";
            }
        }
        var life = entry.Members.Where(m => m.RemainingLifePercent is not null).Select(m => m.RemainingLifePercent!.Value).ToList();
        if (life.Count > 0)
        {
            var lowest = life.Min();
            // The row's life becomes the minimum of its own and its members': a row at 80 with
            // members at 95 and 60 ends at 60.
            entry.RemainingLifePercent = entry.RemainingLifePercent is null ? lowest : Math.Min(entry.RemainingLifePercent.Value, lowest);
            entry.HealthPercent = entry.RemainingLifePercent;
            entry.RemainingLifeSource = "member-rollup";
        }
        foreach (var member in entry.Members)
            foreach (var reason in member.HealthReasons)
            {
                // Reasons are prefixed with the member id and skipped if already present, so
                // rolling up the same members twice adds nothing.
                var stamped = "Member " + member.MemberId + ": " + reason;
                if (!entry.HealthReasons.Contains(stamped, StringComparer.Ordinal)) entry.HealthReasons.Add(stamped);
            }
        var temperatures = entry.Members.Where(m => m.TempC is not null).Select(m => m.TempC!.Value).ToList();
        // A row temperature already present is kept; otherwise the hottest member's reading is
        // used.
        if (entry.TempC is null && temperatures.Count > 0) entry.TempC = temperatures.Max();
        var healthy = entry.Members.Count(m => StorageHealth.Normalize(m.HealthState) == "healthy");
        var warning = entry.Members.Count(m => StorageHealth.Normalize(m.HealthState) == "warning");
        var critical = entry.Members.Count(m => StorageHealth.Normalize(m.HealthState) == "critical");
        // Unknown is the remainder, covering any normalised state outside the three counted ones.
        var unknown = entry.Members.Count - healthy - warning - critical;
        // Groups members by kind in ordinal key order, for example "1 x SATA HDD + 2 x NVMe SSD".
        entry.MemberComposition = string.Join(" + ", entry.Members.GroupBy(MemberKind, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => g.Count() + " x " + g.Key));
        entry.MemberSummary = entry.MemberComposition + "; " + healthy + " healthy, " + warning + " warning, " + critical + " critical, " + unknown + " unknown";
    }

    /// <summary>
    /// InferMemberBus yields "ATA" or "Controller" rather than "SATA" for several device types, so
    /// those members fall through to the media-only label, such as "SSD".
    /// </summary>
    private static string MemberKind(SmartMember member)
    {
        var bus = NormalizeLabel(member.BusType);
        var media = NormalizeLabel(member.MediaType);
        if (bus == "NVMe" && media == "SSD") return "NVMe SSD";
        if (bus == "SATA" && media is "SSD" or "HDD") return "SATA " + media;
        if (bus == "USB" && media is "SSD" or "HDD") return "USB " + media;
        if (media is "SSD" or "HDD") return media;
        return "unknown member";
    }

    // ---- Diagnostics -------------------------------------------------------

    public static void WriteDebug(string runtimeDir)
    {
        try
        {
            // Overwrites the file on each call with the cached result even if it is stale, and
            // re-resolves the smartctl path; I/O and permission errors are ignored so diagnostics
            // cannot fail the caller.
            File.WriteAllText(Path.Combine(runtimeDir, "sensorhost.smart-debug.json"),
                BuildDebugJson(_cache, ResolveSmartCtl(), _lastScanJson));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Passes fixed strings for the path and scan text, so the output depends only on the supplied
    /// result.
    /// </summary>
    internal static string BuildDebugJsonForTest(SmartProbeResult result)
        => BuildDebugJson(result, "approved-smartctl", "captured");

    /// <summary>
    /// Emits a round-trip UTC timestamp and only a captured/none marker for the scan, using the
    /// shared SnapshotWriter serializer options.
    /// </summary>
    private static string BuildDebugJson(SmartProbeResult? result, string? smartctl, string? scanRaw)
        => JsonSerializer.Serialize(new
        {
            generated = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            smartctl,
            scanOpen = scanRaw is { Length: > 0 } ? "captured" : "none",
            state = result?.State ?? "not-run",
            reasonCode = result?.ReasonCode,
            reason = result?.Reason,
            devices = (result?.Members ?? Array.Empty<SmartMember>()).Select(m => new
            {
                memberId = m.MemberId,
                m.Device,
                m.DevType,
                m.Controller,
                m.Port,
                m.Model,
                // Only locally correlated diagnostic keys are emitted. Raw serials never leave
                // the CollectorState/host process; cross-layer UI matching uses the state boundary.
                serialSuffix = m.SerialSuffix,
                identityProvenance = m.IdentityProvenance,
                m.Rotational,
                m.CapacityGB,
                m.BusType,
                m.MediaType,
                m.HealthState,
                m.HealthSource,
                m.RemainingLifePercent,
                m.RemainingLifeSource,
                m.TempC,
                m.HealthReasons
            }).ToList()
        }, SnapshotWriter.Json);

    // ---- Device discovery and process execution ---------------------------

    // Captures output and enforces a controlled wall-clock deadline.
    private static string? Run(string exe, params string[] args)
    {
        // ArgumentList passes each argument separately, and shell execution is off so the output
        // streams can be redirected.
        var startInfo = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        var result = RunBoundedProcess(startInfo, ProbeTimeout);
        // Every failure mode maps to null; the exit code itself is not inspected, so JSON printed
        // with a nonzero smartctl status is still returned.
        if (!result.Started || result.TimedOut || result.WaitFailed || !result.ExitProven || !result.OutputDrainComplete) return null;
        return string.IsNullOrWhiteSpace(result.StdOut) ? null : result.StdOut;
    }

    /// <summary>
    /// ExitProven and OutputDrainComplete are what Run requires; Error collects the text of every
    /// problem met along the way.
    /// </summary>
    internal sealed record ProcessRunResult(bool Started, string? StdOut, string? StdErr, bool TimedOut, bool WaitFailed, bool ForcedTermination, bool ExitProven, bool OutputDrainComplete, string? Error);

    /// <summary>
    /// Blocks the calling thread until the async run, including any kill and drain waits, finishes.
    /// </summary>
    private static ProcessRunResult RunBoundedProcess(ProcessStartInfo startInfo, TimeSpan timeout)
        => RunBoundedProcessAsync(startInfo, timeout).GetAwaiter().GetResult();

    internal static ProcessRunResult RunProcessForSelfTest(ProcessStartInfo startInfo, TimeSpan timeout)
        => RunBoundedProcess(startInfo, timeout);

    private static async Task<ProcessRunResult> RunBoundedProcessAsync(ProcessStartInfo startInfo, TimeSpan timeout)
    {
        Process? process = null;
        try
        {
            process = new Process { StartInfo = startInfo, EnableRaisingEvents = false };
            // Start returning false means no new process began, and the result reports not
            // started.
            if (!process.Start()) return new(false, null, null, false, false, false, false, false, "process did not start");

            // Both streams are read concurrently before waiting, so a child filling one pipe
            // cannot stall while the parent waits for exit.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            bool timedOut = false;
            var forcedTermination = false;
            bool exited;
            var waitTask = process.WaitForExitAsync();
            // Races the exit against the deadline; the losing delay task is simply left to
            // complete.
            var completed = await Task.WhenAny(waitTask, Task.Delay(timeout)).ConfigureAwait(false);
            if (completed != waitTask)
            {
                timedOut = true;
                var error = "process did not exit before the deadline";
                // Returns true only when the kill call was made; a process that has already exited
                // or a failed kill gives false.
                forcedTermination = TryKillProcessTree(process, ref error);
                // The abandoned wait remains a task until the operating-system exit is actually
                // observed. Bound this observation and retain any later fault.
                ObserveFault(waitTask);
                // Polls for up to five seconds and records whether the exit after termination was
                // actually seen.
                error = AppendProcessError(error, await ProveProcessExitedAsync(process, ProbeStopTimeout).ConfigureAwait(false)
                    ? "process was terminated at the deadline"
                    : "process did not exit after the termination request - reconciliation is blocked");
                var cancelledDrainComplete = await CompletesSuccessfullyWithinAsync(Task.WhenAll(stdoutTask, stderrTask), ProbeOutputDrainTimeout).ConfigureAwait(false);
                if (!cancelledDrainComplete) error = AppendProcessError(error, "output drain did not complete after termination");
                // A timed-out run always reports ExitProven false, so Run discards any partial
                // output it drained.
                return new(true, stdoutTask.IsCompletedSuccessfully ? stdoutTask.Result : null, stderrTask.IsCompletedSuccessfully ? stderrTask.Result : null, true, false, forcedTermination, false, cancelledDrainComplete, error);
            }
            try
            {
                // Awaiting the finished wait surfaces any fault it carried before the run is
                // counted as exited.
                await waitTask.ConfigureAwait(false);
                exited = true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
            {
                // A failed wait reports WaitFailed with the exception type name and no output.
                return new(true, null, null, false, true, false, false, false, ex.GetType().Name);
            }
            // Output is still bounded after a clean exit, because the streams can stay open after
            // the process has ended.
            var outputDrainComplete = await CompletesSuccessfullyWithinAsync(
                Task.WhenAll(stdoutTask, stderrTask), ProbeOutputDrainTimeout).ConfigureAwait(false);
            return new(true,
                stdoutTask.IsCompletedSuccessfully ? stdoutTask.Result : null,
                stderrTask.IsCompletedSuccessfully ? stderrTask.Result : null,
                timedOut, false, forcedTermination, exited, outputDrainComplete,
                outputDrainComplete ? null : "process exited but output drain did not complete");
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            // Covers failures from Start or stream access before waiting began; the run reports
            // not started.
            return new(false, null, null, false, false, false, false, false, ex.GetType().Name);
        }
        finally
        {
            // Disposes the process on every path, including timeouts and caught exceptions.
            process?.Dispose();
        }
    }

    /// <summary>
    /// The error text is passed by ref so a failed termination can be appended to the deadline
    /// message.
    /// </summary>
    private static bool TryKillProcessTree(Process process, ref string? error)
    {
        try
        {
            // Nothing is killed if the process already exited between the deadline and this check.
            if (process.HasExited) return false;
            process.Kill(entireProcessTree: true);
            return true;
        }
        catch (InvalidOperationException)
        {
            // A process naturally holds its original handle until the Process object is disposed.
            // It may exit in the interval between the wait deadline and this cleanup attempt.
            return false;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            error = AppendProcessError(error, "process-tree termination failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Checks HasExited every 25 ms until the timeout, then once more; for five seconds that is
    /// about 200 checks, and any exception counts as not proven.
    /// </summary>
    private static async Task<bool> ProveProcessExitedAsync(Process process, TimeSpan timeout)
    {
        var deadline = Stopwatch.StartNew();
        while (deadline.Elapsed < timeout)
        {
            try { if (process.HasExited) return true; }
            catch (InvalidOperationException) { return false; }
            catch (System.ComponentModel.Win32Exception) { return false; }
            await Task.Delay(25).ConfigureAwait(false);
        }
        try { return process.HasExited; }
        catch (InvalidOperationException) { return false; }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    private static async Task<bool> CompletesSuccessfullyWithinAsync(Task task, TimeSpan timeout)
    {
        // Never await a text stream after its descriptor is closed: Dispose can deadlock forever.
        var completed = await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false);
        // On timeout the task is left running and never awaited here.
        if (completed != task) return false;
        // Only I/O and invalid-operation faults are turned into false; any other exception
        // propagates to the caller.
        try { await task.ConfigureAwait(false); return true; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { return false; }
    }

    // Bounded management waits are allowed to outlive their retained Task after a deadline expires.
    // Observing the fault keeps an operating-system termination/reconciliation failure from going
    // unseen if smartctl finally exits long after the inventory probe has moved on.
    private static void ObserveFault(Task task)
        => task.ContinueWith(
            static completed => completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

    /// <summary>
    /// Joins messages with "; ", starting fresh when there is no earlier text.
    /// </summary>
    private static string AppendProcessError(string? existing, string addition)
        => string.IsNullOrWhiteSpace(existing) ? addition : existing + "; " + addition;

    /// <summary>
    /// Keeps only letters and digits, lower-cased: "AB-12 cd" becomes "ab12cd".
    /// </summary>
    private static string Squash(string s) => string.IsNullOrEmpty(s) ? string.Empty : new string(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Splits on spaces and common punctuation and keeps only tokens of six or more characters,
    /// lower-cased: "XY 1234567-Z" yields "1234567".
    /// </summary>
    private static List<string> Tokens(string s) => string.IsNullOrEmpty(s) ? new List<string>() : s.Split(new[] { ' ', '-', '_', '.', '(', ')', ':', ',', '/' }, StringSplitOptions.RemoveEmptyEntries).Where(t => t.Length >= 6).Select(t => t.ToLowerInvariant()).ToList();

    /// <summary>
    /// Blank keys are dropped and keys are grouped without regard to case, so "ab1" and "AB1" count
    /// as one identity seen twice.
    /// </summary>
    private static Dictionary<string, int> SerialIdentityCounts(IEnumerable<string?> values)
        => values.Select(StorageIdentity.TrustedSerialKey).Where(value => value.Length > 0)
        .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The hash input has three forms: serial with device type and path, serial alone, or device
    /// type, path and model when no serial key exists; the same serial on another path gives a
    /// different id.
    /// </summary>
    internal static string StableMemberId(string? serial, string model, string device, string devType)
    {
        var serialKey = StorageIdentity.TrustedSerialKey(serial);
        var normalizedDevice = NormalizeIdentity(device);
        var normalizedDevType = NormalizeIdentity(devType);
        // Serial plus the attachment path is the strongest non-PII identity available from a
        // member adapter.
        var source = serialKey.Length > 0 && normalizedDevice.Length > 0 ? "serial-device\0" + serialKey + "\0" + normalizedDevType + "\0" + normalizedDevice :
            serialKey.Length > 0 ? "serial\0" + serialKey :
            "device\0" + normalizedDevType + "\0" + normalizedDevice + "\0" + NormalizeIdentity(model);
        // The id is "member-sha256:" followed by 64 lower-case hex digits.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
        return "member-sha256:" + digest.ToLowerInvariant();
    }

    /// <summary>
    /// Returns the last four characters of the trusted key, the whole key when it has four or
    /// fewer, and null when the key is empty.
    /// </summary>
    internal static string? SerialSuffix(string? serial)
    {
        var normalized = StorageIdentity.TrustedSerialKey(serial);
        return normalized.Length == 0
            ? null
            : normalized.Length <= 4 ? normalized : normalized[^4..];
    }

    /// <summary>
    /// Keeps letters and digits, upper-cased: "/dev/csmi0,2" becomes "DEVCSMI02".
    /// </summary>
    private static string NormalizeIdentity(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static bool SerialEquals(string? left, string? right)
        => StorageIdentity.SerialEquals(left, right);

    /// <summary>
    /// Both squashed names need at least four characters; then containment either way counts, else
    /// any six-plus token of one side found in the other's squashed form. For example "Vendor
    /// ABC123456" and "ABC123456 disk" match through the token "abc123456".
    /// </summary>
    private static bool ModelMatches(string left, string right)
    {
        var srcSq = Squash(left); var compSq = Squash(right);
        if (srcSq.Length < 4 || compSq.Length < 4) return false;
        if (srcSq.Contains(compSq, StringComparison.Ordinal) || compSq.Contains(srcSq, StringComparison.Ordinal)) return true;
        var srcTokens = Tokens(left); var compTokens = Tokens(right);
        return srcTokens.Any(token => compSq.Contains(token, StringComparison.Ordinal)) || compTokens.Any(token => srcSq.Contains(token, StringComparison.Ordinal));
    }

    /// <summary>
    /// An unknown or non-positive size on either side counts as compatible; otherwise the ratio
    /// must fall strictly between 0.9 and 1.1, so 465.8 against 500 (0.93) matches and 400 against
    /// 465.8 (0.86) does not.
    /// </summary>
    private static bool SizeCompatible(double? left, double? right)
    {
        if (left is null or <= 0 || right is null or <= 0) return true;
        var ratio = left.Value / right.Value;
        return ratio > .9 && ratio < 1.1;
    }


    /// <summary>
    /// The reasons list is copied, so reasons added to the clone during merging or roll-up leave
    /// the source member unchanged.
    /// </summary>
    private static SmartMember CloneMember(SmartMember source) => new()
    {
        MemberId = source.MemberId,
        Device = source.Device,
        DevType = source.DevType,
        Controller = source.Controller,
        Port = source.Port,
        SlotNumber = source.SlotNumber,
        Model = source.Model,
        Serial = source.Serial,
        SerialSuffix = source.SerialSuffix,
        IdentityProvenance = source.IdentityProvenance,
        Rotational = source.Rotational,
        CapacityGB = source.CapacityGB,
        BusType = source.BusType,
        MediaType = source.MediaType,
        PhysicalLocation = source.PhysicalLocation,
        HealthPercent = source.HealthPercent,
        RemainingLifePercent = source.RemainingLifePercent,
        RemainingLifeSource = source.RemainingLifeSource,
        HealthState = source.HealthState,
        HealthSource = source.HealthSource,
        HealthReasons = source.HealthReasons.ToList(),
        TempC = source.TempC,
        ArrayDiskNumber = source.ArrayDiskNumber,
        RelationshipProvenance = source.RelationshipProvenance,
        RelationshipConfidence = source.RelationshipConfidence
    };

    /// <summary>
    /// Fills only missing identity fields, but always resets HealthPercent to the remaining life
    /// and normalises health and the bus and media labels.
    /// </summary>
    private static void NormalizeMember(SmartMember member)
    {
        if (string.IsNullOrWhiteSpace(member.MemberId))
            member.MemberId = StableMemberId(member.Serial, member.Model, member.Device, member.DevType);
        member.SerialSuffix ??= SerialSuffix(member.Serial);
        member.RemainingLifePercent ??= member.HealthPercent;
        member.HealthPercent = member.RemainingLifePercent;
        if (member.RemainingLifePercent is not null) member.RemainingLifeSource ??= "smart-endurance";
        member.HealthState = StorageHealth.Normalize(member.HealthState);
        // An unknown state with a known remaining life is derived from that life and tagged as
        // endurance-based unless a source is already set.
        if (member.HealthState == "unknown" && member.RemainingLifePercent is { } remaining)
        {
            member.HealthState = StorageHealth.FromRemainingLife(remaining);
            member.HealthSource ??= "smart-endurance";
        }
        var controller = ParseControllerPort(member.Device, member.DevType);
        member.Controller ??= controller.Controller;
        member.Port ??= controller.Port;
        // An existing provenance is kept; otherwise it follows the same serial, controller, path
        // order used when probing.
        member.IdentityProvenance = string.IsNullOrWhiteSpace(member.IdentityProvenance)
            ? StorageIdentity.TrustedSerialKey(member.Serial).Length > 0 ? "serial-hash" : controller.Controller is not null ? "controller-device" : "device-path"
            : member.IdentityProvenance;
        member.BusType = NormalizeLabel(member.BusType);
        member.MediaType = NormalizeLabel(member.MediaType);
    }

    /// <summary>
    /// "nvme" in either the type or the path wins first; otherwise csmi maps to "Controller", ata
    /// to "ATA", sat to "SATA", scsi to "SCSI", and anything else to "Unknown".
    /// </summary>
    private static string InferMemberBus(string? devType, string? device)
    {
        if (devType?.Contains("nvme", StringComparison.OrdinalIgnoreCase) == true || device?.Contains("nvme", StringComparison.OrdinalIgnoreCase) == true) return "NVMe";
        if (string.Equals(devType, "csmi", StringComparison.OrdinalIgnoreCase)) return "Controller";
        if (string.Equals(devType, "ata", StringComparison.OrdinalIgnoreCase)) return "ATA";
        if (string.Equals(devType, "sat", StringComparison.OrdinalIgnoreCase)) return "SATA";
        if (string.Equals(devType, "scsi", StringComparison.OrdinalIgnoreCase)) return "SCSI";
        return "Unknown";
    }

    /// <summary>
    /// Blank values and "Unspecified" both become "Unknown", so the equality checks need only one
    /// spelling for a missing value.
    /// </summary>
    private static string NormalizeLabel(string? value) => string.IsNullOrWhiteSpace(value) || value.Equals("Unspecified", StringComparison.OrdinalIgnoreCase) ? "Unknown" : value;

    /// <summary>
    /// For csmi, "/dev/csmi0,3" gives ("csmi0", 3); a leaf with no comma or a non-numeric port
    /// keeps the whole leaf as the controller with no port, and other device types give (null,
    /// null).
    /// </summary>
    private static (string? Controller, int? Port) ParseControllerPort(string? device, string? devType)
    {
        if (!string.Equals(devType, "csmi", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(device)) return (null, null);
        var leaf = device.Replace('\\', '/').Split('/').LastOrDefault() ?? string.Empty;
        var comma = leaf.LastIndexOf(',');
        if (comma <= 0 || !int.TryParse(leaf.AsSpan(comma + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port)) return (leaf.Length > 0 ? leaf : null, null);
        return (leaf[..comma], port);
    }

    /// <summary>
    /// Same rule as the local Str helper in Probe: "" for a missing or non-string property.
    /// </summary>
    internal static string ReadStringProperty(JsonElement element, string prop)
        => element.TryGetProperty(prop, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// Requires the row's disk number to be in the inventory with bus type exactly "RAID", compared
    /// case-sensitively.
    /// </summary>
    internal static bool IsRaidBacked(StorageConvenience entry, IReadOnlyDictionary<int, WinDisk> inventory)
        => entry.DiskNumber is { } number && inventory.TryGetValue(number, out var disk) && disk.BusType == "RAID";

    /// <summary>
    /// Same test for bus type exactly "Spaces"; no disk can satisfy both, so a row is at most one
    /// kind of container.
    /// </summary>
    internal static bool IsSpacesBacked(StorageConvenience entry, IReadOnlyDictionary<int, WinDisk> inventory)
        => entry.DiskNumber is { } number && inventory.TryGetValue(number, out var disk) && disk.BusType == "Spaces";
}
