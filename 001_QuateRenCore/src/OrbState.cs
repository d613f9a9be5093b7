using System.Text.Json.Serialization;

namespace QuateRen.Core
{
  /// <summary>
  /// One orb's lifecycle state.
  /// Keys are lowercase to match the hook wire format (metric/headline/chip/timestamp).
  /// </summary>
  public sealed record OrbState(
      [property: JsonPropertyName("metric")]    string Metric,
      [property: JsonPropertyName("headline")]  string Headline,
      [property: JsonPropertyName("chip")]      string Chip,
      [property: JsonPropertyName("timestamp")] long Timestamp);
}
