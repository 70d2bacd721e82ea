/*
 * Kinds of file-system change carried by FileActivity events and matched by the behavior rules.
 */
namespace Fortress.Realtime;

public enum FileChange
{
    Created = 0,
    /// <summary>
    /// The mass-change rule ignores Changed, so only creations, renames and deletions count toward
    /// its threshold.
    /// </summary>
    Changed = 1,
    Renamed = 2,
    Deleted = 3,
}
