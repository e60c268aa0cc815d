/*
 * Turns folder information into FolderRole values, either from the leaf of a folder name through a
 * table of English and Russian names or from MailKit special-use attributes. It also supplies
 * fixed per-role answers: whether a new mapping starts selected, which note goes with it, and a
 * default folder name. FolderMapper relies on IsVirtual, SelectedByDefault and NoteFor.
 */
using System.Collections.Generic;
using ImapMigration.Core.Model;
using MailKit;

namespace ImapMigration.Transport.Migration;

public static class FolderRoles
{
    // English and Russian names cover providers that ignore SPECIAL-USE on LIST
    // (other-user folders, old servers).
    private static readonly Dictionary<string, FolderRole> ByName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Sent"] = FolderRole.Sent,
        ["Sent Items"] = FolderRole.Sent,
        ["Sent Mail"] = FolderRole.Sent,
        ["Sent Messages"] = FolderRole.Sent,
        ["Отправленные"] = FolderRole.Sent,
        ["Drafts"] = FolderRole.Drafts,
        ["Черновики"] = FolderRole.Drafts,
        ["Trash"] = FolderRole.Trash,
        ["Deleted Items"] = FolderRole.Trash,
        ["Deleted Messages"] = FolderRole.Trash,
        ["Bin"] = FolderRole.Trash,
        ["Корзина"] = FolderRole.Trash,
        ["Удаленные"] = FolderRole.Trash,
        ["Удалённые"] = FolderRole.Trash,
        ["Junk"] = FolderRole.Junk,
        ["Junk E-mail"] = FolderRole.Junk,
        ["Junk Email"] = FolderRole.Junk,
        ["Spam"] = FolderRole.Junk,
        ["Спам"] = FolderRole.Junk,
        ["Нежелательная почта"] = FolderRole.Junk,
        ["Archive"] = FolderRole.Archive,
        ["Архив"] = FolderRole.Archive,
    };

    public static FolderRole FromName(string fullName, char separator)
    {
        ArgumentNullException.ThrowIfNull(fullName);

        // INBOX is matched against the whole name. A nested "Archive/INBOX" therefore reaches the
        // leaf lookup, where "INBOX" is not in the table, and its role is None.
        if (string.Equals(fullName, "INBOX", StringComparison.OrdinalIgnoreCase))
            return FolderRole.Inbox;

        var leaf = ImapMailboxName.LastSegment(fullName, separator);
        // Only the last segment is looked up, ignoring case, so "Lists/Sent" with '/' gives Sent.
        return ByName.TryGetValue(leaf, out var role) ? role : FolderRole.None;
    }

    public static FolderRole FromSpecialUse(FolderAttributes attributes)
    {
        // The order of these checks decides the result when several flags are set. For example,
        // Inbox together with Sent gives Inbox, and All together with Flagged gives All.
        if (attributes.HasFlag(FolderAttributes.Inbox)) return FolderRole.Inbox;
        if (attributes.HasFlag(FolderAttributes.Sent)) return FolderRole.Sent;
        if (attributes.HasFlag(FolderAttributes.Drafts)) return FolderRole.Drafts;
        if (attributes.HasFlag(FolderAttributes.Trash)) return FolderRole.Trash;
        if (attributes.HasFlag(FolderAttributes.Junk)) return FolderRole.Junk;
        if (attributes.HasFlag(FolderAttributes.Archive)) return FolderRole.Archive;
        if (attributes.HasFlag(FolderAttributes.All)) return FolderRole.All;
        if (attributes.HasFlag(FolderAttributes.Important)) return FolderRole.Important;
        if (attributes.HasFlag(FolderAttributes.Flagged)) return FolderRole.Flagged;
        return FolderRole.None;
    }

    /// <summary>Gmail's folders that exist only as views.</summary>
    public static bool IsVirtual(FolderRole role) => role is FolderRole.All or FolderRole.Flagged or FolderRole.Important;

    /// <summary>Whether new mappings start selected. Virtual folders, trash and junk stay off by default.</summary>
    public static bool SelectedByDefault(FolderRole role) => role is not (
        FolderRole.All or FolderRole.Flagged or FolderRole.Important
        or FolderRole.Trash or FolderRole.Junk);

    /// <summary>
    /// The issue shown next to the mapping, or <c>null</c> when there is none.
    /// </summary>
    public static string? NoteFor(FolderRole role) => role switch
    {
        FolderRole.All => FolderNoteCodes.GmailAllMailDuplicates,
        FolderRole.Important or FolderRole.Flagged => FolderNoteCodes.GmailVirtualFolder,
        _ => null,
    };

    /// <summary>
    /// All, Flagged, Important and None get an empty string.
    /// </summary>
    public static string DefaultName(FolderRole role) => role switch
    {
        FolderRole.Inbox => "INBOX",
        FolderRole.Sent => "Sent",
        FolderRole.Drafts => "Drafts",
        FolderRole.Trash => "Trash",
        FolderRole.Junk => "Junk",
        FolderRole.Archive => "Archive",
        _ => string.Empty,
    };
}
