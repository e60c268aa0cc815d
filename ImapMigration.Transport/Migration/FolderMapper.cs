/*
 * Builds one mapping for each selectable source folder. Each folder first looks for a destination
 * counterpart by role, or by exact name in the destination separator when its role is unknown.
 * Without a counterpart, its path is rewritten with the destination separator and marked to be
 * created. Unmatched names that clash with a name already used get a numeric suffix. The default
 * selection and the note come from FolderRoles.
 */
using System.Globalization;
using ImapMigration.Core.Model;
using ImapMigration.Transport.Contracts;

namespace ImapMigration.Transport.Migration;

public sealed class FolderMapper : IFolderMapper
{
    public IReadOnlyList<FolderMapping> Map(
        IReadOnlyList<MailFolderInfo> source,
        IReadOnlyList<MailFolderInfo> target,
        ProviderKind sourceKind,
        ProviderKind targetKind)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        // The destination's first non-zero separator is preferred, then the source's, then '/'.
        var separator = SeparatorOf(target, SeparatorOf(source, '/'));
        var result = new List<FolderMapping>(source.Count);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var folder in source)
        {
            // Non-selectable folders produce no mapping at all.
            if (!folder.CanSelect) continue;

            var counterpart = MatchByRole(folder, target, separator);
            var name = counterpart?.FullName
                       ?? ImapMailboxName.ConvertPath(folder.FullName, folder.Separator, separator);

            var matched = counterpart is not null;
            // Matched names are added to the taken set too, so a later unmatched folder cannot
            // reuse them. A clash is not renamed when the folder is matched, so two source folders
            // with the same role can both map to one destination folder.
            var added = taken.Add(name);
            if (!matched && !added)
                name = Unique(name, taken);

            var selected = FolderRoles.SelectedByDefault(folder.Role) && !folder.IsGmailVirtual;
            // The role note comes first, then the virtual-folder note, and "WILL_BE_CREATED"
            // applies only when no counterpart was found.
            var note = FolderRoles.NoteFor(folder.Role)
                       ?? (folder.IsGmailVirtual ? FolderNoteCodes.GmailVirtualFolder : null)
                       ?? (matched ? null : FolderNoteCodes.WillBeCreated);

            result.Add(new FolderMapping(folder.FullName, name, matched, selected, note));
        }

        return result;
    }

    // System folders match by their semantic role, never by name: Gmail's "Отправленные"
    // must end up in "Sent Items", not in a freshly created "Отправленные".
    private static MailFolderInfo? MatchByRole(MailFolderInfo folder, IReadOnlyList<MailFolderInfo> target, char separator)
    {
        // A None role matches a selectable destination folder with the same full name, written
        // with the destination separator, ignoring case. A virtual role always returns null.
        if (folder.Role == FolderRole.None || FolderRoles.IsVirtual(folder.Role))
            // custom folders match by their exact name only; virtual folders have no counterpart
            return folder.Role != FolderRole.None
                ? null
                : target.FirstOrDefault(t =>
                    t.CanSelect && string.Equals(t.FullName, ImapMailboxName.ConvertPath(folder.FullName, folder.Separator, separator), StringComparison.OrdinalIgnoreCase));

        var counterparts = target
            .Where(t => t.CanSelect && t.Role == folder.Role && !t.IsGmailVirtual)
            .ToList();
        if (counterparts.Count == 0) return null;

        // a candidate reported by SPECIAL-USE attributes is the one the server designated
        return counterparts.FirstOrDefault(t => t.RoleFromSpecialUse) ?? counterparts[0];
    }

    private static char SeparatorOf(IReadOnlyList<MailFolderInfo> folders, char fallback)
    {
        foreach (var folder in folders)
            if (folder.Separator != '\0') return folder.Separator;
        return fallback;
    }

    private static string Unique(string name, HashSet<string> taken)
    {
        // Suffixes _2 to _999 are tried. If all are taken, the name is returned unchanged.
        for (var i = 2; i < 1000; i++)
        {
            var candidate = name + "_" + i.ToString(CultureInfo.InvariantCulture);
            if (taken.Add(candidate)) return candidate;
        }
        return name;
    }
}
