namespace Fortress.Contracts;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Real-time event stream controls: <c>start</c> (<c>enabled: true</c>) and <c>stop</c>.
/// Drives the detector's polled event sources and, where supported, its event-push subscription.
/// </summary>
public sealed record RealtimeSetParams([property: JsonPropertyName("enabled")] bool Enabled);

/// <summary>Parameters for <c>incidents.clear</c> (<c>ids</c> omitted = clear all).</summary>
public sealed record IncidentsClearParams([property: JsonPropertyName("ids")] long[]? Ids);

/// <summary>Result of <c>realtime.status</c> — what the real-time event stream is doing right now.</summary>
public sealed record RealtimeStatus(
	[property: JsonPropertyName("enabled")] bool Enabled,
	[property: JsonPropertyName("running")] bool Running,
	[property: JsonPropertyName("watchingFiles")] bool WatchingFiles,
	[property: JsonPropertyName("watchingProcesses")] bool WatchingProcesses,
	[property: JsonPropertyName("sources")] IReadOnlyList<SourceInfo> Sources,
	[property: JsonPropertyName("eventsReceived")] long EventsReceived,
	[property: JsonPropertyName("eventsDropped")] long EventsDropped,
	[property: JsonPropertyName("filesScanned")] long FilesScanned,
	[property: JsonPropertyName("filesPending")] int FilesPending,
	[property: JsonPropertyName("detections")] long Detections,
	[property: JsonPropertyName("alerts")] long Alerts,
	[property: JsonPropertyName("processesTerminated")] long ProcessesTerminated,
	[property: JsonPropertyName("rules")] int Rules,
	[property: JsonPropertyName("selfProtection")] SelfProtectionInfo SelfProtection);

/// <summary>Self-protection status: process hardening, build integrity, and any problems noted.</summary>
public sealed record SelfProtectionInfo(
	[property: JsonPropertyName("processHardened")] bool ProcessHardened,
	[property: JsonPropertyName("integrityChecked")] bool IntegrityChecked,
	[property: JsonPropertyName("integrityOk")] bool IntegrityOk,
	[property: JsonPropertyName("problems")] IReadOnlyList<string> Problems,
	[property: JsonPropertyName("limits")] string Limits);

/// <summary>A real-time event source and its current running state.</summary>
public sealed record SourceInfo(
	[property: JsonPropertyName("id")] string Id,
	[property: JsonPropertyName("name")] string Name,
	[property: JsonPropertyName("running")] bool Running,
	[property: JsonPropertyName("providesProcessIds")] bool ProvidesProcessIds,
	[property: JsonPropertyName("detail")] string Detail,
	[property: JsonPropertyName("events")] long Events);

/// <summary>
/// One detection, enriched. <c>RootName</c> carries the engine's real incident root-cause label
/// (the detection rule's title). <c>RootPid</c> is the engine-reconstructed (forest) root PID,
/// which may differ from <c>Pid</c>, the observed process.
/// </summary>
public sealed record IncidentInfo(
	[property: JsonPropertyName("id")] long Id,
	[property: JsonPropertyName("rootName")] string RootName,
	[property: JsonPropertyName("rootPid")] int RootPid,
	[property: JsonPropertyName("verdict")] string Verdict,
	[property: JsonPropertyName("severity")] string Severity,
	[property: JsonPropertyName("opened")] DateTimeOffset Opened,
	[property: JsonPropertyName("updated")] DateTimeOffset Updated,
	[property: JsonPropertyName("items")] IReadOnlyList<IncidentItemInfo> Items);

/// <summary>Result of <c>incidents.list</c>.</summary>
public sealed record IncidentsResult([property: JsonPropertyName("incidents")] IReadOnlyList<IncidentInfo> Incidents);

/// <summary>Result of <c>incidents.clear</c>.</summary>
public sealed record IncidentClearInfo(int Cleared);

/// <summary>One enriched detection item; see the design notes.</summary>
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
