namespace ImapMigration.Core.Model;

/// <summary>
/// Message counts of a migration: planned, processed, copied, skipped and failed.
/// </summary>
public sealed record Totals(
    int Planned,
    int Processed,
    int Copied,
    int SkippedExisting,
    int SkippedTooLarge,
    int Errors);
