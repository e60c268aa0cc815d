/*
 * Holds the set of (folder, UIDVALIDITY, UID) triples already copied, with add, lookup and
 * per-folder counting. Tuple value equality gives set semantics, so repeats are stored once.
 */
namespace ImapMigration.Core.Journal;

/// <summary>
/// The set of source messages already counted as copied — by
/// (folder, UIDVALIDITY, UID). What the resumption rests on: a message in the set is
/// not copied a second time.
/// </summary>
public sealed class CopiedIndex
{
    /// <summary>
    /// Folder names compare ordinally and case-sensitively, so "INBOX" and "Inbox" are separate
    /// folders.
    /// </summary>
    private readonly HashSet<(string Folder, uint UidValidity, uint Uid)> _items = new();

    public int Count => _items.Count;

    public void Add(string folder, uint uidValidity, uint uid) =>
        _items.Add((folder, uidValidity, uid));

    /// <summary>
    /// Membership needs all three parts; a new UIDVALIDITY never matches entries stored under the
    /// old one.
    /// </summary>
    public bool Contains(string folder, uint uidValidity, uint uid) =>
        _items.Contains((folder, uidValidity, uid));

    /// <summary>How many copied messages belong to one folder with the given UIDVALIDITY.</summary>
    public int CountIn(string folder, uint uidValidity) =>
        _items.Count(item => item.UidValidity == uidValidity
                             && string.Equals(item.Folder, folder, StringComparison.Ordinal));
}
