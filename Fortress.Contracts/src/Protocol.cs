namespace Fortress.Contracts;

/// <summary>
/// Wire-level constants for the named-pipe contract between Fortress.Service and the desktop UI.
/// </summary>
public static class ProtocolInfo
{
    /// <summary>Protocol version implemented by Fortress.Service. Frames with any other version are rejected.</summary>
    public const int Version = 1;

    /// <summary>Named pipe the service listens on (production).</summary>
    public const string PipeName = "Fortress360.Service.v1";

    /// <summary>
    /// Named pipe used only in development (UI fallback / integration tests). Requires the same
    /// authenticated-user access; legacy DPAPI test pipes are not used for normal dev IPC.
    /// </summary>
    public const string DevelopmentPipeName = "Fortress360.Service.v1.dev";

    /// <summary>Maximum accepted frame payload size in bytes (DoS guard for the UTF-8 JSON frame).</summary>
    public const int MaxMessageBytes = 65536;
}

/// <summary>Well-known IPC method names. Responses are the matching <see cref="IpcResponse{T}"/> payload type.</summary>
public static class IpcMethods
{
    /// <summary>Liveness check. Returns "pong" plus protocol version and service version.</summary>
    public const string Ping = "ping";
    /// <summary>Service status: protocol version, service version, identity, uptime, and per-module state.</summary>
    public const string GetStatus = "status.get";
    /// <summary>Recent service events.</summary>
    public const string GetRecentEvents = "events.recent";
}

/// <summary>Well-known IPC error codes returned in the frame envelope (never a user-visible unhandled exception).</summary>
public static class IpcErrorCodes
{
    /// <summary>The requested method is not supported by this service build.</summary>
    public const string ProtocolMismatch = "protocol_mismatch";
    /// <summary>The request frame or payload was invalid.</summary>
    public const string BadRequest = "bad_request";
    /// <summary>The method name is not recognized.</summary>
    public const string UnknownMethod = "unknown_method";
    /// <summary>The service failed internally servicing the request.</summary>
    public const string Internal = "internal_error";
}

/// <summary>
/// Status values a module may report. A module this service does not have reports
/// <see cref="NotImplemented"/>.
/// </summary>
public static class ModuleStates
{
    /// <summary>Foundation present, no protection logic yet.</summary>
    public const string NotImplemented = "not_implemented";
    /// <summary>Operational.</summary>
    public const string Active = "active";
    /// <summary>Installed but turned off by policy.</summary>
    public const string Disabled = "disabled";
    /// <summary>Hit a fault; see the module's detail text.</summary>
    public const string Error = "error";

    /// <summary>
    /// Recognized and turned on, but hardware actuation isn't wired: decisions are computed
    /// and audited. The tray shows this as Standby so intent and actuation are never
    /// conflated.
    /// </summary>
    public const string Locked = "locked";
}
