/*
 * Defines the JSON shape for per-display frame rate results, with fixed camelCase property names.
 * The top level carries a state, bin identity, settle, skip and repeat fields that parallel a
 * DisplayFrameBins publication, plus current and earlier per-display rates.
 */
using System.Text.Json.Serialization;

namespace QuateRen.SensorHost;

public sealed class DisplayFramesInfo
{
    [JsonPropertyName("state")]
    public string State { get; set; } = "unavailable";
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
    [JsonPropertyName("windowSeconds")]
    public double WindowSeconds { get; set; }
    /// <summary>
    /// These nullable fields stay null unless they are assigned, unlike the non-nullable fields on
    /// each earlier bin.
    /// </summary>
    [JsonPropertyName("binSequence")]
    public long? BinSequence { get; set; }
    [JsonPropertyName("binStartUtc")]
    public string? BinStartUtc { get; set; }
    [JsonPropertyName("settleSeconds")]
    public double SettleSeconds { get; set; }
    [JsonPropertyName("skippedBins")]
    public int SkippedBins { get; set; }
    [JsonPropertyName("repeat")]
    public bool Repeat { get; set; }
    [JsonPropertyName("lateEvents")]
    public long LateEvents { get; set; }
    [JsonPropertyName("deliveryLagMaxMs")]
    public double? DeliveryLagMaxMs { get; set; }
    [JsonPropertyName("displays")]
    public List<DisplayFrameRate> Displays { get; set; } = new();
    [JsonPropertyName("earlierBins")]
    public List<DisplayFrameBin> EarlierBins { get; set; } = new();
}

public sealed class DisplayFrameBin
{
    [JsonPropertyName("binSequence")]
    public long BinSequence { get; set; }
    [JsonPropertyName("binStartUtc")]
    public string BinStartUtc { get; set; } = "";
    [JsonPropertyName("displays")]
    public List<DisplayFrameRate> Displays { get; set; } = new();
}

public sealed class DisplayFrameRate
{
    [JsonPropertyName("adapterLuid")]
    public string? AdapterLuid { get; set; }
    [JsonPropertyName("vidPnSourceId")]
    public uint VidPnSourceId { get; set; }
    [JsonPropertyName("framesPerSecond")]
    public double FramesPerSecond { get; set; }
}
