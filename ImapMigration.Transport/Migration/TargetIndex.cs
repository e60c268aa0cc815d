/*
 * Counts, per dedup key, how many messages a target folder already holds, so a caller can compare
 * a source occurrence number against the copies present. BuildAsync opens the folder read-only and
 * passes every fetched summary through MessageKeys.KeyOf, the same key the source side computes.
 */
using MailKit;

namespace ImapMigration.Transport.Migration;

/// <summary>
/// Per-account index of what already exists on the target, built as a multiset.
///
/// A Set would collapse genuine duplicates — the same notification mail delivered twice carries two
/// identical keys — so a migrated UID would then match a target message it was never copied to and be
/// silently dropped. Counting per folder keeps the nth source occurrence distinguishable from the
/// (n+1)th: a UID is held back only when a target copy is still unclaimed.
/// </summary>
internal sealed class TargetIndex
{
    private readonly Dictionary<string, int> _counts = new(StringComparer.Ordinal);

    public int Count(string key) => _counts.TryGetValue(key, out var n) ? n : 0;

    /// <summary>
    /// An unseen key starts from zero, so two identical notification mails leave that key at 2.
    /// </summary>
    public void Add(string key) => _counts[key] = Count(key) + 1;

    public IReadOnlyDictionary<string, int> Counts => _counts;

    /// <summary>
    /// Sum of all counts, which equals the number of summaries added.
    /// </summary>
    public int Total => _counts.Values.Sum();

    public static async Task<TargetIndex> BuildAsync(IMailFolder folder, int batchSize, CancellationToken ct)
    {
        var index = new TargetIndex();

        await folder.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);

        var count = folder.Count;
        var start = 0;
        while (start < count)
        {
            // The end index is inclusive: with 250 messages and a batch size of 100, the ranges
            // are 0–99, 100–199 and 200–249.
            var end = Math.Min(count, start + batchSize) - 1;
            var summaries = await folder.FetchAsync(start, end, MessageKeys.IndexRequest, ct).ConfigureAwait(false);
            foreach (var summary in summaries)
            {
                index.Add(MessageKeys.KeyOf(summary));
            }
            start += batchSize;
        }

        return index;
    }
}
