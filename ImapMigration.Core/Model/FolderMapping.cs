namespace ImapMigration.Core.Model;

/// <summary>
/// A folder correspondence: the source folder and its path on the target.
/// </summary>
public sealed record FolderMapping(string Source, string Target, bool TargetExists, bool Selected, string? NoteCode = null);
