using System.Text.RegularExpressions;
using Fortress.Engine;

namespace Fortress.Realtime.Behavior;

/// <summary>
/// Lo que una regla de comportamiento decidió. <see cref="Kill"/> pide cerrar el proceso (solo se
/// hace si además es malicioso y el proceso se conoce).
/// </summary>
public sealed record BehaviorAlert(
    string RuleId,
    string Title,
    Verdict Verdict,
    Severity Severity,
    int Pid,
    string? ImagePath,
    string Detail,
    bool Kill,
    DateTimeOffset Time);

/// <summary>Lo que una regla puede consultar además del evento: los procesos conocidos.</summary>
public sealed record BehaviorContext(ProcessTable Processes);

/// <summary>Pasa cada evento por todas las reglas y junta lo que avisan.</summary>
public sealed class BehaviorEngine(IReadOnlyList<IBehaviorRule> rules, ProcessTable processes)
{
    private readonly BehaviorContext _context = new(processes);

    /// <summary>Las reglas de fábrica: programa disfrazado, arranque con Windows y cambios masivos.</summary>
    public static IReadOnlyList<IBehaviorRule> DefaultRules() =>
        [new DisguisedExecutableRule(), new StartupPersistenceRule(), new MassFileChangeRule()];

    public IReadOnlyList<IBehaviorRule> Rules { get; } = rules;

    public IReadOnlyList<BehaviorAlert> Evaluate(ActivityEvent e)
    {
        var alerts = new List<BehaviorAlert>();
        foreach (var rule in Rules)
        {
            // Una ruta patológica agota el tiempo de una expresión: esa regla calla, las demás siguen.
            try { if (rule.Evaluate(e, _context) is { } alert) alerts.Add(alert); }
            catch (RegexMatchTimeoutException) { }
        }
        return alerts;
    }
}
