using System.Text.Json.Serialization;

namespace QuateRen.Core;

// Source-generated serializer for every message type the runtime puts on the
// wire. Generated at compile time, so serializing goes through generated
// metadata instead of reflection.
//
// Add a type here whenever a publisher starts serializing something new.
[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(OrbState))]
internal sealed partial class RuntimeJsonContext : JsonSerializerContext
{
}
