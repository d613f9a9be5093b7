/*
 * Records and undoes a temporary switch of chosen CPU and chassis fans to full speed inside a
 * fan-settings JSON document. Capture checks the targets and snapshots each fan's current setting.
 * Begin takes that snapshot, sets those fans to 100 and stores a marker holding a token, a machine
 * value and a copy of the snapshot. Owns and Restore act only when that marker's token and machine
 * match and its entries match the snapshot they are given. Revoke drops fans from the marker, and
 * the marker is removed once none are left. Each method except Revoke parses and returns JSON text
 * rather than editing shared state.
 */
using System.Text.Json.Nodes;
namespace QuateRen.Core;

public static class BenchmarkFanCommands
{
    public const string Property = "ccoBenchmarkCooling";

    public static JsonObject Capture(string json, IReadOnlyList<FanConnection> targets)
    {
        JsonObject root = JsonNode.Parse(json) as JsonObject ?? throw new InvalidOperationException("Fan settings are unavailable.");
        if (root[Property] != null || root["ccoFanIdentify"] != null) throw new InvalidOperationException("Finish the current fan operation before starting benchmark cooling.");
        // There must be 2 to 10 targets, including at least one "cpu" and one "chassis" role, with
        // no repeated source name or id under ordinal comparison.
        if (targets.Count is < 2 or > 10 || !targets.Any(t => t.Role == "cpu") || !targets.Any(t => t.Role == "chassis") || targets.Select(t => t.SourceName).Distinct(StringComparer.Ordinal).Count() != targets.Count || targets.Select(t => t.Id).Distinct(StringComparer.Ordinal).Count() != targets.Count) throw new InvalidOperationException("Benchmark cooling needs separate, identified CPU and chassis fan connections.");
        var prior = new JsonObject();
        foreach (FanConnection t in targets)
        {
            // Each target must be a non-GPU cpu or chassis fan with a 64-character id and a 1 to
            // 96 character name. The name may not contain "pump" or "gpu" in any case, and its
            // current spec must pass SupportedSpec.
            if (t.IsGpu || t.Role is not ("cpu" or "chassis") || t.Id.Length != 64 || t.SourceName.Length is < 1 or > 96 || t.SourceName.Contains("pump", StringComparison.OrdinalIgnoreCase) || t.SourceName.Contains("gpu", StringComparison.OrdinalIgnoreCase) || !FanIdentifyCommands.SupportedSpec(root["fans"]?[t.SourceName])) throw new InvalidOperationException("A CPU or chassis fan cannot safely use benchmark cooling.");
            // The spec is cloned because it still belongs to root, and a node cannot be attached
            // to a second parent.
            prior[t.SourceName] = new JsonObject { ["id"] = t.Id, ["role"] = t.Role, ["prior"] = root["fans"]![t.SourceName]!.DeepClone() };
        }
        return prior;
    }

    public static string Begin(string json, string token, string machine, JsonObject prior)
    {
        // The token must be a GUID in "N" form, which is 32 hex digits with no hyphens.
        if (!Guid.TryParseExact(token, "N", out _) || machine.Length != 64 || !ValidPrior(prior)) throw new InvalidOperationException("Benchmark cooling recovery details are invalid.");
        JsonObject root = JsonNode.Parse(json)!.AsObject();
        if (root[Property] != null || root["ccoFanIdentify"] != null) throw new InvalidOperationException("Another fan operation is active.");
        // If any fan differs from its captured setting, the settings changed after Capture, so
        // nothing is written.
        foreach (KeyValuePair<string, JsonNode?> e in prior) if (!JsonNode.DeepEquals(root["fans"]?[e.Key], e.Value!["prior"])) throw new InvalidOperationException("Fan settings changed before cooling started.");
        foreach (KeyValuePair<string, JsonNode?> e in prior) root["fans"]![e.Key] = 100;
        // The marker keeps its own clone of the snapshot, so later calls can compare it with the
        // caller's copy.
        root[Property] = new JsonObject { ["token"] = token, ["machine"] = machine, ["entries"] = prior.DeepClone() };
        return root.ToJsonString();
    }

    public static bool Owns(string json, string token, string machine, JsonObject prior)
    {
        JsonObject root = JsonNode.Parse(json)!.AsObject();
        JsonObject? entries = Owner(root, token, machine);
        // Ownership also requires every captured fan to still read exactly 100.
        return entries != null && JsonNode.DeepEquals(entries, prior) && prior.All(p => Full(root["fans"]?[p.Key]));
    }

    public static string Restore(string json, string token, string machine, JsonObject prior)
    {
        if (!ValidPrior(prior)) throw new InvalidOperationException("Saved cooling settings are invalid.");
        JsonObject root = JsonNode.Parse(json)!.AsObject();
        JsonObject? entries = Owner(root, token, machine);
        // A marker that is missing or held by another token or machine leaves the input text
        // unchanged.
        if (entries == null) return json;
        // A fan whose marker entry no longer matches, or that has moved off 100, keeps its current
        // value. The marker is still removed.
        foreach (KeyValuePair<string, JsonNode?> e in prior) if (JsonNode.DeepEquals(entries[e.Key], e.Value) && Full(root["fans"]?[e.Key])) root["fans"]![e.Key] = e.Value!["prior"]!.DeepClone();
        root.Remove(Property);
        return root.ToJsonString();
    }

    public static void Revoke(JsonObject root, IEnumerable<string> targets)
    {
        // Edits root in place, and does nothing when there is no marker.
        if (root[Property]?["entries"] is not JsonObject entries) return;
        foreach (string t in targets) entries.Remove(t);
        if (entries.Count == 0) root.Remove(Property);
    }

    /// <summary>
    /// Repeats Capture's checks against a stored snapshot, and also rejects control characters in
    /// fan names.
    /// </summary>
    public static bool ValidPrior(JsonObject prior) =>
        prior.Count is >= 2 and <= 10 &&
        prior.Any(p => Text(p.Value?["role"]) == "cpu") &&
        prior.Any(p => Text(p.Value?["role"]) == "chassis") &&
        prior.All(p => p.Key.Length is > 0 and <= 96 && !p.Key.Any(char.IsControl) && !p.Key.Contains("pump", StringComparison.OrdinalIgnoreCase) && !p.Key.Contains("gpu", StringComparison.OrdinalIgnoreCase) && Text(p.Value?["id"]).Length == 64 && Text(p.Value?["role"]) is "cpu" or "chassis" && FanIdentifyCommands.SupportedSpec(p.Value?["prior"]));

    private static JsonObject? Owner(JsonObject root, string token, string machine) => root[Property] is JsonObject c && Text(c["token"]) == token && Text(c["machine"]) == machine && c["entries"] is JsonObject e ? e : null;
    /// <summary>
    /// Only a value that reads as the number 100 counts as full.
    /// </summary>
    private static bool Full(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out double d) && d == 100;
    /// <summary>
    /// A missing or non-string node yields "".
    /// </summary>
    private static string Text(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out string? t) ? t : "";
}
