namespace ImapMigration.Core.Model;

/// <summary>
/// RFC 6154 / well-known special folders.
/// </summary>
public enum FolderRole
{
    None,
    Inbox,
    Sent,
    Drafts,
    Trash,
    Junk,
    Archive,
    All,
    Important,
    Flagged
}
