using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// One timeline entry inside an incident — a single event attributed to the tree (a signal,
/// event, or hook verdict) or a correlation fired on it. The incident report's building block:
/// a plain, JSON-serializable value so the same shape is served by the unprivileged incident
/// snapshot and the privileged incident detail.
/// </summary>
/// <param name="Kind">What the entry is: "signal", "event", "correlation", or "hook".</param>
/// <param name="Title">A short human headline — the signal trigger, the event type, or the rule name.</param>
/// <param name="Verdict">The action verdict: "alert", "dump", "contain", "observe", or a hook's gate verdict ("allow"/"deny").</param>
/// <param name="Severity">"critical", "notable", "info", or "" when not applicable.</param>
/// <param name="Pid">
/// The PID the entry is about — for a hook, whose decision is being recorded (the hook runs
/// inline on the operation it judges, so <see cref="Pid"/> is the actor making that operation
/// and the incident's root is the scope).
/// </param>
/// <param name="Path">The file path the entry is about, or "" when not applicable.</param>
/// <param name="Detail">A one-line human summary of what happened.</param>
/// <param name="Action">The concrete response taken for this entry, or "" when not applicable.</param>
/// <param name="Time">When it happened (UTC round-trip format).</param>
/// <param name="Id">
/// The store row id of the entry — the cursor an incident report resumes from via
/// <c>GetIncidentsAsync(…, afterId: …)</c>. <c>0</c> for entries not (yet) persisted, and in
/// snapshots — it's a management-detail cursor, not part of the headline model.
/// </param>
/// <param name="IncidentId">
/// The id of the incident this entry is attributed to — the storage join key. <c>0</c> for an
/// entry recorded while no tree was running, which no incident contains.
/// </param>
public sealed record IncidentItemInfo(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("verdict")] string Verdict,
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("pid")] int Pid,
    [property: JsonPropertyName("path")] string? Path,
    [property: JsonPropertyName("detail")] string Detail,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("time")] DateTimeOffset Time,
    [property: JsonPropertyName("id")] long Id = 0,
    [property: JsonPropertyName("incidentId")] long IncidentId = 0);

/// <summary>
/// An incident — the staged tree of activity that fired within one iteration of the policy's
/// watch window, rooted at the watched process. <see cref="Items"/> carries the timeline's most
/// recent entries (most recent last).
/// </summary>
/// <param name="Id">
/// The incident's store id — the cursor the management report reads items past via
/// <c>GetIncidentsAsync(…, afterId: …)</c>. <c>0</c> in snapshots, which are a headline
/// rendering that identifies the incident by its <see cref="Opened"/> time instead.
/// </param>
/// <param name="RootName">Executable name of the watched process.</param>
/// <param name="RootPid">PID of the watched process at the time of capture — <c>0</c> once that incarnation is gone (PIDs are reused).</param>
/// <param name="Verdict">The strongest response this iteration triggered: "alert", "dump", "contain", or "observe".</param>
/// <param name="Severity">"critical", "notable", or "info" — the incident's highest per-subject severity.</param>
/// <param name="Opened">When the first event of the tree was observed.</param>
/// <param name="Updated">When the most recent event was observed.</param>
/// <param name="Items">The timeline, oldest → newest.</param>
public sealed record IncidentInfo(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("rootName")] string RootName,
    [property: JsonPropertyName("rootPid")] int RootPid,
    [property: JsonPropertyName("verdict")] string Verdict,
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("opened")] DateTimeOffset Opened,
    [property: JsonPropertyName("updated")] DateTimeOffset Updated,
    [property: JsonPropertyName("items")] IReadOnlyList<IncidentItemInfo> Items);

/// <summary>
/// Recent incidents, most recent first — one public read of the store's derived view (there is
/// up to one incident per watch-window iteration).
/// </summary>
public sealed record IncidentsResult([property: JsonPropertyName("incidents")] IReadOnlyList<IncidentInfo> Incidents);
