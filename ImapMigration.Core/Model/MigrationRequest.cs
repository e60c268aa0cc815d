using System.Collections.Generic;

namespace ImapMigration.Core.Model;

/// <summary>
/// The input to a migration: source and target, the folder correspondences, and an optional
/// date window.
/// </summary>
public sealed record MigrationRequest(
    MailboxEndpoint Source,
    MailboxEndpoint Target,
    IReadOnlyList<FolderMapping> Folders,
    DateFilter Filter);
