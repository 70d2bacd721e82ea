using System.Runtime.Versioning;
using Fortress.Core.Realtime;

namespace Fortress.Core.Ipc;

/// <summary>Grouped dependencies for realtime pipeline handlers.</summary>
[SupportedOSPlatform("windows")]
public sealed record RealtimeServices(RealtimeHost Host, IncidentStore Incidents);
