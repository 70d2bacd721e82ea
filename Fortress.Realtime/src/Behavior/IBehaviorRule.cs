namespace Fortress.Realtime.Behavior;

/// <summary>
/// Regla de comportamiento: mira el flujo de eventos junto con el contexto y decide
/// si cuenta una historia que ningún veredicto de imagen captura — cifrado masivo,
/// túnel y shell encadenados, exfiltración seguida de borrado.
/// </summary>
public interface IBehaviorRule
{
    string Id { get; }
    /// <summary>
    /// Returns null when the event tells nothing; a rule may keep state across calls and is called
    /// with events from any source.
    /// </summary>
    BehaviorAlert? Evaluate(ActivityEvent e, BehaviorContext ctx);
}
