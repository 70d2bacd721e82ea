/*
 * Compiles the .yar and .yara files found under one or two folders into a single native rules
 * handle and scans byte content against it, turning each matching rule into a finding. Reload
 * compiles outside the lock, then swaps the new handle in under the write lock and destroys the
 * old one. Scan holds the read lock for the whole native scan, so Reload and Dispose cannot
 * destroy a handle that a scan in this class is still using. Matches reach managed code through
 * OnRule, which finds the findings list through a GCHandle and collects rule metadata through
 * OnMetadata in the same way. The constructor loads the rules at once.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Fortress.Engine.Native;

namespace Fortress.Engine.Engines;

/// <summary>
/// Reglas YARA compiladas con YARA-X: las propias del producto y las que llegan con las listas.
/// Sin la biblioteca nativa (<c>yara_x_capi</c>) la técnica queda no disponible y nunca lanza: el
/// servicio tiene que arrancar igual.
/// </summary>
public sealed class YaraXEngine : IScanEngine, IDisposable
{
    private readonly string[] _folders;
    private readonly int _timeoutSeconds;
    // Los análisis leen las reglas a la vez; recargarlas espera a que terminen para liberar las viejas.
    private readonly ReaderWriterLockSlim _lock = new();
    /// <summary>
    /// Native compiled-rules handle; 0 means nothing is loaded, and Scan then returns no findings.
    /// It is only read or replaced under _lock.
    /// </summary>
    private nint _rules;

    public YaraXEngine(string rulesFolder, int timeoutSeconds, string? extraRulesFolder = null)
    {
        // The extra folder goes second; order within the list matters little because the files are
        // sorted before compiling.
        _folders = extraRulesFolder is null ? [rulesFolder] : [rulesFolder, extraRulesFolder];
        _timeoutSeconds = timeoutSeconds;
        Reload();
    }

    public string Id => "yara";
    public string DisplayName => "Reglas YARA (YARA-X)";
    public EngineHealth Health { get; private set; } = new(false, "Todavía no se cargaron las reglas.");

    /// <summary>Vuelve a compilar los <c>.yar</c> de las dos carpetas y cambia las reglas de una vez.</summary>
    public void Reload()
    {
        // The "*.yar*" pattern also matches other extensions that start with .yar, so the exact
        // endings are checked again. Ordinal sorting gives the same compile order on every reload.
        var files = _folders.Where(Directory.Exists)
            .SelectMany(d => Directory.EnumerateFiles(d, "*.yar*", SearchOption.AllDirectories))
            .Where(f => f.EndsWith(".yar", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".yara", StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase).ToList();
        nint rules;
        EngineHealth health;
        // A missing or mismatched native library becomes an empty handle and an unhealthy state,
        // so the constructor does not throw.
        try
        {
            (rules, health) = Compile(files);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            (rules, health) = (0, new EngineHealth(false, "YARA-X no está instalado en este equipo (falta yara_x_capi)."));
        }

        _lock.EnterWriteLock();
        try
        {
            // The old handle is destroyed only after every scan holding the read lock has
            // finished.
            if (_rules != 0) YaraX.RulesDestroy(_rules);
            _rules = rules;
            Health = health;
        }
        finally { _lock.ExitWriteLock(); }
    }

    private static unsafe (nint Rules, EngineHealth Health) Compile(List<string> files)
    {
        if (YaraX.CompilerCreate(0, out var compiler) != YaraX.Success)
            return (0, new EngineHealth(false, "YARA-X no pudo crear el compilador: " + YaraX.LastErrorText()));
        try
        {
            var failed = new List<string>();
            foreach (var file in files)
            {
                // Cada archivo en su espacio de nombres: dos listas pueden repetir el nombre de una regla.
                fixed (byte* ns = YaraX.Utf8Z(Path.GetFileNameWithoutExtension(file)))
                fixed (byte* src = YaraX.Utf8Z(File.ReadAllText(file)))
                fixed (byte* origin = YaraX.Utf8Z(file))
                {
                    YaraX.CompilerNewNamespace(compiler, ns);
                    // Un archivo que no compila se descarta; el compilador sigue sirviendo para los demás.
                    if (YaraX.CompilerAddSource(compiler, src, origin) != YaraX.Success)
                        failed.Add(Path.GetFileName(file) + ": " + YaraX.LastErrorText());
                }
            }
            // The build uses whatever compiled; files that failed are simply absent. A zero handle
            // counts as zero rules.
            var rules = YaraX.CompilerBuild(compiler);
            var count = rules == 0 ? 0 : YaraX.RulesCount(rules);
            // Example: 5 files with 1 failing and 12 rules yields "12 regla(s) de 4 archivo(s); 1
            // con errores: …"; at most three errors are listed. Health is good only when count is
            // above 0.
            var detail = $"{count} regla(s) de {files.Count - failed.Count} archivo(s)"
                + (failed.Count == 0 ? "." : $"; {failed.Count} con errores: {string.Join("; ", failed.Take(3))}");
            return (rules, new EngineHealth(count > 0, count > 0 ? detail : "No hay reglas YARA que cargar. " + detail));
        }
        finally { YaraX.CompilerDestroy(compiler); }
    }

    public unsafe IReadOnlyList<Finding> Scan(ScanItem item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        _lock.EnterReadLock();
        try
        {
            if (_rules == 0) return Array.Empty<Finding>();
            // Each call gets its own scanner, so concurrent scans under the read lock do not share
            // scanner state.
            if (YaraX.ScannerCreate(_rules, out var scanner) != YaraX.Success)
                throw new InvalidOperationException("YARA-X: " + YaraX.LastErrorText());
            var matches = new List<Finding>();
            // The GCHandle lets the unmanaged callback reach this list; it is freed in finally,
            // after the native scan has returned.
            var handle = GCHandle.Alloc(matches);
            try
            {
                YaraX.ScannerSetTimeout(scanner, (ulong)_timeoutSeconds);
                YaraX.ScannerOnMatchingRule(scanner, &OnRule, GCHandle.ToIntPtr(handle));
                int result;
                // The content is pinned only for the duration of the native scan call.
                fixed (byte* data = item.Content.Span)
                    result = YaraX.ScannerScan(scanner, data, (nuint)item.Content.Length);
                // A timeout throws TimeoutException; any other non-success result throws
                // InvalidOperationException. Matches are returned only on success.
                if (result == YaraX.ScanTimeout)
                    throw new TimeoutException($"YARA-X superó los {_timeoutSeconds} s.");
                if (result != YaraX.Success)
                    throw new InvalidOperationException("YARA-X: " + YaraX.LastErrorText());
                return matches;
            }
            finally
            {
                handle.Free();
                YaraX.ScannerDestroy(scanner);
            }
        }
        finally { _lock.ExitReadLock(); }
    }

    /// <summary>Una regla que coincidió: su nombre y lo que dicen sus metadatos <c>description</c> y <c>score</c>.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnRule(nint rule, nint user)
    {
        // The user pointer is the GCHandle that Scan allocated for its findings list.
        var matches = (List<Finding>)GCHandle.FromIntPtr(user).Target!;
        YaraX.RuleIdentifier(rule, out var ident, out var length);
        var meta = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var handle = GCHandle.Alloc(meta);
        try { YaraX.RuleIterMetadata(rule, &OnMetadata, GCHandle.ToIntPtr(handle)); }
        finally { handle.Free(); }

        var name = YaraX.Text(ident, length);
        // Sin puntuación, una regla que coincide es malicia; por debajo de 70 sobre 100, solo sospecha.
        var weak = meta.TryGetValue("score", out var s) && s is long score && score < 70;
        matches.Add(new Finding("yara", name, weak ? Verdict.Suspicious : Verdict.Malicious, weak ? Severity.Medium : Severity.High,
            meta.TryGetValue("description", out var d) && d is string text
                ? text : $"Coincide con la regla YARA «{name}»."));
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnMetadata(YaraX.Metadata* m, nint user)
    {
        var meta = (Dictionary<string, object>)GCHandle.FromIntPtr(user).Target!;
        // A null identifier becomes "". Only integer and string values are kept, and a later entry
        // with the same key, ignoring case, overwrites an earlier one.
        var key = Marshal.PtrToStringUTF8((nint)m->Identifier) ?? "";
        // For string metadata, the first eight bytes of the union hold a pointer, so Value is
        // reinterpreted as an address.
        if (m->ValueType == YaraX.MetaI64) meta[key] = m->Value;
        else if (m->ValueType == YaraX.MetaString) meta[key] = Marshal.PtrToStringUTF8((nint)m->Value) ?? "";
    }

    public void Dispose()
    {
        _lock.EnterWriteLock();
        try
        {
            if (_rules != 0) YaraX.RulesDestroy(_rules);
            _rules = 0;
        }
        finally { _lock.ExitWriteLock(); }
        // The lock is disposed only after the handle has been cleared under the write lock.
        _lock.Dispose();
    }
}
