using System.Collections.Generic;

namespace ImapMigration.Core.Model;

/// <summary>
/// Per-folder breakdown behind a <see cref="MigrationPlan"/>: how many messages each folder
/// contributes, how many a trial withholds and how many were already copied.
/// </summary>
public sealed record FolderPlan(
    string Source,
    string Target,
    int InFilter,
    int Planned,
    int TrialWithheld,
    int AlreadyCopied);

/// <summary>
/// The resolved shape of a migration: how many messages will be transferred and how many an
/// unlicensed run withholds.
/// </summary>
public sealed record MigrationPlan(
    IReadOnlyList<FolderPlan> Folders,
    int Planned,
    int TrialWithheld,
    bool Licensed);
