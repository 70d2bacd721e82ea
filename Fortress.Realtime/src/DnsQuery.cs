using System.Net;

namespace Fortress.Realtime;

/// <summary>
/// A name lookup and what it resolved to.
/// </summary>
public sealed record DnsQuery(
    int Pid,
    string Name,
    IReadOnlyList<IPAddress> Results,
    DateTimeOffset Time) : ActivityEvent(Time);
