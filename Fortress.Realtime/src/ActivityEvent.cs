namespace Fortress.Realtime;

/// <summary>Algo que pasó en el equipo y que una fuente vio, con el momento en que pasó.</summary>
public abstract record ActivityEvent(DateTimeOffset Time);

/// <summary>Arrancó un programa.</summary>
public sealed record ProcessStarted(
    int Pid,
    int ParentPid,
    string? ImagePath,
    string? CommandLine,
    DateTimeOffset Time) : ActivityEvent(Time);

/// <summary>Terminó un programa.</summary>
public sealed record ProcessExited(int Pid, DateTimeOffset Time) : ActivityEvent(Time);

/// <summary>
/// Un archivo se creó, cambió, se renombró (con su nombre anterior) o se borró; el pid, cuando la
/// fuente sabe quién lo hizo.
/// </summary>
public sealed record FileActivity(
    FileChange Change,
    string Path,
    string? OldPath,
    int? Pid,
    DateTimeOffset Time) : ActivityEvent(Time);
