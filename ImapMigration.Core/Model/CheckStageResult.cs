namespace ImapMigration.Core.Model;

/// <summary>
/// The outcome of one stage of a connection check, with the server's own words where there are any.
/// </summary>
public sealed record CheckStageResult(
    CheckStage Stage,
    CheckStatus Status,
    string? ErrorCode,
    string Message,
    string? RawServerResponse = null);

/// <summary>
/// A whole connection check: every stage reported, and the code of the first failure.
/// </summary>
public sealed record ConnectionCheckResult(
    bool Ok,
    IReadOnlyList<CheckStageResult> Stages,
    string? ErrorCode = null);
