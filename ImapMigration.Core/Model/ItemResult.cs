namespace ImapMigration.Core.Model;

/// <summary>
/// What happened to one message.
/// </summary>
public enum ItemResult
{
    Copied,
    Exists,
    TooLarge,
    Rejected,
    Failed
}
