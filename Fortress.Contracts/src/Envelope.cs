using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// One request frame: the protocol version (<see cref="ProtocolInfo.Version"/>), an id the answer
/// repeats, the method (one of the <c>*Methods</c> constants) and its parameters, if any.
/// </summary>
public sealed record IpcRequest(
    [property: JsonPropertyName("v")] int Version,
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("method")] string Method,
    [property: JsonPropertyName("params")] JsonElement? Params = null);

/// <summary>
/// The answer to one request: <see cref="Ok"/> with the method's result, or not ok with an
/// <see cref="Error"/> whose code is machine contract (<see cref="IpcErrorCodes"/>,
/// <see cref="ScanErrorCodes"/>, <see cref="Editions.LockedError"/>, <see cref="LicenseMethods.RequiredError"/>,
/// the <see cref="PinMethods"/> codes, <see cref="PolicyLocks.LockedError"/>).
/// </summary>
public sealed record IpcResponse(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("result")] JsonElement? Result = null,
    [property: JsonPropertyName("error")] IpcError? Error = null);

/// <summary>A refused or failed request: the stable code and a text the UI may show.</summary>
public sealed record IpcError(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message);

/// <summary>The answer to <c>ping</c>.</summary>
public sealed record PingResult(
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("serviceVersion")] string ServiceVersion);

/// <summary>The envelope and the results no module context holds.</summary>
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(IpcRequest))]
[JsonSerializable(typeof(IpcResponse))]
[JsonSerializable(typeof(PingResult))]
[JsonSerializable(typeof(ServiceStatus))]
[JsonSerializable(typeof(RecentEventsResult))]
[JsonSerializable(typeof(IncidentClearInfo))]
public sealed partial class IpcJsonContext : JsonSerializerContext;
