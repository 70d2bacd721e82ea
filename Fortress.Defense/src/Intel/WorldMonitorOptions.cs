using System.Net;

namespace Fortress.Defense.Intel;

/// <summary>Cuánto del mundo queda a la vista y cuándo se vuelve a mirar.</summary>
public sealed class WorldMonitorOptions
{
    public TimeSpan Interval { get; init; } = TimeSpan.FromMinutes(10);
    public TimeSpan Window { get; init; } = TimeSpan.FromHours(24);
    public TimeSpan FirstFetch { get; init; } = TimeSpan.FromHours(1);
    public TimeSpan GeoMaxAge { get; init; } = TimeSpan.FromDays(35);
    /// <summary>
    /// Upper bound on stored attacks; separate from the 24-hour Window.
    /// </summary>
    public int MaxStored { get; init; } = 300_000;
    /// <summary>
    /// Minimum entry count expected of geolocation data.
    /// </summary>
    public int MinGeoEntries { get; init; } = 100_000;
}

/// <summary>Un ataque: quién, cuándo y de dónde salió.</summary>
public sealed record WorldAttack(IPAddress Ip, string Type, DateTimeOffset Time, string Country);
