using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

namespace Fortress.Defense.Network;

/// <summary>
/// Lista las conexiones TCP del sistema y cierra un flujo TCP concreto vía iphlpapi!SetTcpEntry
/// (MIB_TCP_STATE_DELETE_TCB). Cerrar requiere privilegios de administrador.
/// </summary>
public static partial class TcpTable
{
    /// <summary>
    /// 5 asks GetExtendedTcpTable for rows of every state, each carrying its owning process id; 122
    /// is the Win32 insufficient-buffer code.
    /// </summary>
    private const int AfInet = 2, AfInet6 = 23, TableOwnerPidAll = 5, ErrorInsufficientBuffer = 122;
    private const uint DeleteTcb = 12;
    private static readonly string[] States =
    [
        "", "CLOSED", "LISTEN", "SYN_SENT", "SYN_RCVD", "ESTABLISHED",
        "FIN_WAIT1", "FIN_WAIT2", "CLOSE_WAIT", "CLOSING", "LAST_ACK", "TIME_WAIT", "DELETE_TCB"
    ];

    [StructLayout(LayoutKind.Sequential)]
    private struct TcpRow
    {
        public uint State, LocalAddr, LocalPort, RemoteAddr, RemotePort;
    }

    [LibraryImport("iphlpapi.dll")]
    private static unsafe partial uint SetTcpEntry(TcpRow* row);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern unsafe uint GetExtendedTcpTable(void* table, ref uint size, bool order, int af, int tableClass, uint reserved);

    public static List<TcpConnection> Snapshot()
    {
        var list = new List<TcpConnection>();
        Read(AfInet, list);
        Read(AfInet6, list);
        return list;
    }

    private static unsafe void Read(int af, List<TcpConnection> list)
    {
        uint size = 0;
        // A call with a null buffer only reports the size it needs. Any result other than 0 or 122
        // leaves this address family out of the snapshot.
        uint r = GetExtendedTcpTable(null, ref size, false, af, TableOwnerPidAll, 0);
        if (r != ErrorInsufficientBuffer && r != 0) return;

        // El tamaño se calcula entre dos llamadas; una conexión nueva puede hacer crecer la tabla
        // en medio. Se reintenta con margen hasta caber.
        for (int intento = 0; intento < 3; intento++)
        {
            // After a failed call, size holds the newly needed size, so adding 4096 each time
            // leaves room for rows that appear before the next call.
            size += 4096;
            var buf = new byte[size];
            fixed (byte* p = buf)
            {
                r = GetExtendedTcpTable(p, ref size, false, af, TableOwnerPidAll, 0);
                if (r == ErrorInsufficientBuffer) continue;
                if (r != 0) return;

                // The buffer opens with a u32 row count, and the rows start at offset 4.
                uint count = *(uint*)p;
                if (af == AfInet)
                {
                    // MIB_TCPROW_OWNER_PID: state, localAddr, localPort, remoteAddr, remotePort, pid
                    uint* f = (uint*)(p + 4);
                    // Each IPv4 row is six u32 values, 24 bytes long; the pid is the sixth value.
                    for (int i = 0; i < count; i++, f += 6)
                        list.Add(new TcpConnection((int)f[5], new IPAddress(f[1]), Port(f[2]), new IPAddress(f[3]), Port(f[4]), StateName(f[0])));
                }
                else
                {
                    // MIB_TCP6ROW_OWNER_PID: localAddr[16], scope, localPort, remoteAddr[16], scope, remotePort, state, pid
                    byte* f = p + 4;
                    // Each IPv6 row is 56 bytes: 16 + 4 + 4 + 16 + 4 + 4 + 4 + 4. The local scope
                    // sits at 16, the local port at 20, the remote address at 24, its scope at 40,
                    // the remote port at 44, the state at 48 and the pid at 52.
                    for (int i = 0; i < count; i++, f += 56)
                    {
                        var local = new IPAddress(new ReadOnlySpan<byte>(f, 16), *(uint*)(f + 16));
                        var remote = new IPAddress(new ReadOnlySpan<byte>(f + 24, 16), *(uint*)(f + 40));
                        list.Add(new TcpConnection((int)*(uint*)(f + 52), local, Port(*(uint*)(f + 20)), remote, Port(*(uint*)(f + 44)), StateName(*(uint*)(f + 48))));
                    }
                }
                // The loop exits here only on success. If all three attempts report 122, this
                // family adds no rows.
                break;
            }
        }
    }

    /// <summary>
    /// Cierra la conexión indicada. Sólo admite IPv4; devuelve el código Win32 de SetTcpEntry.
    /// </summary>
    public static unsafe uint Close(TcpConnection c)
    {
        ArgumentNullException.ThrowIfNull(c);
        if (c.RemoteAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return 50;                                    // ERROR_NOT_SUPPORTED
        // The address bytes are already in network order, so the little-endian u32 matches what
        // the table returns. A port such as 443 (0x01BB) is stored as 0xBB01.
        var row = new TcpRow
        {
            State = DeleteTcb,
            LocalAddr = BitConverter.ToUInt32(c.LocalAddress.GetAddressBytes()),
            LocalPort = BinaryPrimitives.ReverseEndianness((ushort)c.LocalPort),
            RemoteAddr = BitConverter.ToUInt32(c.RemoteAddress.GetAddressBytes()),
            RemotePort = BinaryPrimitives.ReverseEndianness((ushort)c.RemotePort),
        };
        return SetTcpEntry(&row);
    }

    /// <summary>Los puertos llegan en network byte order dentro del u32.</summary>
    private static int Port(uint raw) => BinaryPrimitives.ReverseEndianness((ushort)raw);

    /// <summary>
    /// Index 0 maps to an empty name. States beyond the table are shown as their number.
    /// </summary>
    private static string StateName(uint s) => s < States.Length ? States[s] : s.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
