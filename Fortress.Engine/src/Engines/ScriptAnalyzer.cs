using System.Text;
using System.Text.RegularExpressions;

namespace Fortress.Engine.Engines;

/// <summary>
/// Heurística sobre scripts (PowerShell, VBScript, JScript, lotes, HTA): descarga y ejecución en
/// memoria, órdenes cifradas, ventanas ocultas, apagar la protección y borrar las copias de
/// seguridad. Cada señal suma su peso; como <see cref="PeAnalyzer"/>, solo avisa al pasar el umbral.
/// </summary>
public sealed class ScriptAnalyzer : IScanEngine
{
    /// <summary>Puntuación mínima para generar un aviso.</summary>
    public const int SuspiciousThreshold = 3;

    /// <summary>Lo que se lee de un script: las señales están en el texto, no en el tamaño.</summary>
    private const int MaxChars = 1024 * 1024;

    public string Id => "script";
    public string DisplayName => "Análisis de scripts";
    public EngineHealth Health { get; } = new EngineHealth(true, "Descargas, ejecución en memoria, ofuscación y sabotaje");

    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(200);

    private static readonly (int Weight, Regex Pattern, string Desc)[] Signals =
    [
        (2, Rx(@"downloadstring|downloadfile|downloaddata|invoke-webrequest|\biwr\b|start-bitstransfer|net\.webclient|msxml2\.xmlhttp|winhttp\.winhttprequest|urlmon"),
            "Descarga contenido de internet."),
        (2, Rx(@"invoke-expression|\biex\b|\beval\s*\(|\bexecute(global)?\s*[(""]"), "Ejecuta en memoria texto que arma o descarga."),
        (2, Rx(@"-e(nc(odedcommand)?)?\s+[a-z0-9+/=]{40,}"), "Lanza una orden de PowerShell cifrada en Base64."),
        (1, Rx(@"frombase64string|atob\s*\(|base64\s+-d"), "Decodifica datos en Base64."),
        (1, Rx(@"-w(indowstyle)?\s+hidden|\.run\s*\(.*,\s*0\s*[,)]"), "Se ejecuta en una ventana oculta."),
        (1, Rx(@"-ep\s+bypass|-executionpolicy\s+bypass|set-executionpolicy\s+(bypass|unrestricted)"), "Se salta la directiva de ejecución de PowerShell."),
        (3, Rx(@"amsiutils|amsiinitfailed|amsiscanbuffer"), "Intenta apagar el análisis antimalware de Windows (AMSI)."),
        (3, Rx(@"set-mppreference\s+.*-disable|add-mppreference\s+.*-exclusion"), "Intenta apagar o esquivar el antivirus de Windows."),
        (3, Rx(@"vssadmin(\.exe)?\s+delete\s+shadows|wmic\s+shadowcopy\s+delete|bcdedit.*recoveryenabled\s+no|wbadmin\s+delete"),
            "Borra las copias de seguridad o la recuperación de Windows (típico del ransomware)."),
        (1, Rx(@"wscript\.shell|shell\.application|activexobject|createobject\s*\("), "Controla Windows desde el script (objetos COM)."),
        (2, Rx(@"certutil(\.exe)?\s+.*-(urlcache|decode)|mshta(\.exe)?\s+https?:|regsvr32(\.exe)?\s+.*/i:https?:|rundll32(\.exe)?\s+javascript:"),
            "Usa programas de Windows para descargar o ejecutar (técnica «living off the land»)."),
        (1, Rx(@"\\currentversion\\run\b|schtasks(\.exe)?\s+/create|\\start menu\\programs\\startup"), "Se instala para arrancar solo con Windows."),
        (1, Rx(@"(\[char\]\s*\d+\s*\+?\s*){8,}|(string\.fromcharcode|chrw?\s*\()(.{0,10}){8,}"), "Arma el texto carácter a carácter para esconderlo (ofuscación)."),
        (1, Rx(@"[a-z0-9+/]{400,}={0,2}"), "Lleva un bloque largo de datos en Base64."),
    ];

    private static Regex Rx(string pattern) =>
        new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline, Timeout);

    public IReadOnlyList<Finding> Scan(ScanItem item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Solo los scripts: lo demás tiene su propia técnica.
        if (item.Kind != FileKind.Script)
            return Array.Empty<Finding>();

        var text = Decode(item.Content.Span);
        var signals = new List<(int Weight, string Desc)>();
        foreach (var (weight, pattern, desc) in Signals)
        {
            ct.ThrowIfCancellationRequested();
            // Un patrón que agota su tiempo no suma: mejor perder una señal que trabar el análisis.
            try { if (pattern.IsMatch(text)) signals.Add((weight, desc)); }
            catch (RegexMatchTimeoutException) { }
        }

        // The weights add up: a download (2) that runs in memory (2) is already past the threshold.
        var score = signals.Sum(s => s.Weight);
        if (score < SuspiciousThreshold)
            return Array.Empty<Finding>();
        // A score of 6 or more is High; 3 to 5 is Medium.
        var severity = score >= 6 ? Severity.High : Severity.Medium;
        return new[]
        {
            new Finding(Id, "Script sospechoso", Verdict.Suspicious, severity,
                string.Join(" ", signals.Select(s => s.Desc))),
        };
    }

    /// <summary>UTF-16 con su marca (como guarda PowerShell a veces) o UTF-8; lo demás se lee como UTF-8.</summary>
    private static string Decode(ReadOnlySpan<byte> content)
    {
        var wide = Math.Min(content.Length - 2, MaxChars * 2) & ~1;
        if (content.StartsWith<byte>([0xFF, 0xFE]))
            return Encoding.Unicode.GetString(content.Slice(2, wide));
        if (content.StartsWith<byte>([0xFE, 0xFF]))
            return Encoding.BigEndianUnicode.GetString(content.Slice(2, wide));
        return Encoding.UTF8.GetString(content[..Math.Min(content.Length, MaxChars)]);
    }
}
