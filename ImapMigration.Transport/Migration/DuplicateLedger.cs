/*
 * Keeps three per-key counters: messages in the destination, copies recorded as journaled, and
 * source occurrences visited so far. The ledger is seeded once with destination counts. Journaled
 * counts each replayed copy, Visit is called for each source message in order, and Copied records
 * each copy made. All keys are compared ordinally.
 */
namespace ImapMigration.Transport.Migration;

/// <summary>
/// Per-session replacement of Message-ID duplicate detection.
///
/// The destination is listed once per campaign, so detection that asked the server for every message
/// with a given Message-ID would search the destination once per source message and grind to
/// a halt on any large mailbox. Counting on both sides removes that.
///
/// <para>
/// <b>Identical-Message-ID rule.</b> The occurrence of a key on the source is copied unless the
/// destination already holds at least as many equal-key messages as the source occurrences up to and
/// including it, minus those already journaled as copied. Journaled copies are subtracted rather than
/// trusted, because a resume against a live session replays the journal after this ledger is seeded.
/// That makes a source holding the same Message-ID twice copy both.
/// </para>
///
/// <para>
/// <b>Limitation.</b> A destination that had already grown past the source count is not distinguishable
/// from a pre-existing distinct message with the same Message-ID, so it reads as already-present and
/// that message is skipped.
/// </para>
/// </summary>
internal sealed class DuplicateLedger
{
    /// <summary>
    /// Starts as a copy of the destination counts passed in, so those counts are not modified, and
    /// grows with each Copied call.
    /// </summary>
    private readonly Dictionary<string, int> _present;
    private readonly Dictionary<string, int> _journaled = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _visited = new(StringComparer.Ordinal);

    /// <param name="targetCounts">Destination message counts per <see cref="DedupFingerprint.KeyOf"/> key.</param>
    public DuplicateLedger(IReadOnlyDictionary<string, int> targetCounts)
    {
        _present = new Dictionary<string, int>(targetCounts, StringComparer.Ordinal);
    }

    /// <summary>Count a message already copied (journal replay) against the destination.</summary>
    public void Journaled(string key) => _journaled[key] = Get(_journaled, key) + 1;

    /// <summary>
    /// Count a source occurrence and report whether the destination already holds it. Callers iterate
    /// the folder oldest → newest, so within a key the occurrences are visited in source order.
    /// </summary>
    public bool Visit(string key)
    {
        var visited = Get(_visited, key) + 1;
        _visited[key] = visited;
        // For example, if the destination holds one message with key K: the first Visit gives 1-0
        // >= 1, true (present); the second gives 1-0 >= 2, false (copy).
        return Get(_present, key) - Get(_journaled, key) >= visited;
    }

    /// <summary>Record a copy made this session.</summary>
    public void Copied(string key)
    {
        // Both counters rise together, so the difference Visit tests stays the same and a copy
        // made this session does not make a later source occurrence look present. For example,
        // after one copy the values are 2 and 1, a difference of 1, exactly as before.
        _present[key] = Get(_present, key) + 1;
        _journaled[key] = Get(_journaled, key) + 1;
    }

    /// <summary>
    /// Includes copies made this session, not only the destination counts from the seed.
    /// </summary>
    public int Present(string key) => Get(_present, key);

    private static int Get(Dictionary<string, int> map, string key)
        => map.TryGetValue(key, out var count) ? count : 0;
}
