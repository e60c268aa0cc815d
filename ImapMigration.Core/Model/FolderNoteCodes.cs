namespace ImapMigration.Core.Model;

/// <summary>
/// Stable keys for folder notes.
/// </summary>
public static class FolderNoteCodes
{
    public const string GmailAllMailDuplicates = "GMAIL_ALL_MAIL_DUPLICATES";
    public const string GmailVirtualFolder = "GMAIL_VIRTUAL_FOLDER";

    /// <summary>
    /// The folder does not exist on the target yet.
    /// </summary>
    public const string WillBeCreated = "WILL_BE_CREATED";
}
