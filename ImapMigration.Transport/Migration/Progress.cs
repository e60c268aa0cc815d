/*
 * Collects per-folder counters, recent byte counts and item events during a copy, and turns them
 * into progress reports. Callers register folders with Add, feed in bytes and items as work goes
 * on, and call SetPhase or Report. Report sends a snapshot at most once per interval unless
 * forced. The time-remaining estimate combines the transfer rate over the last minute with the
 * average message size since the start.
 */
using ImapMigration.Core.Model;
using ImapMigration.Transport.Common;

namespace ImapMigration.Transport.Migration;

internal sealed class ProgressTracker
{
    /// <summary>
    /// Only byte samples younger than this count toward the rate used by the estimate.
    /// </summary>
    private static readonly TimeSpan RateWindow = TimeSpan.FromSeconds(60);
    public const int MaxItemsPerEvent = 50;

    private readonly IProgress<MigrationProgress>? _sink;
    private readonly ITransportClock _clock;
    private readonly TimeSpan _interval;
    private readonly List<FolderCounters> _folders = [];
    private readonly Queue<(DateTimeOffset At, long Bytes)> _bytes = [];
    private readonly List<MigrationItem> _items = [];

    private long _bytesCopied;
    /// <summary>
    /// Starting at the minimum value lets the first unforced report pass the interval check.
    /// </summary>
    private DateTimeOffset _lastReport = DateTimeOffset.MinValue;

    public ProgressTracker(IProgress<MigrationProgress>? sink, ITransportClock clock, TimeSpan interval)
    {
        _sink = sink; _clock = clock; _interval = interval;
    }

    public MigrationPhase Phase { get; private set; }

    public string? CurrentFolder { get; private set; }

    public int ReconnectAttempt { get; set; }

    public string? LastErrorCode { get; set; }

    public FolderCounters Add(string source, string target, int planned)
    {
        var counters = new FolderCounters(source, target) { Planned = planned };
        _folders.Add(counters);
        return counters;
    }

    public Totals Totals => new(
        _folders.Sum(f => f.Planned), _folders.Sum(f => f.Processed), _folders.Sum(f => f.Copied),
        _folders.Sum(f => f.SkippedExisting), _folders.Sum(f => f.SkippedTooLarge), _folders.Sum(f => f.Errors));

    public void Item(MigrationItem item)
    {
        _items.Add(item);

        // Once more than 200 items pile up, only the newest 50 are kept, because a report never
        // sends more than that.
        if (_items.Count > 200)
        {
            _items.RemoveRange(0, _items.Count - MaxItemsPerEvent);
        }
    }

    public void Bytes(long bytes)
    {
        var now = _clock.UtcNow;
        _bytes.Enqueue((now, bytes));
        _bytesCopied += bytes;
        Trim(now);
    }

    public void SetPhase(MigrationPhase phase, string? folder = null)
    {
        // A null folder counts as unchanged. For example, the same phase with a null folder gives
        // false, while a different folder name forces a report.
        bool changed = phase != Phase || !string.Equals(folder ?? CurrentFolder, CurrentFolder, StringComparison.Ordinal);
        Phase = phase;

        if (folder is not null)
        {
            CurrentFolder = folder;
        }

        Report(force: changed);
    }

    public void Report(bool force = false)
    {
        if (_sink is null)
        {
            return;
        }

        var now = _clock.UtcNow;

        if (!force && (now - _lastReport) < _interval)
        {
            return;
        }

        _lastReport = now;

        // Only the newest 50 items are sent, but the whole list is then cleared, so any older
        // items are dropped.
        var items = _items.Count <= MaxItemsPerEvent
            ? _items.ToArray()
            : _items.GetRange(_items.Count - MaxItemsPerEvent, MaxItemsPerEvent).ToArray();

        _items.Clear();
        _sink.Report(Snapshot(now, items));
    }

    public MigrationProgress Snapshot(DateTimeOffset now, IReadOnlyList<MigrationItem>? items = null) =>
        new(Phase, CurrentFolder,
            _folders.Select(f => new FolderProgress(f.Source, f.Target, f.State, f.Totals)).ToArray(),
            Totals, Eta(now), ReconnectAttempt, LastErrorCode, items ?? []);

    private TimeSpan? Eta(DateTimeOffset now)
    {
        Trim(now);
        var totals = Totals;
        int copied = _folders.Sum(f => f.Copied);
        int remaining = totals.Planned - totals.Processed;

        // With nothing left the estimate is zero. With work left but no copies yet, or no bytes in
        // the last minute, it is unknown (null).
        if (remaining <= 0 || copied == 0 || _bytes.Count == 0)
        {
            return remaining > 0 ? null : TimeSpan.Zero;
        }

        var window = now - _bytes.Peek().At;

        // A one-second floor stops a single fresh sample from producing a huge rate.
        if (window < TimeSpan.FromSeconds(1))
        {
            window = TimeSpan.FromSeconds(1);
        }

        double rate = _bytes.Sum(b => (double)b.Bytes) / window.TotalSeconds;

        if (rate <= 0)
        {
            return null;
        }

        // The average size uses all bytes since the start, while the rate uses only the last
        // minute. Example: 10 MB over 20 copies gives 0.5 MB per message, and 6 MB in a 60 s
        // window gives 0.1 MB/s. With 100 remaining, the estimate is 100 × 0.5 / 0.1 = 500 s.
        double averageSize = (double)_bytesCopied / copied;
        double seconds = remaining * averageSize / rate;

        // Estimates too large for a TimeSpan are reported as unknown instead of overflowing.
        return seconds > TimeSpan.MaxValue.TotalSeconds / 2 ? null : TimeSpan.FromSeconds(seconds);
    }

    private void Trim(DateTimeOffset now)
    {
        while (_bytes.Count > 0 && now - _bytes.Peek().At > RateWindow)
        {
            _bytes.Dequeue();
        }
    }
}

/// <summary>
/// Mutable counters for one folder. Its Totals leaves out TrialWithheld.
/// </summary>
internal sealed class FolderCounters(string source, string target)
{
    public string Source { get; } = source;

    public string Target { get; } = target;

    public FolderState State { get; set; }

    public int Planned { get; set; }

    public int Processed { get; set; }

    public int Copied { get; set; }

    public int SkippedExisting { get; set; }

    public int SkippedTooLarge { get; set; }

    public int Errors { get; set; }

    public int TrialWithheld { get; set; }

    public Totals Totals =>
        new(Planned, Processed, Copied, SkippedExisting, SkippedTooLarge, Errors);
}
