/*
 * Defines the JSON shape of the orb settings and the fallback rules used when reading them.
 * OrbDepthOptions reads and writes its own "orbDepth" section of a JsonObject tree, and it
 * normalizes the values on the way in and on the way out. OrbsConfig is a plain serializable model
 * whose property initializers supply defaults for absent keys. Its colour, variant and threshold
 * helpers first check the user's dictionaries and then fall back to built-in tables or the
 * caller's value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuateRen.Core;

/// <summary>
/// Immutable record, so Normalize returns an adjusted copy through `with` and never changes the
/// instance it is called on.
/// </summary>
public sealed record OrbDepthOptions
{
    // The five known styles; "liquid" becomes droplet, anything else glass.
    public static readonly string[] Looks = { "glass", "crystal", "satin", "halo", "droplet" };

    [JsonPropertyName("enabled")] public bool Enabled { get; init; }
    [JsonPropertyName("look")] public string Look { get; init; } = "glass";
    [JsonPropertyName("strength")] public double Strength { get; init; } = 65;
    [JsonPropertyName("rim")] public bool Rim { get; init; } = true;
    [JsonPropertyName("shade")] public bool Shade { get; init; } = true;
    [JsonPropertyName("glow")] public bool Glow { get; init; } = true;
    [JsonPropertyName("sharpness")] public double Sharpness { get; init; } = 70;

    /// <summary>
    /// Any look other than the four named, including "glass" and unrecognized strings, is labelled
    /// "Clear Glass".
    /// </summary>
    public static string Label(string look) => look switch
    {
        "crystal" => "Cut Crystal",
        "satin" => "Satin",
        "halo" => "Halo",
        "droplet" => "Droplet",
        _ => "Clear Glass",
    };

    /// <summary>
    /// Look matching is ordinal and case-sensitive, so "Crystal" becomes "glass" while "liquid"
    /// becomes "droplet". Numbers are clamped to 0–100, so a Strength of 150 becomes 100. NaN or
    /// infinity resets to the property default, so Strength NaN becomes 65.
    /// </summary>
    public OrbDepthOptions Normalize() => this with
    {
        Look = Looks.Contains(Look) ? Look : Look == "liquid" ? "droplet" : "glass",
        Strength = double.IsFinite(Strength) ? Math.Clamp(Strength, 0, 100) : 65,
        Sharpness = double.IsFinite(Sharpness) ? Math.Clamp(Sharpness, 0, 100) : 70,
    };

    /// <summary>
    /// A null root, or a missing or non-object "orbDepth", yields all defaults with Enabled false.
    /// Each key is parsed on its own, so a wrong-typed value such as "strength": "high" falls back
    /// only for that key.
    /// </summary>
    public static OrbDepthOptions Read(System.Text.Json.Nodes.JsonObject root)
    {
        var node = root?["orbDepth"] as System.Text.Json.Nodes.JsonObject;
        // B and N read a scalar node of the expected JSON type. An absent key, a null, an object
        // or a type mismatch returns the fallback.
        bool B(string key, bool fallback)
            => node?[key] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;
        double N(string key, double fallback)
            => node?[key] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<double>(out var n) ? n : fallback;
        // Look is read as a string outside the helpers. A non-string value becomes "glass", and an
        // unknown string is corrected later by Normalize.
        var look = node?["look"] is System.Text.Json.Nodes.JsonValue lv && lv.TryGetValue<string>(out var s) ? s : "glass";
        return new OrbDepthOptions
        {
            Enabled = B("enabled", false),
            Look = look,
            Strength = N("strength", 65),
            Rim = B("rim", true),
            Shade = B("shade", true),
            Glow = B("glow", true),
            Sharpness = N("sharpness", 70),
        }.Normalize();
    }

    // Writes the section; reports whether its JSON changed.
    public bool Write(System.Text.Json.Nodes.JsonObject root)
    {
        // Normalizing first means clamped values are what gets stored. A section holding strength
        // 150 is rewritten with 100.
        var opts = Normalize();
        var node = ConfigWriter.Section(root, "orbDepth");
        // The JSON text from before the writes is compared with the text after them. Rewriting
        // identical values returns false, while any corrected value or newly added key returns
        // true.
        var before = node.ToJsonString();
        node["enabled"] = opts.Enabled;
        node["look"] = opts.Look;
        node["strength"] = opts.Strength;
        node["rim"] = opts.Rim;
        node["shade"] = opts.Shade;
        node["glow"] = opts.Glow;
        node["sharpness"] = opts.Sharpness;
        return before != node.ToJsonString();
    }
}

/// <summary>
/// Per-metric colour overrides. A null or whitespace entry is ignored by the OrbsConfig lookups,
/// which then fall back to their defaults.
/// </summary>
public sealed class Palette
{
    [JsonPropertyName("Main")] public string? Main { get; set; }
    [JsonPropertyName("Glow")] public string? Glow { get; set; }
    [JsonPropertyName("Highlight")] public string? Highlight { get; set; }
    [JsonPropertyName("Pinstripe")] public string? Pinstripe { get; set; }
    [JsonPropertyName("Chassis")] public string? Chassis { get; set; }
}

// One composite orb: a saved dashboard of metric tiles.
public sealed class Composite
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("layout")] public string? Layout { get; set; }
    [JsonPropertyName("metrics")] public List<string>? Metrics { get; set; }
    [JsonPropertyName("clockStyle")] public string? ClockStyle { get; set; }
    [JsonPropertyName("centerDial")] public string? CenterDial { get; set; }
    [JsonPropertyName("coreStyle")] public string? CoreStyle { get; set; }
    [JsonPropertyName("autostart")] public bool Autostart { get; set; }
    [JsonPropertyName("presentation")] public string? Presentation { get; set; }
    // readout key → style name
    [JsonPropertyName("readoutStyles")] public Dictionary<string, string>? ReadoutStyles { get; set; }
    [JsonPropertyName("inMyOrbs")] public bool InMyOrbs { get; set; }
}

/// <summary>
/// When a key is missing from the JSON, the serializer leaves the initializer value in place. For
/// example, a file without "orbSizePx" gives 280.
/// </summary>
public sealed class OrbsConfig
{
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("ispCapMbps")] public double IspCapMbps { get; set; } = 750;
    [JsonPropertyName("palettes")] public Dictionary<string, Palette>? Palettes { get; set; }
    [JsonPropertyName("alertThresholds")] public Dictionary<string, double>? AlertThresholds { get; set; }
    [JsonPropertyName("alertSound")] public bool AlertSound { get; set; } = false;
    [JsonPropertyName("alertToast")] public bool AlertToast { get; set; }
    [JsonPropertyName("clearMode")] public bool ClearMode { get; set; } = true;
    [JsonPropertyName("autoStartOrbs")] public List<string> AutoStartOrbs { get; set; } = new();
    [JsonPropertyName("glassMode")] public bool GlassMode { get; set; }
    [JsonPropertyName("orbDepth")] public OrbDepthOptions? OrbDepth { get; set; }
    [JsonPropertyName("orbAppearance")] public OrbAppearanceOptions? OrbAppearance { get; set; }
    [JsonPropertyName("autoArrange")] public bool AutoArrange { get; set; } = true;
    [JsonPropertyName("gridAutoFit")] public bool GridAutoFit { get; set; } = true;
    [JsonPropertyName("temperaturePulse")] public Dictionary<string, TemperaturePulseRange>? TemperaturePulse { get; set; }
    [JsonPropertyName("hotkeyHide")] public string HotkeyHide { get; set; } = "Ctrl+Alt+C";
    [JsonPropertyName("hotkeySave")] public string HotkeySave { get; set; } = "Ctrl+Alt+O";
    [JsonPropertyName("claudeOrbFollowsApp")] public bool ClaudeOrbFollowsApp { get; set; } = true;
    [JsonPropertyName("orbSizePx")] public double OrbSizePx { get; set; } = 280;
    [JsonPropertyName("tripleClickToggle")] public bool TripleClickToggle { get; set; } = true;
    [JsonPropertyName("teleportStyle")] public string TeleportStyle { get; set; } = "fade";
    [JsonPropertyName("lensFlare")] public string? LensFlare { get; set; }

    // My Machine: the user's chosen orbs (metric keys).
    [JsonPropertyName("myOrbs")] public List<string>? MyOrbs { get; set; }

    [JsonPropertyName("fansAutostart")] public bool? FansAutostart { get; set; }

    // Per-orb variant: metric key → variant name ("simple" when unset).
    [JsonPropertyName("orbVariants")] public Dictionary<string, string>? OrbVariants { get; set; }

    // Saved dashboards of teamed blocks.
    [JsonPropertyName("composites")] public List<Composite>? Composites { get; set; }

    /// <summary>
    /// If Palettes["CPU"].Main is " ", the whitespace is skipped and the result is "#3C9DFF". A
    /// deserialized Palettes dictionary uses the default case-sensitive comparer, so a "cpu" entry
    /// does not match "CPU". The built-in tables do match it, because they ignore case.
    /// </summary>
    public string MainColor(string metric)
    {
        if (Palettes is not null && Palettes.TryGetValue(metric, out var p) && !string.IsNullOrWhiteSpace(p?.Main))
            return p.Main!;
        return DefaultMainFor(metric);
    }

    /// <summary>
    /// Metrics absent from the table, such as "TEMP", get "#9DB8CC".
    /// </summary>
    public static string DefaultMainFor(string metric) =>
        DefaultMain.TryGetValue(metric, out var c) ? c : "#9DB8CC";

    /// <summary>
    /// The palette Highlight is tried first, then the built-in highlight, then MainColor. FANS has
    /// no built-in highlight, so it resolves through MainColor("FANS") and can pick up a palette
    /// Main.
    /// </summary>
    public string? HighlightColor(string metric)
    {
        if (Palettes is not null && Palettes.TryGetValue(metric, out var p) && !string.IsNullOrWhiteSpace(p?.Highlight))
            return p.Highlight!;
        return DefaultHighlight.TryGetValue(metric, out var d) ? d : MainColor(metric);
    }

    /// <summary>
    /// Chassis is looked up only under the "FANS" palette key. With no palette, it resolves to
    /// FANS's default main colour, "#86B5D6".
    /// </summary>
    public string ChassisColor()
    {
        if (Palettes is not null && Palettes.TryGetValue("FANS", out var p) && !string.IsNullOrWhiteSpace(p?.Chassis))
            return p.Chassis!;
        return MainColor("FANS");
    }

    // Baseline colours per metric.
    private static readonly Dictionary<string, string> DefaultMain = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CPU"] = "#3C9DFF", ["GPU"] = "#77B900", ["RAM"] = "#2EE6E6",
        ["DISK"] = "#A8D6FF", ["NET"] = "#00FFFF", ["FPS"] = "#7CFFC4",
        ["BATT"] = "#FFD93D", ["WATTS"] = "#FF7A3D", ["FANS"] = "#86B5D6",
        ["CLAUDE"] = "#E08A5C",
    };
    /// <summary>
    /// Unlike DefaultMain, this table has no FANS entry.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultHighlight = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CPU"] = "#DDF0FF", ["GPU"] = "#E9FFC4", ["RAM"] = "#D6FFFF",
        ["DISK"] = "#F4FAFF", ["NET"] = "#F2FAFF", ["FPS"] = "#E0FFEC",
        ["BATT"] = "#FFEFA8", ["WATTS"] = "#FFC9A8", ["CLAUDE"] = "#F4C0A2",
    };
    /// <summary>
    /// Stored names are lowercased, so "Gauge" gives "gauge". A missing, null or blank entry gives
    /// "simple".
    /// </summary>
    public string Variant(string metric) =>
        OrbVariants is not null && OrbVariants.TryGetValue(metric, out var v) && !string.IsNullOrWhiteSpace(v)
            ? v.ToLowerInvariant() : "simple";

    // The user's alert threshold for a key, or `fallback` when none is set.
    public double Threshold(string key, double fallback) =>
        AlertThresholds is not null && AlertThresholds.TryGetValue(key, out var v) ? v : fallback;
}

/// <summary>The temperature band, in °C, over which an orb's pulse ramps from calm to urgent.</summary>
public sealed record TemperaturePulseRange
{
    /// <summary>
    /// This is a record, so two ranges compare equal when their Low and High values match, even
    /// though the properties are settable.
    /// </summary>
    [JsonPropertyName("low")] public double Low { get; set; }
    [JsonPropertyName("high")] public double High { get; set; }
}
