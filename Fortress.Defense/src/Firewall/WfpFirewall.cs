using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Fortress.Defense.Firewall;

/// <summary>One Fortress block: the record that lets us answer "what did you block and why".</summary>
public sealed record FirewallBlock(string Kind, string Value, string Reason,
    IReadOnlyList<ulong> FilterIds, DateTimeOffset Since);

/// <summary>
/// Blocks at kernel level through WFP (Windows Filtering Platform).
///
/// <para><b>Why dynamic:</b> the rules live in a dynamic session. When this process handle
/// closes, the kernel deletes them. A crashed or killed Fortress can never leave a stray rule
/// that blocks the user from their own network.</para>
///
/// <para><b>The status is measured, not assumed.</b> Whether the engine opens and accepts a
/// filter is read from the API's return code, never inferred.</para>
/// </summary>
public sealed partial class WfpFirewall : IDisposable
{
    /// <summary>
    /// Fixed key, so every instance built without an argument shares one sub-layer identity; tests
    /// or a second suite can pass their own.
    /// </summary>
    public static readonly Guid SubLayerKey = new("f0a7e5c3-6e2b-4b8f-9d1a-360f0f0f0360");
    private readonly Guid _subLayer;

    /// <summary>
    /// Keys are "ip:..." or "app:..." and compared ignoring case, so "APP:C:\X.EXE" and
    /// "app:c:\x.exe" name the same block.
    /// </summary>
    private readonly ConcurrentDictionary<string, FirewallBlock> _blocks = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();
    private nint _engine;

    public WfpFirewall(Guid? subLayer = null) => _subLayer = subLayer ?? SubLayerKey;

    /// <summary>Whether the kernel engine is open and rules can be applied.</summary>
    public bool Available => _engine != 0;

    /// <summary>Human-readable account of the engine state, surfaced on the card.</summary>
    public string Detail { get; private set; } = "Sin abrir";

    /// <summary>
    /// Returns a snapshot list, so callers can enumerate while blocks are added or removed.
    /// </summary>
    public IReadOnlyCollection<FirewallBlock> Blocks => _blocks.Values.ToList();

    /// <summary>Blocks all traffic to a remote IP, over both IPv4 and IPv6.</summary>
    [MethodImpl(MethodImplOptions.Synchronized)] // one check-and-add at a time, so no filter id is lost
    public unsafe FirewallBlock BlockRemoteAddress(IPAddress ip, string reason)
    {
        ArgumentNullException.ThrowIfNull(ip);
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();

        var key = $"ip:{ip}";
        // A second request for the same address returns the first record unchanged, including its
        // original reason and time.
        if (_blocks.TryGetValue(key, out var existing)) return existing;

        ulong id;
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = ip.GetAddressBytes();
            var ipValue = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
            var condition = new WfpNative.FilterCondition
            {
                FieldKey = WfpNative.ConditionIpRemoteAddress,
                MatchType = WfpNative.MatchEqual,
                ConditionValue = new WfpNative.Value { Type = WfpNative.TypeUint32, Union = ipValue },
            };
            id = AddFilter(WfpNative.LayerAleAuthConnectV4, &condition, $"FORTRESS: bloquea {ip}");
        }
        else
        {
            unsafe
            {
                var bytes = ip.GetAddressBytes();
                // The array is pinned only inside this block; the filter must be added before it
                // ends, because the condition holds a raw pointer to it.
                fixed (byte* p = bytes)
                {
                    var condition = new WfpNative.FilterCondition
                    {
                        FieldKey = WfpNative.ConditionIpRemoteAddress,
                        MatchType = WfpNative.MatchEqual,
                        ConditionValue = new WfpNative.Value { Type = WfpNative.TypeByteArray16, Union = (ulong)p },
                    };
                    id = AddFilter(WfpNative.LayerAleAuthConnectV6, &condition, $"FORTRESS: bloquea {ip}");
                }
            }
        }

        // The record is stored only after AddFilter returns; if it throws, nothing is recorded.
        var block = new FirewallBlock("ip", ip.ToString(), reason, [id], DateTimeOffset.UtcNow);
        _blocks[key] = block;
        return block;
    }

    /// <summary>Blocks every connection an executable makes, both address families.</summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public unsafe FirewallBlock BlockApplication(string path, string reason)
    {
        // Full path makes relative and absolute spellings of one program share a key.
        var key = $"app:{Path.GetFullPath(path)}";
        if (_blocks.TryGetValue(key, out var existing)) return existing;

        // The kernel resolves the application to an opaque byte blob (its device path).
        // The blob is allocated by the API and must be released with FwpmFreeMemory.
        var rc = WfpNative.FwpmGetAppIdFromFileName0(Path.GetFullPath(path), out var appId);
        // Failure is raised before anything is allocated, so there is nothing to free on this
        // path.
        if (rc != 0) throw new InvalidOperationException($"WFP no reconoce ese programa (0x{rc:X8}).");
        try
        {
            var condition = new WfpNative.FilterCondition
            {
                FieldKey = WfpNative.ConditionAleAppId,
                MatchType = WfpNative.MatchEqual,
                ConditionValue = new WfpNative.Value { Type = WfpNative.TypeByteBlob, Union = (ulong)appId },
            };

            var v4 = AddFilter(WfpNative.LayerAleAuthConnectV4, &condition, $"FORTRESS: bloquea {Path.GetFileName(path)}");
            // If this add throws, the V4 filter already added stays in the engine with no record
            // holding its id, until the handle closes.
            var v6 = AddFilter(WfpNative.LayerAleAuthConnectV6, &condition, $"FORTRESS: bloquea {Path.GetFileName(path)}");

            var block = new FirewallBlock("app", Path.GetFullPath(path), reason, [v4, v6], DateTimeOffset.UtcNow);
            _blocks[key] = block;
            return block;
        }
        finally
        {
            // Runs on success and on failure, after both filters were added, so the blob is never
            // released while AddFilter still reads it.
            WfpNative.FwpmFreeMemory0((void**)&appId);
        }
    }

    /// <summary>Removes one Fortress block and deletes its filters by id.</summary>
    public bool Unblock(string kind, string value)
    {
        string key;
        // Parsing normalises the text the same way blocking did, so "0010.0.0.1"-style spellings
        // still match; other kinds must be passed exactly as stored, compared ignoring case.
        if (kind == "ip" && IPAddress.TryParse(value, out var ip))
        {
            key = $"ip:{ip}";
        }
        else
        {
            key = $"{kind}:{value}";
        }

        // The record is removed before the filters are deleted, and the delete return codes are
        // not checked, so true means the record is gone, not that the kernel confirmed it.
        if (!_blocks.TryRemove(key, out var block)) return false;

        lock (_lock)
        {
            foreach (var id in block.FilterIds)
                WfpNative.FwpmFilterDeleteById0(_engine, id);
        }

        return true;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_engine != 0)
            {
                // The sub-layer and every filter die with this handle: that is what keeps a
                // crashed Fortress from leaving a rule that cuts the user off their network.
                WfpNative.FwpmEngineClose0(_engine);
                // Zero marks the engine closed; Available reads it.
                _engine = 0;
            }
        }
        // Runs outside the lock; after close the filters no longer exist, so the records would be
        // stale.
        _blocks.Clear();
    }
}

