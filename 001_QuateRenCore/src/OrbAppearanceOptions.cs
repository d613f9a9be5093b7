/*
 * Holds the orb appearance settings and moves them to and from the "orbAppearance" section of a
 * JSON config. Values are clamped on both paths. Read fills in defaults for missing or wrongly
 * typed entries and then normalizes. Write normalizes before storing and reports whether the
 * section changed.
 */
using System.Text.Json.Nodes;

namespace QuateRen.Core;
public sealed record OrbAppearanceOptions
{
    [System.Text.Json.Serialization.JsonPropertyName("neon")]
    public bool Neon { get; init; } = true;

    [System.Text.Json.Serialization.JsonPropertyName("glowIntensity")]
    public double GlowIntensity { get; init; } = 45.0;

    [System.Text.Json.Serialization.JsonPropertyName("textStrength")]
    public double TextStrength { get; init; } = 75.0;

    /// <summary>
    /// NaN and infinity fall back to 75. Other values are clamped, so 120 becomes 100 and 5 becomes
    /// 15.
    /// </summary>
    public static double NormalizeTextStrength(double value) =>
        double.IsFinite(value) ? Math.Clamp(value, 15.0, 100.0) : 75.0;

    /// <summary>Clamps hand-edited settings so both clients interpret the same values.</summary>
    public OrbAppearanceOptions Normalize() => this with
    {
        GlowIntensity = double.IsFinite(GlowIntensity) ? Math.Clamp(GlowIntensity, 0.0, 100.0) : 45.0,
        TextStrength = NormalizeTextStrength(TextStrength)
    };
    public static OrbAppearanceOptions Read(JsonObject root)
    {
        // A null root or a missing or non-object section gives all defaults.
        var section = root?["orbAppearance"] as JsonObject;
        return new OrbAppearanceOptions
        {
            Neon = (section?["neon"] as JsonValue)?.TryGetValue<bool>(out var neon) == true ? neon : true,
            GlowIntensity = (section?["glowIntensity"] as JsonValue)?.TryGetValue<double>(out var glow) == true ? glow : 45.0,
            TextStrength = (section?["textStrength"] as JsonValue)?.TryGetValue<double>(out var text) == true ? text : 75.0
        }.Normalize();
    }
    public bool Write(JsonObject root)
    {
        var normalized = Normalize();
        var section = ConfigWriter.Section(root, "orbAppearance");
        // Comparing the serialized section before and after means Write returns true only when a
        // stored value actually changed.
        var before = section.ToJsonString();
        section["neon"] = normalized.Neon;
        section["glowIntensity"] = normalized.GlowIntensity;
        section["textStrength"] = normalized.TextStrength;
        return before != section.ToJsonString();
    }
}
