/*
 * Chooses which source UIDs a trial run may copy. Select ranks a folder's messages newest first
 * and keeps the top limit UIDs, and Apply narrows the pending UID list to that set.
 */
namespace ImapMigration.Transport.Migration;

/// <summary>
/// Trial-run window selection, kept as pure functions so the part that constricts which UIDs get
/// copied — the riskiest step in the product — is unit-testable without a live mailbox.
/// </summary>
public static class TrialWindow
{
    /// <summary>
    /// UIDs of the <paramref name="limit"/> most recent messages in the folder, drawn from a single
    /// summaries-only fetch. The fallback key must exist before the cap is applied: ordering on an
    /// empty Date would drop exactly the messages most likely to be migrated next.
    /// </summary>
    public static HashSet<uint> Select(
        IEnumerable<(uint Uid, DateTimeOffset? Fallback)> folder,
        int limit)
    {
        ArgumentNullException.ThrowIfNull(folder);

        // A message with no date sorts as MinValue, so it comes last; ties go to the higher UID.
        // With limit 2, (5, D), (9, none) and (7, D) order as 7, 5, 9 and give {7, 5}. A negative
        // limit gives an empty set.
        return folder
            .OrderByDescending(m => m.Fallback ?? DateTimeOffset.MinValue)
            .ThenByDescending(m => m.Uid)
            .Take(Math.Max(0, limit))
            .Select(m => m.Uid)
            .ToHashSet();
    }

    /// <summary>Intersect the incremental UID list with the window, so the cap still applies on a re-run.</summary>
    public static (List<uint> Window, int OutsideWindow) Apply(IReadOnlyCollection<uint> inFilter, HashSet<uint>? window)
    {
        ArgumentNullException.ThrowIfNull(inFilter);

        if (window is null)
        {
            // With no window, every pending UID is kept in ascending order and none count as
            // outside.
            return ([.. inFilter.OrderBy(u => u)], 0);
        }

        // With pending {12, 3, 8} and window {8, 12, 20}, this yields [8, 12], with 1 UID outside
        // the window.
        var within = inFilter.Where(window.Contains).OrderBy(u => u).ToList();
        return (within, inFilter.Count - within.Count);
    }
}
