namespace ImapMigration.Core.Model;

/// <summary>
/// The outcome of one message, for the per-item report.
/// </summary>
public sealed record MigrationItem(
    string Folder,
    uint Uid,
    string? Subject,
    long Size,
    ItemResult Result,
    string? ErrorCode = null,
    string? Detail = null);
