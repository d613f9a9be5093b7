/*
 * Plans and saves fan names and group roles inside a JSON settings document. Plan parses the saved
 * text and checks the connection list and the edits. When controls are active, it gives each fan
 * that moves to another group the speed spec shared by that group. It then records every edit
 * under the Property key, tied to the machine key, and returns the new JSON, a summary and whether
 * any spec changed. Save and SaveAutomaticRecovery write that JSON through SaveDocument, which
 * fails unless the file on disk still equals the text the plan was built from.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuateRen.Core;

public sealed record FanAssignmentPlan(string Json, string Summary, bool ChangesCooling);

public static class FanAssignments
{
    public const string Property = "ccoFanAssignments";
    /// <summary>
    /// Produces the uppercase hexadecimal SHA-256 digest of the value's UTF-8 bytes.
    /// </summary>
    public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Every role other than cpu and gpu, chassis included, is labelled Case cooling.
    /// </summary>
    public static string GroupName(string role) => role switch
    {
        "cpu" => "CPU cooling",
        "gpu" => "Graphics card",
        _ => "Case cooling"
    };

    /// <summary>
    /// Returns an empty string for null, objects, arrays and numbers, so a numeric duty spec reads
    /// as having no mode.
    /// </summary>
    private static string Str(JsonNode? node)
        => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>
    /// Rejects empty names, names over 48 UTF-16 units, names with outer whitespace such as "
    /// Rear", and names containing control characters.
    /// </summary>
    public static bool ValidName(string name)
        => name.Length is > 0 and <= 48 && name == name.Trim()
           && !name.Any(char.IsControl);

    public static FanAssignmentPlan Plan(
        string? original,
        string machineKey,
        IReadOnlyList<FanConnection> connections,
        IReadOnlyList<FanAssignment> edits,
        bool controlsActive)
    {
        if (machineKey.Length == 0)
            throw new InvalidOperationException(
                "This computer's fan connections could not be identified. Try again when readings return.");
        // Blank input starts a new document. JSON whose root is an array or a value is refused.
        var root = string.IsNullOrWhiteSpace(original)
            ? new JsonObject()
            : JsonNode.Parse(original!) as JsonObject
                ?? throw new InvalidOperationException(
                    "The saved fan settings could not be read. Nothing was changed.");
        // Connections with an empty Id are left out, so an edit for them fails the lookup below. A
        // repeated non-empty Id makes ToDictionary throw.
        var byId = connections.Where(c => c.Id.Length > 0)
            .ToDictionary(c => c.Id, c => c, StringComparer.Ordinal);
        // Speed specs are keyed by source name, so two connections sharing one would write to the
        // same entry.
        if (connections.GroupBy(c => c.SourceName, StringComparer.Ordinal).Any(g => g.Count() > 1))
            throw new InvalidOperationException(
                "Two connections report the same fan name. Assignments are unavailable until they can be distinguished.");
        if (edits.Count == 0 || edits.Select(e => e.Id).Distinct(StringComparer.Ordinal).Count() != edits.Count)
            throw new InvalidOperationException("Choose a separate assignment for each fan.");
        var fans = root["fans"] as JsonObject;
        // The snapshot is taken before the loop writes anything. Peer comparisons therefore see
        // the original specs rather than ones rewritten for earlier edits.
        var originalSpecs = fans?.DeepClone() as JsonObject;
        if (controlsActive && fans == null)
            throw new InvalidOperationException("Current cooling settings are unavailable. Nothing was changed.");
        var existing = root[Property] as JsonObject;
        // Saved connections are carried over only for the same machine key. Otherwise the list
        // starts empty, dropping entries recorded for another machine.
        var save = existing != null && Str(existing["machine"]) == machineKey
            ? (existing["connections"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject()
            : new JsonObject();
        var summary = new List<string>();
        var changed = false;
        foreach (var edit in edits)
        {
            // GPU connections cannot be reassigned.
            if (!byId.TryGetValue(edit.Id, out var c) || c.IsGpu)
                throw new InvalidOperationException("A fan connection changed. Reload the list before applying.");
            if (edit.Role is not ("cpu" or "chassis") || !ValidName(edit.DisplayName))
                throw new InvalidOperationException(
                    "Use a name of 1–48 characters and choose CPU cooling or Case cooling.");
            if (edit.Role != c.Role)
            {
                if (controlsActive)
                {
                    // Peers are the other non-GPU connections whose current role is the target
                    // group. Peers without a spec are skipped.
                    var peers = connections.Where(p => !p.IsGpu && p.Role == edit.Role && p.Id != edit.Id)
                        .Select(p => originalSpecs![p.SourceName])
                        .Where(s => s != null).ToList();
                    // With no peers, the fan keeps its own spec translated to the new group. For
                    // example, "chassis-aggr" moved to cpu becomes "cpu-aggr".
                    var selected = peers.Count > 0 ? peers[0]! : originalSpecs![c.SourceName]!;
                    if (peers.Any(s => !JsonNode.DeepEquals(s, selected)))
                        throw new InvalidOperationException(
                            "The " + GroupName(edit.Role)
                            + " group has mixed speed settings. Choose one group mode first.");
                    var spec = Retarget(selected, edit.Role);
                    fans![c.SourceName] = spec;
                    BenchmarkFanCommands.Revoke(root, [c.SourceName]);
                    // The change flag compares the new spec with this fan's own previous spec. A
                    // fan at fixed 40 that joins peers at fixed 40 therefore counts as no change.
                    changed |= !JsonNode.DeepEquals(spec, originalSpecs![c.SourceName]);
                    summary.Add(
                        $"{edit.DisplayName}: {GroupName(edit.Role)} — {ModeText(spec)}.");
                }
                else summary.Add(edit.DisplayName + ": " + GroupName(edit.Role)
                    + ". Monitoring only; no fan speed changes.");
            }
            else if (edit.DisplayName != c.DisplayName)
                summary.Add(c.DisplayName + " will be named “" + edit.DisplayName + "”. Cooling stays unchanged.");
            // Every valid edit is stored, even when only the name or nothing changed.
            save[edit.Id] = new JsonObject
            {
                ["sourceName"] = c.SourceName,
                ["name"] = edit.DisplayName,
                ["role"] = edit.Role
            };
        }
        // The whole property is replaced with version 1. Other top-level keys of the document stay
        // as parsed.
        root[Property] = new JsonObject { ["version"] = 1, ["machine"] = machineKey, ["connections"] = save };
        return new FanAssignmentPlan(
            root.ToJsonString(),
            summary.Count == 0 ? "Save these names and assignments. Cooling stays unchanged."
                               : string.Join("\n", summary),
            changed);
    }

    /// <summary>
    /// Temperature modes are renamed for the new group, and valid duties (-1, or 0 to 100) are
    /// copied as they are. Any other spec, such as a string mode from another group, stops the
    /// plan.
    /// </summary>
    private static JsonNode Retarget(JsonNode spec, string role)
    {
        var mode = Str(spec);
        if (mode is "cpu" or "chassis") return JsonValue.Create(role)!;
        if (mode is "cpu-aggr" or "chassis-aggr") return JsonValue.Create(role + "-aggr")!;
        if (spec is JsonValue value && value.TryGetValue<double>(out var duty) && double.IsFinite(duty)
            && (duty == -1 || (duty >= 0 && duty <= 100)))
            return spec.DeepClone();
        throw new InvalidOperationException(
            "This fan's cooling mode is not supported for reassignment. No settings were changed.");
    }

    private static string ModeText(JsonNode spec)
    {
        var mode = Str(spec);
        if (mode.EndsWith("-aggr", StringComparison.Ordinal)) return "Aggressive temperature-based cooling";
        if (mode is "cpu" or "chassis") return "Smart temperature-based cooling";
        // Reached only with specs that Retarget accepted, so a non-string spec here is a number.
        var duty = spec.GetValue<double>();
        return duty == -1 ? "automatic motherboard control" : $"fixed {duty:0}% speed";
    }

    public static void Save(string path, string expected, string json)
    {
        // Ordinary saves pass the policy check before touching the file.
        FanControlPolicy.RequireNewAuthority();
        SaveDocument(path, expected, json);
    }

    public static void SaveAutomaticRecovery(
        string path, string expected, string json, string machine)
    {
        // The recovery path skips that check but accepts only the exact combination of expected
        // text, new JSON and machine key that the policy recognises.
        if (!FanControlPolicy.IsAutomaticRecovery(expected, json, machine))
            throw new InvalidOperationException(
                "Only the exactly owned temporary fan request may return to Auto.");
        SaveDocument(path, expected, json);
    }

    private static void SaveDocument(string path, string expected, string json)
    {
        // The lock is held across the read, the comparison, the replacement and the verification.
        using var settingsLock = FanIdentifyCommands.AcquireSettingsLock(path);
        // A missing file reads as null, so a null expected means the file must still be absent.
        var current = File.Exists(path) ? File.ReadAllText(path) : null;
        if (current != expected)
            throw new InvalidOperationException(
                "Fan settings changed while you were editing. Reload and review them again.");
        var dir = Path.GetDirectoryName(path);
        // A path with no directory part yields null here, which also ends in this IOException.
        if (!Directory.Exists(dir)) throw new IOException("The fan settings folder is unavailable.");
        // The temporary file sits next to the target under a unique name. The finally block
        // deletes it if it is left over.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            // The file is compared again after the slow write, before it is swapped in.
            var latest = File.Exists(path) ? File.ReadAllText(path) : null;
            if (latest != expected)
                throw new InvalidOperationException(
                    "Fan settings changed while you were editing. Reload and review them again.");
            // File.Replace needs an existing destination, so a first save moves the temporary file
            // into place instead.
            if (current != null) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
            // Reading the file back confirms the stored text is exactly the planned JSON.
            if (File.ReadAllText(path) != json)
                throw new IOException(
                    "Fan settings could not be verified. Reload before making another change.");
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}
