using System.Net;

namespace Fortress.Realtime;

/// <summary>A TCP connection observed moving through a given state.</summary>
public sealed record NetworkConnection(
    int Pid,
    IPAddress LocalAddress,
    int LocalPort,
    IPAddress RemoteAddress,
    int RemotePort,
    string State,
    DateTimeOffset Time) : ActivityEvent(Time);
