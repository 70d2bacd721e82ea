/*
 * Wraps the event list so JSON carries it as an "events" array.
 */
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

public sealed record RecentEventsResult(
    [property: JsonPropertyName("events")] IReadOnlyList<ServiceEvent> Events);
