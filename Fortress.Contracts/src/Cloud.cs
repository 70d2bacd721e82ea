namespace Fortress.Contracts;

/// <summary>
/// Named-pipe methods for the v0.9 Organization Cloud Management Agent.
/// New methods are additive to protocol v1.
/// </summary>
public static class CloudAgentMethods
{
    /// <summary>
    /// Return the local desktop's organization enrollment and effective cloud policy state.
    /// </summary>
    public const string Status = "cloud.status";
    /// <summary>
    /// Enroll this desktop into an organization using a high-entropy enrollment token.
    /// </summary>
    public const string Enroll = "cloud.enroll";
    /// <summary>
    /// Leave the organization and remove the managed device identity.
    /// </summary>
    public const string Leave = "cloud.leave";
}

/// <summary>
/// HTTP endpoint identifiers for the organization cloud management API.
/// </summary>
public static class CloudApi
{
    /// <summary>
    /// Device-agent API version. Servers may add endpoints within this version until Fortress 1.0.
    /// </summary>
    public const int Version = 1;
    /// <summary>
    /// Versioned path prefix for every agent call.
    /// </summary>
    public const string Prefix = "/api/v1";
    /// <summary>
    /// Enrollment endpoint.
    /// </summary>
    public const string Enroll = Prefix + "/devices/enroll";
    /// <summary>
    /// Heartbeat endpoint.
    /// </summary>
    public const string Heartbeat = Prefix + "/devices/heartbeat";
    /// <summary>
    /// Effective-policy retrieval endpoint.
    /// </summary>
    public const string Policy = Prefix + "/devices/policy";
    /// <summary>
    /// Policy application acknowledgement endpoint.
    /// </summary>
    public const string PolicyApplied = Prefix + "/devices/policy/applied";
    /// <summary>
    /// Scan and incident telemetry endpoint.
    /// </summary>
    public const string Telemetry = Prefix + "/devices/telemetry";
    /// <summary>
    /// HTTP request header carrying the API version.
    /// </summary>
    public const string ApiHeader = "X-Fortress-Api";
}
