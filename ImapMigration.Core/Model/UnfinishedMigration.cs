namespace ImapMigration.Core.Model;

/// <summary>
/// An interrupted batch awaiting a continuation or fresh-start decision.
/// </summary>
public sealed record UnfinishedMigration(
    string PairKey,
    MailboxEndpoint Source,
    MailboxEndpoint Target,
    DateTimeOffset StartedAt,
    int Copied,
    IReadOnlyList<FolderMapping> Folders,
    DateFilter Filter);
