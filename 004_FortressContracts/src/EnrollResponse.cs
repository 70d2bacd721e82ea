using System;
using System.Text.Json.Serialization;

namespace Fortress.Contracts;

/// <summary>
/// The reply carries the device's policy inline, so enrolment yields the initial settings without a
/// separate fetch.
/// </summary>
public sealed record EnrollResponse(
    [property: JsonPropertyName("deviceId")]   Guid         DeviceId,
    [property: JsonPropertyName("token")]      string       Token,
    [property: JsonPropertyName("clientName")] string       ClientName,
    [property: JsonPropertyName("policy")]     CloudPolicy  Policy
);
