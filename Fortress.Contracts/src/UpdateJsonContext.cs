namespace Fortress.Contracts;

using System.Text.Json.Serialization;

[JsonSerializable(typeof(UpdateStatus))]
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
public sealed partial class UpdateJsonContext : JsonSerializerContext;
