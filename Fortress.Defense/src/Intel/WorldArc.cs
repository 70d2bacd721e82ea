using System.Net;

namespace Fortress.Defense.Intel;

/// <summary>Un ataque reportado: de qué IP, de qué país a qué país, cuándo y de qué tipo.</summary>
public sealed record WorldArc(IPAddress Ip, string? FromCountry, string ToCountry, DateTimeOffset Time, string Type);
