namespace Fortress.Contracts;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Real-time event stream controls: <c>start</c> (<c>enabled: true</c>) and <c>stop</c>.
/// Drives the detector's polled event sources and, where supported, its event-push subscription.
/// </summary>
/// <summary>Input for <c>realtime.set</c>.</summary>
public sealed record RealtimeSetParams([property: JsonPropertyName("enabled")] bool Enabled);

/// <summary>Input for <c>incidents.clear</c>.</summary>
/// <summary>Parameters for <c>incidents.clear</c> (<c>ids</c> omitted = clear all).</summary>
public sealed record IncidentsClearParams([property: JsonPropertyName("ids")] long[]? Ids);

/// <summary>
/// The live monitoring picture, for the Realtime window.
/// </summary>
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

/// <summary>How far Fortress has hardened itself against being stopped.</summary>
/// <summary>Self-protection status: process hardening, build integrity, and any problems noted.</summary>
public sealed record SelfProtectionInfo(
	[property: JsonPropertyName("processHardened")] bool ProcessHardened,
	[property: JsonPropertyName("integrityChecked")] bool IntegrityChecked,
	[property: JsonPropertyName("integrityOk")] bool IntegrityOk,
	[property: JsonPropertyName("problems")] IReadOnlyList<string> Problems,
	[property: JsonPropertyName("limits")] string Limits);

/// <summary>One event source, so the UI can show what really reaches Fortress.</summary>
/// <summary>A real-time event source and its current running state.</summary>
public sealed record SourceInfo(
	[property: JsonPropertyName("id")] string Id,
	[property: JsonPropertyName("name")] string Name,
	[property: JsonPropertyName("running")] bool Running,
	[property: JsonPropertyName("providesProcessIds")] bool ProvidesProcessIds,
	[property: JsonPropertyName("detail")] string Detail,
	[property: JsonPropertyName("events")] long Events);

/// <summary>Result of <c>incidents.clear</c>.</summary>
public sealed record IncidentClearInfo(int Cleared);
