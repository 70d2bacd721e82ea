using System.Text.Json.Serialization;

namespace Fortress.Contracts
{
    /// <summary>
    /// Source-generated JSON serializer context for the PC-safety PIN DTOs.
    /// </summary>
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(PinSetParams))]
    [JsonSerializable(typeof(PinUnlockParams))]
    [JsonSerializable(typeof(PinStatus))]
    public sealed partial class PinJsonContext : JsonSerializerContext
    {
    }
}
