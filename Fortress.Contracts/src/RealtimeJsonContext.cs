namespace Fortress.Contracts;

using System.Text.Json.Serialization;

// Source-generated JSON context covering every contract DTO.
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(RealtimeSetParams))]
[JsonSerializable(typeof(IncidentsClearParams))]
[JsonSerializable(typeof(RealtimeStatus))]
[JsonSerializable(typeof(IncidentsResult))]
public sealed partial class RealtimeJsonContext : JsonSerializerContext;
