namespace ImapMigration.Core.Journal;

/// <summary>
/// What a journal line says. "Unknown" lets a line of an unrecognized kind be skipped.
/// </summary>
public enum JournalRecordType
{
    Unknown,
    SessionStart,
    FolderStart,
    Copied,
    Skipped,
    FolderDone,
    SessionEnd
}

/// <summary>
/// Why a message was not copied.
/// </summary>
public static class JournalSkipReasons
{
    public const string Exists = "EXISTS";
    public const string TooLarge = "TOO_LARGE";
    public const string Rejected = "REJECTED";
    public const string Trial = "TRIAL";
}
