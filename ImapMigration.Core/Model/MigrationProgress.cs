namespace ImapMigration.Core.Model;

/// <summary>
/// Live progress published by a running migration.
/// </summary>
/// <param name="Phase">Preparing, enumerating, copying, or writing the report.</param>
/// <param name="CurrentFolder">The source folder currently being processed.</param>
/// <param name="Folders">Progress for every planned folder.</param>
/// <param name="Totals">Progress across the whole batch.</param>
/// <param name="Eta">Estimated time remaining once work has started.</param>
/// <param name="ReconnectAttempt">The current reconnect attempt, or zero while connected.</param>
/// <param name="LastErrorCode">The most recent technical error, if any.</param>
/// <param name="RecentItems">The latest per-message outcomes, newest first.</param>
public sealed record MigrationProgress(
    MigrationPhase Phase,
    string? CurrentFolder,
    IReadOnlyList<FolderProgress> Folders,
    Totals Totals,
    TimeSpan? Eta,
    int ReconnectAttempt,
    string? LastErrorCode,
    IReadOnlyList<MigrationItem> RecentItems);
