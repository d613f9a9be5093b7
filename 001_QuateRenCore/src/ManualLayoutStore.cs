/*
 * Persists a locked manual orb layout, plus remembered per-orb sizes, as a version-1 JSON file.
 * LoadAt parses the file leniently and returns an empty snapshot unless the file is version 1,
 * locked and holds at least one valid orb; the public readers all go through it. Writers first get
 * the existing root through ReadSizeRoot, which gives a fresh default object for a missing file
 * and null for an unreadable or wrong-version one, and they refuse to write on null. SaveLockedAt
 * replaces geometry, SaveSizes edits sizes in place, and ReleaseAt drops geometry while keeping
 * sizes. A self-test runs a save, a reload and a refused empty save against a temporary file.
 */
namespace QuateRen.Core;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Store for the manual POSITION workflow. Every write goes through AtomicFile;
/// malformed or partial input is treated as no valid snapshot.
/// </summary>
public static class ManualLayoutStore
{
    /// <summary>
    /// Reads the default layout path on each call and caches nothing, so IsLocked, TryRead and
    /// PreferredSize each read the file again.
    /// </summary>
    public static ManualLayoutSnapshot Load() => LoadAt(CrystalPaths.ManualLayout);

    public static bool TryReadLockedSnapshot(string path,
        out ManualLayoutSnapshot snapshot)
    {
        // A blank path gives an empty snapshot and false without touching the file system.
        if (string.IsNullOrWhiteSpace(path))
        {
            snapshot = new ManualLayoutSnapshot();
            return false;
        }
        snapshot = LoadAt(path);
        // The result mirrors the loaded snapshot's Locked flag, which LoadAt sets to true only for
        // a fully valid file.
        return snapshot.Locked;
    }

    private static ManualLayoutSnapshot LoadAt(string path)
    {
        string text = AtomicFile.TryReadAllText(path, 3, 15);
        // Empty or whitespace text counts as no snapshot rather than as an error.
        if (string.IsNullOrWhiteSpace(text)) return new ManualLayoutSnapshot();
        try
        {
            // Valid JSON whose root is an array or a scalar also counts as no snapshot.
            if (JsonNode.Parse(text) is not JsonObject root)
                return new ManualLayoutSnapshot();
            // A missing version defaults to 1, so only an explicit different value is rejected
            // below.
            int version = Int(root["version"], 1);
            // Only the JSON literal true locks the layout; a string "true" or the number 1 does
            // not.
            bool locked = root["locked"]?.GetValueKind() == JsonValueKind.True;
            // Ids match case-insensitively, so "CPU" and "cpu" name the same orb and the later
            // entry overwrites the earlier one.
            var orbs = new Dictionary<string, ManualOrbGeometry>(StringComparer.OrdinalIgnoreCase);
            if (root["orbs"] is JsonObject raw)
                foreach (var (id, node) in raw)
                {
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    if (node is not JsonObject o) continue;
                    // int.MinValue marks a missing or unconvertible coordinate, so a stored x of
                    // exactly int.MinValue is also discarded.
                    int x = Int(o["x"], int.MinValue), y = Int(o["y"], int.MinValue);
                    double diameter = Number(o["size"], double.NaN);
                    // Invalid orbs are skipped one at a time instead of failing the whole file; a
                    // diameter of 99.5 or 600.01 drops only that orb.
                    if (x == int.MinValue || y == int.MinValue ||
                        !double.IsFinite(diameter) || diameter is < 100 or > 600) continue;
                    orbs[id] = new ManualOrbGeometry(x, y, diameter);
                }
            // Example: a locked version-1 file whose orbs all have size 50 ends with no orbs and
            // so returns an empty snapshot.
            if (version != 1 || !locked || orbs.Count == 0)
                return new ManualLayoutSnapshot();
            return new ManualLayoutSnapshot { Version = version, Locked = true, Orbs = orbs };
        }
        catch (JsonException) { return new ManualLayoutSnapshot(); }
    }

