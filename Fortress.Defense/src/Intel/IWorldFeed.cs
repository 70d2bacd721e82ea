using System.Net;

namespace Fortress.Defense.Intel;

/// <summary>
/// De dónde salen los ataques: las IP reportadas por listas públicas.
/// </summary>
public interface IWorldFeed
{
    string Name { get; }
    string Url { get; }
    string Terms { get; }
    IReadOnlyDictionary<string, string> Types { get; }

    Task<IReadOnlyList<(IPAddress Ip, string Type)>> FetchAsync(TimeSpan window, CancellationToken ct);

    /// <summary>
    /// Default implementation; feeds that do not override it report false.
    /// </summary>
    public bool Snapshot => false;
}
