using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Fortress.Engine.Native;

/// <summary>
/// Parte C de la API de YARA-X (yara_x.h). Siempre detrás de la interfaz de
/// dominio de <see cref="Engines.YaraXEngine"/>: el código del motor habla en
/// términos de reglas de YARA, no de punteros.
/// </summary>
internal static partial class YaraX
{
    /// <summary>
    /// Native library name that every import below binds to, so renaming the library means changing
    /// only this constant.
    /// </summary>
    private const string Lib = "yara_x_capi";

    /// <summary>YRX_SUCCESS: todas las funciones devuelven este código si todo
    /// va bien, y uno diferente de cero si hay un error.</summary>
    public const int Success = 0;

    /// <summary>Código con el que <c>yrx_scanner_scan</c> informa de
    /// que el escaneo excedió el tiempo máximo.</summary>
    public const int ScanTimeout = 4;

    /// <summary>Tipo YRX_METADATA_VALUE_TYPE: entero de 64 bits con signo.</summary>
    public const int MetaI64 = 0;

    /// <summary>Tipo YRX_METADATA_VALUE_TYPE: cadena UTF-8.</summary>
    public const int MetaString = 3;

    /// <summary>
    /// Último error de YARA-X en este hilo, sin destruirlo. La cadena pertenece
    /// al motor y se invalida en la siguiente llamada del hilo.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "yrx_last_error")]
    public static unsafe partial byte* LastError();

    /// <summary>
    /// On success the compiler handle is written to the out parameter and must later be released
    /// with CompilerDestroy.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "yrx_compiler_create")]
    public static partial int CompilerCreate(uint flags, out nint compiler);

    [LibraryImport(Lib, EntryPoint = "yrx_compiler_destroy")]
    public static partial void CompilerDestroy(nint compiler);

    [LibraryImport(Lib, EntryPoint = "yrx_compiler_new_namespace")]
    public static unsafe partial int CompilerNewNamespace(nint compiler, byte* ns);

    [LibraryImport(Lib, EntryPoint = "yrx_compiler_add_source_with_origin")]
    public static unsafe partial int CompilerAddSource(nint compiler, byte* src, byte* origin);

    /// <summary>
    /// Transfiere la propiedad de las reglas al llamador. El compilador NO se
    /// destruye: reutilizable incluso tras un fallo.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "yrx_compiler_build")]
    public static partial nint CompilerBuild(nint compiler);

    /// <summary>
    /// Returns the number of rules in a compiled set; the set must still be alive, that is, not yet
    /// passed to RulesDestroy.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "yrx_rules_count")]
    public static partial int RulesCount(nint rules);

    [LibraryImport(Lib, EntryPoint = "yrx_rules_destroy")]
    public static partial void RulesDestroy(nint rules);

    [LibraryImport(Lib, EntryPoint = "yrx_scanner_create")]
    public static partial int ScannerCreate(nint rules, out nint scanner);

    [LibraryImport(Lib, EntryPoint = "yrx_scanner_destroy")]
    public static partial void ScannerDestroy(nint scanner);

    [LibraryImport(Lib, EntryPoint = "yrx_scanner_set_timeout")]
    public static partial int ScannerSetTimeout(nint scanner, ulong seconds);

    /// <summary>
    /// Escanea un buffer de memoria. Los YRX_MATCH_CALLBACK de
    /// yrx_scanner_on_* los invoca yara-x sobre este propio hilo: no hay que
    /// fijar ni proteger nada (capi.rs documenta que la ejecución es
    /// bloqueante en el hilo actual).
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "yrx_scanner_scan")]
    public static unsafe partial int ScannerScan(nint scanner, byte* data, nuint length);

    /// <summary>
    /// The identifier comes back as a pointer plus a length rather than a null-terminated string,
    /// so read exactly that many bytes.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "yrx_rule_identifier")]
    public static unsafe partial int RuleIdentifier(nint rule, out byte* ident, out nuint length);

    /// <summary>
    /// Same pointer-plus-length contract as RuleIdentifier.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "yrx_rule_namespace")]
    public static unsafe partial int RuleNamespace(nint rule, out byte* ns, out nuint length);

    /// <summary>Mensaje de error de YARA-X ya decodificado a .NET.</summary>
    public static unsafe string LastErrorText()
    {
        var ptr = LastError();
        // A null pointer means no error is recorded for this thread, so a fixed text is returned.
        // Otherwise the text is decoded as UTF-8, and a null decode result becomes an empty
        // string.
        return ptr != null ? Marshal.PtrToStringUTF8((nint)ptr) ?? "" : "error desconocido de YARA-X";
    }

    /// <summary>
    /// UTF-8 terminado en nulo, para fijar en fixed. NUNCA se usa
    /// Marshal.StringToHGlobalAnsi: CP1252 deformaría el identificador y la
    /// fuente de las reglas.
    /// </summary>
    public static byte[] Utf8Z(string s)
    {
        // The extra byte is left zero by the array allocation and acts as the terminator. For
        // example, "é" encodes to 2 bytes, giving an array of length 3.
        var bytes = new byte[Encoding.UTF8.GetByteCount(s) + 1];
        Encoding.UTF8.GetBytes(s.AsSpan(), bytes);
        return bytes;
    }
}
