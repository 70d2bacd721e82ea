namespace Fortress.Core.Monitor;

/// <summary>
/// Who is asking the monitor to kill a process: the caller's account SID and whether it
/// runs as an administrator.
/// </summary>
public sealed record MonitorRequester(string Sid, bool IsAdministrator);
