namespace Fortress.Core.Monitor;

/// <summary>
/// One catalog entry: the name to show, what the program is for, what happens if it is closed,
/// its category and the advice (one of <see cref="ProgramCatalog.Safe"/>, <see cref="ProgramCatalog.Careful"/>
/// or <see cref="ProgramCatalog.Protected"/>).
/// </summary>
public sealed record CatalogEntry(string Name, string What, string IfClosed, string Category, string Advice);
