/*
 * Holds one flat sensor reading for SensorSnapshot.Sensors. Unlike the rest of the snapshot, its
 * JSON names are PascalCase and match the property names.
 */
namespace QuateRen.SensorHost;

using System.Text.Json.Serialization;

public sealed class RawSensor
{
    [JsonPropertyName("HardwareName")]
    public string HardwareName { get; set; } = "";
    [JsonPropertyName("HardwareType")]
    public string HardwareType { get; set; } = "";
    [JsonPropertyName("HardwareIdentifier")]
    public string HardwareIdentifier { get; set; } = "";
    [JsonPropertyName("SensorName")]
    public string SensorName { get; set; } = "";
    [JsonPropertyName("SensorType")]
    public string SensorType { get; set; } = "";
    [JsonPropertyName("SensorIdentifier")]
    public string SensorIdentifier { get; set; } = "";
    /// <summary>
    /// Value, Min and Max are nullable floats, so a sensor without a reading stays null rather than
    /// 0.
    /// </summary>
    [JsonPropertyName("Value")]
    public float? Value { get; set; }
    [JsonPropertyName("Min")]
    public float? Min { get; set; }
    [JsonPropertyName("Max")]
    public float? Max { get; set; }
}