/// <summary>
/// P/Invoke of the WFP 1.0 user-mode API (fwpuclnt.dll).
///
/// Source-generated (<see cref="LibraryImportAttribute"/>) rather than the classic
/// <c>DllImport</c>.
/// </summary>
internal static partial class WfpNative
{
    // GUIDs from fwpmu.h.
    public static readonly Guid LayerAleAuthConnectV4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    public static readonly Guid LayerAleAuthConnectV6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    public static readonly Guid ConditionIpRemoteAddress = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
    public static readonly Guid ConditionAleAppId = new("d78e1e87-8644-4ea5-9437-d809ecefc971");

    /// <summary>
    /// Dynamic session: objects added through it are deleted when the engine handle closes.
    /// </summary>
    public const uint SessionFlagDynamic = 0x00000001;
    public const uint ActionBlock = 0x00001001;
    public const int MatchEqual = 0;
    public const int RpcAuthnWinNt = 10;
    public const int TypeEmpty = 0, TypeUint8 = 1, TypeUint32 = 3, TypeByteArray16 = 11, TypeByteBlob = 12;

    [LibraryImport("fwpuclnt.dll")]
    public static unsafe partial uint FwpmEngineOpen0(
        char* serverName, int authnService, void* authIdentity,
        Session* session, out nint engine);

    [LibraryImport("fwpuclnt.dll")]
    public static partial uint FwpmEngineClose0(nint engine);

    [LibraryImport("fwpuclnt.dll")]
    public static unsafe partial uint FwpmSubLayerAdd0(nint engine, SubLayer* subLayer, void* sd);

    [LibraryImport("fwpuclnt.dll")]
    public static unsafe partial uint FwpmFilterAdd0(nint engine, Filter* filter, void* sd, out ulong id);

    [LibraryImport("fwpuclnt.dll")]
    public static partial uint FwpmFilterDeleteById0(nint engine, ulong id);

    [LibraryImport("fwpuclnt.dll", StringMarshalling = StringMarshalling.Utf16)]
    public static unsafe partial uint FwpmGetAppIdFromFileName0(string fileName, out ByteBlob* appId);

    [LibraryImport("fwpuclnt.dll")]
    public static unsafe partial void FwpmFreeMemory0(void** p);

    [StructLayout(LayoutKind.Sequential)]
    public struct Session
    {
        public Guid SessionKey;
        public DisplayData DisplayData;
        public uint Flags;
        public uint TxnWaitTimeoutInMSec;
        public uint ProcessId;
        public unsafe void* Sid;
        public unsafe char* Username;
        public int KernelMode;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DisplayData
    {
        public unsafe char* Name;
        public unsafe char* Description;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SubLayer
    {
        public Guid SubLayerKey;
        public DisplayData DisplayData;
        public uint Flags;
        public unsafe Guid* ProviderKey;
        public ByteBlob ProviderData;
        public ushort Weight;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ByteBlob
    {
        public uint Size;

        public unsafe byte* Data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Value
    {
        public int Type;
        /// <summary>
        /// Holds either a 32-bit value or a pointer, read according to Type.
        /// </summary>
        public ulong Union;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FilterCondition
    {
        public Guid FieldKey;
        public int MatchType;
        public Value ConditionValue;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FilterAction
    {
        public uint Type;
        public Guid FilterTypeOrCalloutKey;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Filter
    {
        public Guid FilterKey;
        public DisplayData DisplayData;
        public uint Flags;
        public unsafe Guid* ProviderKey;
        public ByteBlob ProviderData;
        public Guid LayerKey;
        public Guid SubLayerKey;
        public Value Weight;
        public uint NumFilterConditions;
        public unsafe FilterCondition* FilterCondition;
        public FilterAction Action;
        public ContextUnion Context;
        public unsafe Guid* Reserved;
        public ulong FilterId;
        public Value EffectiveWeight;
    }

    /// <summary>
    /// Fixed at 16 bytes so Filter's later fields keep the native offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct ContextUnion
    {
        [FieldOffset(0)]
        public ulong RawContext;
    }
}
