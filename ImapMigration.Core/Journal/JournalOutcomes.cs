namespace ImapMigration.Core.Journal;

/// <summary>
/// How a session stopped, recorded with its final entry.
/// </summary>
public static class JournalOutcomes
{
    public const string Completed = "completed";
    public const string Stopped = "stopped";
    public const string Failed = "failed";
}
