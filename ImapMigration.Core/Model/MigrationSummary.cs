namespace ImapMigration.Core.Model;

/// <summary>
/// The final result of a migration as presented to the user.
/// </summary>
/// <param name="Outcome">How the migration ended.</param>
/// <param name="Totals">The final totals.</param>
/// <param name="TrialWithheld">Messages withheld by the lifetime cap, displayed as a count alone.</param>
/// <param name="JournalPath">The journal path, or <see langword="null"/> when none was written.</param>
/// <param name="ReportPath">The completed item report path, or <see langword="null"/> when none was written.</param>
/// <param name="ErrorCode">The technical error code when the outcome was a failure.</param>
public sealed record MigrationSummary(
    MigrationOutcome Outcome,
    Totals Totals,
    int TrialWithheld,
    string? JournalPath,
    string? ReportPath,
    string? ErrorCode);
