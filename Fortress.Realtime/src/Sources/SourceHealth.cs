namespace Fortress.Realtime.Sources;

/// <summary>Cómo está una fuente: si corre, qué dice y cuántos eventos dio.</summary>
public sealed record SourceHealth(string Id, string Name, bool Running, bool ProvidesProcessIds, string? Detail, long Events);

/// <summary>La fuente no puede arrancar en este equipo (permisos, sistema); el mensaje dice por qué.</summary>
public sealed class SourceUnavailableException(string message) : Exception(message);
