using System.Net;

namespace Fortress.Defense.Network;

/// <summary>Una conexión TCP que hay abierta ahora, atribuida a su proceso.</summary>
public sealed record TcpConnection(int Pid, IPAddress LocalAddress, int LocalPort,
    IPAddress RemoteAddress, int RemotePort, string State)
{
    /// <summary>Identidad estable para comparar dos instantáneas.</summary>
    public string Key => $"{Pid}|{LocalAddress}|{LocalPort}|{RemoteAddress}|{RemotePort}";
}