    public static bool IsLocked => Load().Locked;

    public static bool TryRead(string orbId, out ManualOrbGeometry geometry)
    {
        geometry = default;
        ManualLayoutSnapshot snapshot = Load();
        // Geometry is reported only from a locked snapshot; an unknown id returns false.
        return snapshot.Locked && snapshot.Orbs.TryGetValue(orbId, out geometry);
    }

    public static bool SaveLocked(IEnumerable<KeyValuePair<string, ManualOrbGeometry>> geometry)
        => SaveLockedAt(CrystalPaths.ManualLayout, geometry);

    public static bool SaveLockedAt(string path,
        IEnumerable<KeyValuePair<string, ManualOrbGeometry>> geometry)
    {
        if (string.IsNullOrWhiteSpace(path) || geometry is null) return false;
        var orbs = new JsonObject();
        // Ordering ids case-insensitively makes the file's orb order independent of the caller's
        // enumeration order.
        foreach (var (id, g) in geometry.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Orbs with a blank id or a diameter outside 100 to 600 are left out silently instead
            // of failing the save.
            if (string.IsNullOrWhiteSpace(id) || !double.IsFinite(g.Diameter) ||
                g.Diameter is < 100 or > 600) continue;
            orbs[id] = new JsonObject
            {
                ["x"] = g.X,
                ["y"] = g.Y,
                ["size"] = Math.Round(g.Diameter, 2),
            };
        }
        // When filtering leaves nothing, false is returned before the file is read or written, so
        // any earlier layout stays intact.
        if (orbs.Count == 0) return false;

        var root = new JsonObject
        {
            ["version"] = 1,
            ["locked"] = true,
            ["orbs"] = orbs,
        };
        // The existing file is read only to carry its sizes forward; its other top-level keys are
        // not copied into the new root.
        JsonObject? preserved = ReadSizeRoot(path);
        // A file that exists but is unreadable or not version 1 blocks the save instead of being
        // overwritten.
        if (preserved is null) return false;
        if (preserved["sizes"] is JsonObject preservedSizes)
        {
            root["sizes"] = preservedSizes.DeepClone();
            // Each remembered size whose id also got geometry is replaced by that orb's new
            // rounded diameter; for example, a remembered cpu size of 150 with a saved cpu
            // diameter of 133.25 leaves the cpu size at 133.25.
            foreach (var (id, _) in preservedSizes)
                if (orbs[id] is JsonObject geometryNode)
                    root["sizes"]![id] = geometryNode["size"]!.DeepClone();
        }
        return AtomicFile.TryWriteAllText(path,
            root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    public static bool Release() => ReleaseAt(CrystalPaths.ManualLayout);

    private static int Int(JsonNode? node, int fallback)
    {
        // Null or a non-number node gives the fallback, and so does a conversion that throws
        // either caught exception.
        try { return node?.GetValueKind() == JsonValueKind.Number ? node.GetValue<int>() : fallback; }
        catch (InvalidOperationException) { return fallback; }
        catch (FormatException) { return fallback; }
    }

    private static double Number(JsonNode? node, double fallback)
    {
        try { return node?.GetValueKind() == JsonValueKind.Number ? node.GetValue<double>() : fallback; }
        catch (InvalidOperationException) { return fallback; }
        catch (FormatException) { return fallback; }
    }

    /// <summary>
    /// Remembered sizes accept 80 to 600, a lower floor than the 100 that locked geometry needs,
    /// and invalid entries are skipped one by one.
    /// </summary>
    public static Dictionary<string, double> PreferredSizes(string? path = null)
    {
        var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // A missing file gives the default root with no sizes and an unreadable one gives null,
        // and both produce an empty result.
        if (ReadSizeRoot(path ?? CrystalPaths.ManualLayout)?["sizes"]
                is not JsonObject raw) return result;
        foreach (var (id, node) in raw)
        {
            double value = Number(node, double.NaN);
            if (!string.IsNullOrWhiteSpace(id) && double.IsFinite(value) && value is >= 80 and <= 600)
                result[id] = value;
        }
        return result;
    }

    public static double PreferredSize(string id, double fallback)
    {
        // Locked geometry wins over a remembered size, which wins over the caller's fallback; each
        // lookup reads the file again.
        if (TryRead(id, out ManualOrbGeometry geometry)) return geometry.Diameter;
        return PreferredSizes().TryGetValue(id, out double size) ? size : fallback;
    }

    public static bool SaveSizes(IReadOnlyDictionary<string, double> changes,
        IReadOnlyDictionary<string, ManualOrbGeometry> staged,
        string? path = null)
    {
        path ??= CrystalPaths.ManualLayout;
        // One invalid change rejects the whole batch before anything is read or written, and an
        // empty batch is also refused.
        if (changes.Count == 0 || changes.Any(p => string.IsNullOrWhiteSpace(p.Key) ||
            !double.IsFinite(p.Value) || p.Value is < 80 or > 600)) return false;
        JsonObject? root = ReadSizeRoot(path);
        if (root is null) return false;
        if (root["sizes"] is not JsonObject sizes)
        {
            // A sizes value that exists but is not an object blocks the save instead of being
            // replaced.
            if (root["sizes"] is not null) return false;
            sizes = new JsonObject();
            root["sizes"] = sizes;
        }
        bool locked = root["locked"]?.GetValueKind() == JsonValueKind.True;
        foreach (var (id, size) in changes)
        {
            // Directly mutate the SAVED JSON node only.
            sizes[id] = Math.Round(size, 2);
            // Geometry is only rewritten while locked and for sizes within the locked range, so an
            // unlocked file gains remembered sizes but never orbs.
            if (locked && size >= 100 && root["orbs"] is JsonObject orbs)
            {
                // Staged geometry replaces the saved orb entry as a whole; without it only an
                // already saved orb gets its size updated, and no new orb entry is created.
                if (staged.TryGetValue(id, out ManualOrbGeometry geometry))
                    orbs[id] = new JsonObject
                    {
                        ["x"] = geometry.X,
                        ["y"] = geometry.Y,
                        ["size"] = geometry.Diameter,
                    };
                else if (orbs[id] is JsonObject savedGeometry)
                    savedGeometry["size"] = size;
            }
        }
        // The whole root, including orbs and any keys left untouched, is written back in one call.
        return AtomicFile.TryWriteAllText(path,
            root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Remove geometry but preserve remembered size intent.</summary>
    public static bool ReleaseAt(string path)
    {
        // For a missing file the default root has no sizes, so the delete branch below runs.
        JsonObject? root = ReadSizeRoot(path);
        if (root is null) return false;
        // With no remembered sizes there is nothing to keep, so the file is deleted outright.
        if (root["sizes"] is not JsonObject sizes || sizes.Count <= 0)
            return AtomicFile.TryDelete(path);
        // An unlocked file with an empty orbs object makes LoadAt return an empty snapshot while
        // PreferredSizes still sees the sizes.
        root["locked"] = false;
        root["orbs"] = new JsonObject();
        return AtomicFile.TryWriteAllText(path,
            root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static JsonObject? ReadSizeRoot(string path)
    {
        // A missing path gets an unlocked version-1 default to build on; a directory at the path
        // does not count as missing and goes on to the read.
        if (!File.Exists(path) && !Directory.Exists(path))
            return new JsonObject { ["version"] = 1, ["locked"] = false };
        string text = AtomicFile.TryReadAllText(path, 3, 15);
        // Present but empty or unreadable text returns null, which every writer takes as a reason
        // not to write.
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            // The version rule is the same as in LoadAt: an absent version means 1 and any other
            // value rejects the file.
            return JsonNode.Parse(text) is JsonObject root && Int(root["version"], 1) == 1
                ? root : null;
        }
        catch (JsonException) { return null; }
    }
}

public sealed record ManualLayoutStoreSelfTestReport(
    int Passed, int Failed, IReadOnlyList<string> Lines)
{
    /// <summary>
    /// Success holds exactly when no check failed, however many passed.
    /// </summary>
    public bool Success => Failed == 0;
}

public static class ManualLayoutStoreSelfTest
{
    /// <summary>
    /// Runs three checks against a file in a uniquely named temporary folder, using only
    /// path-taking store methods.
    /// </summary>
    public static ManualLayoutStoreSelfTestReport Run()
    {
        var lines = new List<string>();
        int passed = 0, failed = 0;
        string root = Path.Combine(Path.GetTempPath(),
            "cco-manual-layout-store-" + Guid.NewGuid().ToString("N"));
        string path = Path.Combine(root, "manual-layout.json");
        try
        {
            // 1. Atomic writing path
            var fleet = new Dictionary<string, ManualOrbGeometry>(StringComparer.OrdinalIgnoreCase)
            {
                ["cpu"] = new(101, 202, 133.25),
                ["gpu"] = new(-403, 504, 392.75),
            };
            // Both diameters have two decimals and lie within 100 to 600, so rounding and range
            // filtering should leave them unchanged on reload.
            bool wrote = ManualLayoutStore.SaveLockedAt(path, fleet);
            Check("atomic write accepts a complete manual fleet", wrote, "path=" + path,
                ref passed, ref failed, lines);

            // 2. Restart/read persistence
            bool read = ManualLayoutStore.TryReadLockedSnapshot(path, out ManualLayoutSnapshot snap);
            bool hasCpu = snap.Orbs.TryGetValue("cpu", out ManualOrbGeometry readCpu);
            bool hasGpu = snap.Orbs.TryGetValue("gpu", out ManualOrbGeometry readGpu);
            // Passing needs the same orb count and both orbs reading back equal to what was saved.
            bool sameRead = read && snap.Locked && snap.Orbs.Count == fleet.Count &&
                hasCpu && readCpu == fleet["cpu"] &&
                hasGpu && readGpu == fleet["gpu"];
            Check("restart read restores every position and individual DIP size", sameRead,
                read ? $"orbs={snap.Orbs.Count}, cpu={readCpu}, gpu={readGpu}" : "no locked snapshot returned",
                ref passed, ref failed, lines);

            // 3. Malformed empty-fleet rejection
            bool emptyRejected = !ManualLayoutStore.SaveLockedAt(path, Array.Empty<KeyValuePair<string, ManualOrbGeometry>>());
            bool retainedPrevious = ManualLayoutStore.TryReadLockedSnapshot(path, out ManualLayoutSnapshot retained) &&
                                    retained.Orbs.Count == fleet.Count;
            Check("empty save is refused without damaging the prior snapshot",
                emptyRejected && retainedPrevious,
                $"rejected={emptyRejected}, retained={retainedPrevious}",
                ref passed, ref failed, lines);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // An unexpected exception other than out-of-memory is recorded as one failed check
            // instead of propagating.
            Check("store self-test infrastructure", false, "THREW " + ex.GetType().Name + ": " + ex.Message,
                ref passed, ref failed, lines);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the recorded results.
            try { if (Directory.Exists(root)) Directory.Delete(root, true); } catch { }
        }
        // The summary line always comes last, after every PASS or FAIL line.
        lines.Add($"RESULT: {passed}/{passed + failed} passed, {failed} failed");
        return new ManualLayoutStoreSelfTestReport(passed, failed, lines);
    }

    private static void Check(string name, bool ok, string detail,
        ref int passed, ref int failed, List<string> lines)
    {
        // Each check increments exactly one counter and adds exactly one line.
        if (ok) passed++; else failed++;
        lines.Add($"{(ok ? "PASS" : "FAIL")}: {name} — {detail}");
    }
}
