using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// Positional record, so JSON uses the camel-case names version, deployTools, services, apps and
/// alert. The ints are never omitted, so a zero version or alert is still written.
/// </summary>
public sealed record CloudPolicy(int Version, bool DeployTools, string Services, string Apps, int Alert);

/// <summary>
/// Any property left null is dropped from the JSON rather than sent as null.
/// </summary>
public sealed class EnrollRequest
{
  public string InstallCode { get; set; }
  public string ClientName { get; set; }
  public string OsVersion { get; set; }
  public string MachineIdHash { get; set; }
  /// <summary>
  /// When this is null, the deviceToken key is absent from the request.
  /// </summary>
  public string DeviceToken { get; set; }
}

public sealed class EnrollRequestTpm
{
  public string InstallCode { get; set; }
  public string ClientName { get; set; }
  public string OsVersion { get; set; }
  public string MachineIdHash { get; set; }
  public string DeviceToken { get; set; }
  public string TpmQuote { get; set; }
  public string TpmPcrs { get; set; }
  public string TpmEkPub { get; set; }
}

public sealed class EnrollResponse
{
  public string ClientId { get; set; }
  public string DeviceToken { get; set; }
  public CloudPolicy Policy { get; set; }
}

public sealed class HeartbeatRequest
{
  public string ClientVersion { get; set; }
  /// <summary>
  /// When this is null, installedPolicy is left out of the heartbeat body.
  /// </summary>
  public CloudPolicy InstalledPolicy { get; set; }
}

public sealed class HeartbeatResponse
{
  /// <summary>
  /// On reading, an absent key leaves this null, the same as an explicit null.
  /// </summary>
  public string CommandToken { get; set; }
  /// <summary>
  /// Null when the body carries no policy; callers must check before using it.
  /// </summary>
  public CloudPolicy Policy { get; set; }
}

public sealed class PolicyAppliedRequest
{
  /// <summary>
  /// Always written, even when zero, because only null values are skipped.
  /// </summary>
  public int Version { get; set; }
  /// <summary>
  /// A null list is omitted, while an empty list is written as [].
  /// </summary>
  public List<PolicyItemResult> Results { get; set; }
}

public sealed class PolicyItemResult
{
  public string Target { get; set; }
  /// <summary>
  /// A non-nullable bool is always written, so false is sent explicitly, unlike null strings.
  /// </summary>
  public bool Ok { get; set; }
  public string Error { get; set; }
}

public sealed class TelemetryRequest
{
  /// <summary>
  /// Nullable so an unset posture is left out of the JSON entirely instead of being sent as false.
  /// </summary>
  public bool? Compliant { get; set; }
  public List<string> Drift { get; set; }
  public List<string> Locks { get; set; }
  /// <summary>
  /// A null timestamp is omitted from the body, so readers must treat a missing checkedAt as "not
  /// checked".
  /// </summary>
  public DateTimeOffset? CheckedAt { get; set; }
  public string ClientVersion { get; set; }
}

public sealed class TelemetryResponse
{
  public string CommandToken { get; set; }
}

/// <summary>Error body returned by the cloud routes.</summary>
public sealed record CloudError(string Error, string Message);

/// <summary>Parsed parameters of a fortress:// enrollment link.</summary>
public sealed record CloudEnrollParams(string Server, string Code, string? Name = null);

/// <summary>Clean-host "why isn't this applying?" signal (no endpoint/agent running).</summary>
public sealed record CloudAgentStatus(
  bool Enrolled,                                  // cloud-enrolled receiver exists for this host
  string? Server,                                 // management server URL, if enrolled
  string? ClientName,
  Guid? DeviceId,
  string? DeviceName,
  DateTimeOffset? LastContact,                    // last successful heartbeat
  string? LastError,                              // last poller error, if any
  CloudPolicy? Policy,                            // policy the host is running (its pin)
  int AppliedVersion,
  IReadOnlyList<PolicyItemResult> Results,        // last apply results — empty just means "not applied yet"
  bool Revoked,                                   // server revoked the device; polling stopped
  bool? Compliant = null,                         // last reported compliance posture
  IReadOnlyList<string>? Drift = null,            // entities diverged from the pin
  DateTimeOffset? CheckedAt = null,               // when the last posture check ran
  IReadOnlyList<string>? Locks = null);           // entities locked by cloud policy (can't be disabled locally)

/// <summary>Source-generated JSON context for the cloud poller (AOT/trim safe).</summary>
[JsonSourceGenerationOptions(
  PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
  DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(CloudPolicy))]
[JsonSerializable(typeof(EnrollRequest))]
[JsonSerializable(typeof(EnrollResponse))]
[JsonSerializable(typeof(HeartbeatRequest))]
[JsonSerializable(typeof(HeartbeatResponse))]
[JsonSerializable(typeof(PolicyAppliedRequest))]
[JsonSerializable(typeof(TelemetryRequest))]
[JsonSerializable(typeof(TelemetryResponse))]
[JsonSerializable(typeof(CloudError))]
[JsonSerializable(typeof(CloudEnrollParams))]
[JsonSerializable(typeof(CloudAgentStatus))]
[JsonSerializable(typeof(List<PolicyItemResult>))]
[JsonSerializable(typeof(List<string>))]
public sealed partial class CloudJsonContext : JsonSerializerContext;
