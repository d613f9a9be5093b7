using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuateRen.Core;

/// <summary>
/// The grid rules store: written as indented JSON with note, schema,
/// formations (cast, place, size), apps and met, followed by the unknown
/// records kept from the last read.
/// </summary>
public static class GridRulesStore
{
    public static string IncumbentPath => CrystalPaths.Runtime("orb-grid.json");

    /// <summary>
    /// The store Save writes: the incumbent file itself.
    /// </summary>
    public static string PortPath => IncumbentPath;

    /// <summary>
    /// Reads the store Save writes. A missing or unreadable store gives empty rules; records this
    /// version does not know are kept raw in Extra so the next Save writes them back.
    /// </summary>
    public static GridRules Load()
    {
        var rules = new GridRules();
        var text = AtomicFile.TryReadAllText(IncumbentPath);
        if (string.IsNullOrWhiteSpace(text)) return rules;
        JsonObject root;
        try
        {
            if (JsonNode.Parse(text) is not JsonObject parsed) return rules;
            root = parsed;
        }
        catch (JsonException)
        {
            return rules;
        }
        foreach (var (key, node) in root)
        {
            switch (key)
            {
                case "note" or "schema":
                    break;
                case "formations" when node is JsonObject formations:
                    foreach (var (name, value) in formations)
                        if (value is JsonObject form) rules.Formations[name] = ReadFormation(form);
                    break;
                case "apps" when node is JsonObject apps:
                    foreach (var (name, value) in apps)
                        if (value is JsonValue v && v.TryGetValue<string>(out var formation)) rules.Apps[name] = formation;
                    break;
                case "met" when node is JsonObject met:
                    foreach (var (name, value) in met)
                        if (value is JsonValue v && v.TryGetValue<string>(out var seen)) rules.Met[name] = seen;
                    break;
                default:
                    if (node is not null) rules.Extra[key] = node.ToJsonString();
                    break;
            }
        }
        return rules;
    }

    private static GridFormation ReadFormation(JsonObject form)
    {
        var result = new GridFormation
        {
            Cast = (form["cast"] as JsonArray ?? []).OfType<JsonValue>()
                .Select(v => v.TryGetValue<string>(out var id) ? id : null).OfType<string>().ToList(),
            Place = new(),
        };
        foreach (var (id, value) in form["place"] as JsonObject ?? [])
            if (value is JsonValue v && v.TryGetValue<string>(out var place)) result.Place[id] = place;
        foreach (var (id, value) in form["size"] as JsonObject ?? [])
            if (value is JsonValue v && v.TryGetValue<int>(out var size)) result.Size[id] = size;
        return result;
    }

    /// <summary>
    /// Indented JSON write in a fixed key order.
    /// </summary>
    public static bool Save(GridRules rules)
    {
        var root = new JsonObject
        {
            ["note"] = "Written by the port's grid service. cast=[] means 'hide everything here'; a MISSING app entry means 'do nothing'.",
            ["schema"] = 2,
            ["formations"] = BuildFormations(rules),
            ["apps"] = BuildApps(rules),
            ["met"] = BuildMet(rules)
        };
        // Unknown records are written back as they were read. A malformed
        // one is not written.
        foreach (var (k, text) in rules.Extra)
        {
            try
            {
                root[k] = JsonNode.Parse(text);
            }
            catch (JsonException)
            {
            }
        }

        // Serialization uses the default encoder, so non-ASCII and HTML-sensitive characters in
        // names are written escaped.
        return AtomicFile.TryWriteAllText(PortPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static JsonObject BuildFormations(GridRules rules)
    {
        var root = new JsonObject();
        foreach (var f in rules.Formations)
        {
            var cast = new JsonArray();
            foreach (var c in f.Value.Cast)
            {
                cast.Add((JsonNode)JsonValue.Create(c));
            }

            var place = new JsonObject();
            foreach (var p in f.Value.Place)
            {
                place[p.Key] = p.Value;
            }

            var fm = new JsonObject { ["cast"] = cast, ["place"] = place };
            // The size object is left out when it is empty, while cast and place are always
            // written, even when empty.
            if (f.Value.Size.Count > 0)
            {
                var size = new JsonObject();
                foreach (var s in f.Value.Size)
                {
                    size[s.Key] = s.Value;
                }

                fm["size"] = size;
            }

            root[f.Key] = fm;
        }

        return root;
    }

    /// <summary>
    /// Met entries, sorted by key case-insensitively for a stable store.
    /// </summary>
    private static JsonObject BuildMet(GridRules rules)
    {
        var root = new JsonObject();
        // The key-order note applies to met only. Formations and apps are written in dictionary
        // enumeration order.
        foreach (string key in rules.Met.Keys.OrderBy(k => k, System.StringComparer.OrdinalIgnoreCase))
        {
            root[key] = rules.Met[key];
        }

        return root;
    }

    private static JsonObject BuildApps(GridRules rules)
    {
        var root = new JsonObject();
        // One record per display name, mapping it to its formation key.
        foreach (var a in rules.Apps)
        {
            root[a.Key] = a.Value;
        }

        return root;
    }
}
