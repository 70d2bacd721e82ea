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

/// <summary>
/// The SQLite database as the service last checked it, reported inside the service status as "database".
/// </summary>
public sealed record DatabaseStatus(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("journalMode")] string JournalMode,
    [property: JsonPropertyName("healthy")] bool Healthy,
    [property: JsonPropertyName("integrityCheckedAt")] DateTimeOffset? IntegrityCheckedAt,
    [property: JsonPropertyName("recoveredFromCorruption")] bool RecoveredFromCorruption,
    [property: JsonPropertyName("sizeBytes")] long SizeBytes);

/// <summary>
/// One protection module and its state, one of <see cref="ModuleStates"/>.
/// </summary>
public sealed record ModuleStatus(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("detail")] string? Detail = null);

/// <summary>
/// One scan engine and whether it can analyse right now.
/// </summary>
public sealed record EngineInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("available")] bool Available,
    [property: JsonPropertyName("detail")] string Detail);
