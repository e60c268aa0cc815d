namespace ImapMigration.Core.Storage;

/// <summary>
/// Severities, ordered debug &lt; info &lt; warn &lt; error: filtering a line out means
/// its severity is below the threshold.
/// </summary>
public enum LogLevel
{
    Debug,
    Info,
    Warn,
    Error
}
