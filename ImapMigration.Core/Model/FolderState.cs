/*
 * There are four states, and Pending is first, so it is the default value.
 */
namespace ImapMigration.Core.Model;

public enum FolderState
{
    Pending,
    Running,
    Done,
    Failed
}
