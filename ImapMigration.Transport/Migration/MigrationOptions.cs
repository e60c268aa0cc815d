/*
 * Holds the settings for a copy run as init-only properties, each with a default. It also holds an
 * optional journal folder and two optional hooks named for the upload step.
 */
using ImapMigration.Transport.Common;

namespace ImapMigration.Transport.Migration;

public sealed class MigrationOptions
{
    public int FetchBatchSize { get; init; } = 100;

    public int IndexBatchSize { get; init; } = 500;

    public int AppendChunkSize { get; init; } = 65536;

    /// <summary>
    /// Five waits in order, growing from 2 to 30 seconds.
    /// </summary>
    public IReadOnlyList<TimeSpan> ReconnectDelays { get; init; } =
    [
        TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30),
    ];

    public TimeSpan ThrottleMinPause { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan ThrottleMaxPause { get; init; } = TimeSpan.FromSeconds(120);

    public int MaxThrottleRetriesPerMessage { get; init; } = 10;

    public TimeSpan AppendTimeout { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The default is 32 × 1024 = 32,768 bytes per second.
    /// </summary>
    public int AppendMinBytesPerSecond { get; init; } = 32 * 1024;

    public int MaxDropsPerMessage { get; init; } = 3;

    public TimeSpan SlowMessageThreshold { get; init; } = TimeSpan.FromSeconds(10);

    public TimeSpan PulseInterval { get; init; } = TimeSpan.FromMinutes(1);

    public TimeSpan StopGrace { get; init; } = TimeSpan.FromSeconds(30);

    public int TrialLetterLimit { get; init; } = 25;

    public TimeSpan ProgressInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Defaults to the shared system clock. Supply another clock to control the time seen by any
    /// code that reads this option.
    /// </summary>
    public ITransportClock Clock { get; init; } = SystemTransportClock.Instance;

    public string? JournalDirectory { get; init; }

    /// <summary>
    /// Both hooks are null by default, so they must be checked before they are invoked.
    /// </summary>
    public Func<uint, CancellationToken, Task>? BeforeAppend { get; init; }

    public Func<AppendedMessage, CancellationToken, Task>? AfterAppendBeforeJournal { get; init; }

    public bool ComputeAppendHash { get; init; }
}
