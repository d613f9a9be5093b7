/*
 * Defines the result of a SMART probe: a record holding a state, a reason code and text, and a
 * read-only list of members. Each member is a mutable object whose properties System.Text.Json
 * maps to fixed camelCase names. Non-nullable strings start with placeholder defaults rather than
 * null, while nullable numbers and strings stay null until set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuateRen.SensorHost;

public sealed record SmartProbeResult(
    string State,
    string ReasonCode,
    string Reason,
    IReadOnlyList<SmartMember> Members)
{
    /// <summary>
    /// Builds an "unavailable" result with an empty member array, so callers can iterate Members
    /// without a null check.
    /// </summary>
    public static SmartProbeResult NotRequested(string reasonCode, string reason)
        => new("unavailable", reasonCode, reason, Array.Empty<SmartMember>());
}

public sealed class SmartMember
{
    [JsonPropertyName("memberId")]
    public string MemberId { get; set; } = "";

    [JsonPropertyName("device")]
    public string Device { get; set; } = "";

    [JsonPropertyName("devType")]
    public string DevType { get; set; } = "";

    [JsonPropertyName("model")]
    public string Model { get; set; } = "";

    /// <summary>
    /// JsonIgnore keeps the full serial out of serialized output and out of deserialization, so
    /// within this class only SerialSuffix carries serial text into JSON.
    /// </summary>
    [JsonIgnore]
    public string Serial { get; set; } = "";

    [JsonPropertyName("identityProvenance")]
    public string IdentityProvenance { get; set; } = "device-path";

    [JsonPropertyName("controller")]
    public string? Controller { get; set; }

    [JsonPropertyName("port")]
    public int? Port { get; set; }

    [JsonPropertyName("slotNumber")]
    public int? SlotNumber { get; set; }

    [JsonPropertyName("serialSuffix")]
    public string? SerialSuffix { get; set; }

    [JsonPropertyName("busType")]
    public string BusType { get; set; } = "Unknown";

    [JsonPropertyName("mediaType")]
    public string MediaType { get; set; } = "Unknown";

    [JsonPropertyName("rotational")]
    public bool Rotational { get; set; }

    [JsonPropertyName("capacityGB")]
    public double? CapacityGB { get; set; }

    [JsonPropertyName("physicalLocation")]
    public string? PhysicalLocation { get; set; }

    [JsonPropertyName("healthPercent")]
    public double? HealthPercent { get; set; }

    [JsonPropertyName("remainingLifePercent")]
    public double? RemainingLifePercent { get; set; }

    [JsonPropertyName("remainingLifeSource")]
    public string? RemainingLifeSource { get; set; }

    [JsonPropertyName("healthSource")]
    public string? HealthSource { get; set; }

    [JsonPropertyName("healthState")]
    public string HealthState { get; set; } = "unknown";

    /// <summary>
    /// Starts as an empty list, so reasons can be appended directly, and it serializes as an empty
    /// array rather than null when none are added.
    /// </summary>
    [JsonPropertyName("healthReasons")]
    public List<string> HealthReasons { get; set; } = new();

    [JsonPropertyName("tempC")]
    public double? TempC { get; set; }

    [JsonPropertyName("arrayDiskNumber")]
    public int? ArrayDiskNumber { get; set; }

    /// <summary>
    /// Stays "unresolved", with RelationshipConfidence null, until other code assigns them.
    /// </summary>
    [JsonPropertyName("relationshipProvenance")]
    public string RelationshipProvenance { get; set; } = "unresolved";

    [JsonPropertyName("relationshipConfidence")]
    public double? RelationshipConfidence { get; set; }
}
