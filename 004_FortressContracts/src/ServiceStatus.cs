using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// JSON shape of the service status report. The last three parameters are optional, so older
/// callers may omit them; when absent, engines and policy locks read as null rather than empty, and
/// signatures reads as zero.
/// </summary>
public sealed record ServiceStatus(
    [property: JsonPropertyName("serviceVersion")] string ServiceVersion,
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("runMode")] string RunMode,
    [property: JsonPropertyName("startedAt")] DateTimeOffset StartedAt,
    [property: JsonPropertyName("uptimeSeconds")] long UptimeSeconds,
    [property: JsonPropertyName("activeConnections")] int ActiveConnections,
    [property: JsonPropertyName("database")] DatabaseStatus Database,
    [property: JsonPropertyName("logs")] LogStatus Logs,
    [property: JsonPropertyName("modules")] IReadOnlyList<ModuleStatus> Modules,
    [property: JsonPropertyName("engines")] IReadOnlyList<EngineInfo>? Engines = null,
    [property: JsonPropertyName("signatures")] int Signatures = 0,
    [property: JsonPropertyName("policyLocks")] IReadOnlyList<string>? PolicyLocks = null);
