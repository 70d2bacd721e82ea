using System.Text.Json.Serialization;

namespace Fortress.Contracts;

// Source-generated System.Text.Json context for the licensing/activation types.
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(LicenseActivateParams))]
[JsonSerializable(typeof(LicenseStatus))]
public sealed partial class LicenseJsonContext : JsonSerializerContext;
