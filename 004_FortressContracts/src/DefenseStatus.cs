using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// The JSON names are fixed by attribute, so renaming a property leaves the wire name unchanged;
/// changing an attribute string breaks callers reading the old name.
/// </summary>
public sealed record DefenseStatus(
    [property: JsonPropertyName("ransomware")] RansomwareInfo Ransomware,
    [property: JsonPropertyName("network")] NetworkInfo Network,
    [property: JsonPropertyName("usb")] UsbInfo Usb,
    [property: JsonPropertyName("quarantineRetentionDays")] int QuarantineRetentionDays);

/// <summary>
/// Listed is the block-list marker for this connection's remote address.
/// </summary>
public sealed record ConnectionInfo(
    [property: JsonPropertyName("pid")] int Pid,
    [property: JsonPropertyName("process")] string Process,
    [property: JsonPropertyName("remote")] string Remote,
    [property: JsonPropertyName("remotePort")] int RemotePort,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("listed")] bool Listed);

/// <summary>
/// Connections is a list, so an empty one is written as an empty JSON array.
/// </summary>
public sealed record ConnectionsResult(
    [property: JsonPropertyName("connections")] IReadOnlyList<ConnectionInfo> Connections);

// Firewall management results.
public sealed record FirewallRuleInfo(
    string Name,
    string Direction,
    string Action,
    string Protocol,
    string LocalPort,
    string RemotePort,
    bool Enabled);
