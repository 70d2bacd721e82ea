namespace Fortress.Defense.Ransomware;

/// <summary>Resumen de la boveda: cuánto guarda, cuánto ocupa, si hay bloqueo.</summary>
public sealed record VaultStats(long Files, long Versions, long Bytes,
    long QuotaBytes, bool Lockdown, DateTimeOffset? LockdownSince);
