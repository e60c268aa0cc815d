namespace ImapMigration.Core.Model;

/// <summary>
/// Progress for one source folder and its target destination.
/// </summary>
public sealed record FolderProgress(string Source, string Target, FolderState State, Totals Totals);
