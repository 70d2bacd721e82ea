/*
 * Records that carry PIN data as JSON, each property pinned to a fixed camelCase wire name through
 * JsonPropertyName.
 */
using System;
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

public sealed record PinSetParams(
    [property: JsonPropertyName("pin")] string Pin,
    [property: JsonPropertyName("newPin")] string NewPin);

public sealed record PinUnlockParams(
    [property: JsonPropertyName("pin")] string Pin);

/// <summary>
/// LockedUntil is nullable, so it serializes as JSON null whenever no lock time is set.
/// </summary>
public sealed record PinStatus(
    [property: JsonPropertyName("configured")] bool Configured,
    [property: JsonPropertyName("lockedUntil")] DateTimeOffset? LockedUntil,
    [property: JsonPropertyName("unlocked")] bool Unlocked,
    [property: JsonPropertyName("attemptsLeft")] int AttemptsLeft);
