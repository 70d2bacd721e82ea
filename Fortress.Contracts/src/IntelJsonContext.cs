using System.Text.Json.Serialization;

namespace Fortress.Contracts;

[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(WorldThreatsResult))]
[JsonSerializable(typeof(WorldSetParams))]
[JsonSerializable(typeof(WorldKeyParams))]
public sealed partial class IntelJsonContext : JsonSerializerContext;
