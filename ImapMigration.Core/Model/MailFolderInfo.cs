namespace ImapMigration.Core.Model;

/// <summary>
/// One folder of a mailbox as listed: its path and separator, its role (and whether the role came
/// from a special-use flag), its message count and UIDVALIDITY, and whether it can be selected.
/// </summary>
public sealed record MailFolderInfo(
    string FullName,
    char Separator,
    FolderRole Role,
    bool RoleFromSpecialUse,
    int MessageCount,
    uint UidValidity,
    bool CanSelect,
    bool IsGmailVirtual);
