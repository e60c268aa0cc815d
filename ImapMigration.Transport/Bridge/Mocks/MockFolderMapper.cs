/*
 * Builds a mapping row for every selectable source folder and leaves the rest out. The target is
 * the target folder with the same role, preferring one whose role came from a special-use flag;
 * otherwise it is the source path rewritten with the target's separator. Each row also records
 * whether the target already exists, a note code, and whether the row starts selected.
 */
using ImapMigration.Core.Model;
using ImapMigration.Transport.Contracts;

namespace ImapMigration.Transport.Bridge.Mocks;

/// <summary>Proposes the folder translation, by role and then by name.</summary>
public sealed class MockFolderMapper : IFolderMapper
{
    /// <inheritdoc />
    public IReadOnlyList<FolderMapping> Map(
        IReadOnlyList<MailFolderInfo> source,
        IReadOnlyList<MailFolderInfo> target,
        ProviderKind sourceKind,
        ProviderKind targetKind)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        // The first target folder's separator is used for the whole target; with no target folders
        // it defaults to '/'.
        char targetSeparator = target.Count > 0 ? target[0].Separator : '/';
        var mappings = new List<FolderMapping>(source.Count);
        foreach (MailFolderInfo folder in source)
        {
            if (!folder.CanSelect)
            {
                continue;
            }
            // Folders without a role never match by role, and among several targets with the role,
            // those flagged by special-use come first.
            MailFolderInfo? byRole = folder.Role == FolderRole.None
                ? null
                : target
                    .Where(t => t.Role == folder.Role)
                    .OrderByDescending(t => t.RoleFromSpecialUse)
                    .FirstOrDefault();
            string targetPath = byRole?.FullName ?? Translate(folder, targetSeparator);
            // A role match always counts as existing; otherwise the rewritten path is compared
            // with the target names, ignoring case.
            bool exists = byRole is not null ||
                          target.Any(t => string.Equals(t.FullName, targetPath, StringComparison.OrdinalIgnoreCase));
            // Notes are chosen in this order: an All Mail role, then a virtual folder, then a
            // missing target, which gets WILL_BE_CREATED; an existing ordinary folder gets no
            // note.
            string? note = folder.Role == FolderRole.All
                ? FolderNoteCodes.GmailAllMailDuplicates
                : folder.IsGmailVirtual
                    ? FolderNoteCodes.GmailVirtualFolder
                    : exists ? null : FolderNoteCodes.WillBeCreated;
            // Virtual folders and folders with the Trash, Junk or All Mail role start unselected.
            bool selected = !folder.IsGmailVirtual &&
                            folder.Role is not (FolderRole.Trash or FolderRole.Junk or FolderRole.All);
            mappings.Add(new FolderMapping(folder.FullName, targetPath, exists, selected, note));
        }
        return mappings;
    }

    /// <summary>Rewrites the source path's separator (and characters the target refuses).</summary>
    /// <param name="folder">Source folder.</param>
    /// <param name="targetSeparator">Target delimiter.</param>
    /// <returns>The target path.</returns>
    private static string Translate(MailFolderInfo folder, char targetSeparator)
    {
        // Each segment has any target separator replaced by '_' before the segments are joined
        // again, so "Work/a.b" with '/' becomes "Work.a_b" for a '.' target.
        string[] parts = folder.FullName.Split(folder.Separator);
        for (int i = 0; i < parts.Length; i++)
        {
            parts[i] = parts[i].Replace(targetSeparator, '_');
        }
        return string.Join(targetSeparator, parts);
    }
}
