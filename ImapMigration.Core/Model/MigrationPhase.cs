namespace ImapMigration.Core.Model;

/// <summary>
/// Coarse progress phase.
/// </summary>
public enum MigrationPhase
{
    Connecting,
    Indexing,
    Copying,
    Reconnecting,
    Throttled,
    Stopping,
    Done
}
