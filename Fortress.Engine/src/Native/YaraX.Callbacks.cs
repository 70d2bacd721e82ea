using System.Runtime.InteropServices;

namespace Fortress.Engine.Native;

internal static partial class YaraX
{
    /// <summary>
    /// YRX_METADATA: identifier, YRX_METADATA_TYPE and the value union. Only the 64-bit integer and
    /// the UTF-8 string members of the union are read, both in its first eight bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Metadata
    {
        public byte* Identifier;
        public int ValueType;
        public long Value;
        public nint Rest;
    }

    /// <summary>
    /// Registers the YRX_RULE_CALLBACK that <c>yrx_scanner_scan</c> calls, on the scanning thread,
    /// once for every rule that matched.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "yrx_scanner_on_matching_rule")]
    public static unsafe partial int ScannerOnMatchingRule(nint scanner, delegate* unmanaged[Cdecl]<nint, nint, void> callback, nint userData);

    /// <summary>Calls the YRX_METADATA_CALLBACK once for each metadata entry of a rule.</summary>
    [LibraryImport(Lib, EntryPoint = "yrx_rule_iter_metadata")]
    public static unsafe partial int RuleIterMetadata(nint rule, delegate* unmanaged[Cdecl]<Metadata*, nint, void> callback, nint userData);

    /// <summary>UTF-8 text of a pointer-plus-length pair.</summary>
    public static unsafe string Text(byte* p, nuint length) =>
        p == null ? "" : System.Text.Encoding.UTF8.GetString(p, checked((int)length));
}
