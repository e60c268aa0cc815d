/*
 * Abstracts reading the time and waiting; SystemTransportClock implements it with the real clock
 * and a shared Instance.
 */
namespace ImapMigration.Transport.Common;

/// <summary>
/// The clock the transport waits on, injected rather than called so that
/// tests can substitute a fake and never wait for real.
/// </summary>
public interface ITransportClock
{
    /// <summary>Wall time now.</summary>
    DateTimeOffset UtcNow { get; }

    /// <summary>Wait; honours <paramref name="cancellationToken"/>.</summary>
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken = default);
}

public sealed class SystemTransportClock : ITransportClock
{
    public static readonly SystemTransportClock Instance = new();

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    /// <summary>
    /// Zero or negative delays complete at once without reaching Task.Delay, which rejects negative
    /// values other than its infinite one.
    /// </summary>
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken = default)
        => delay <= TimeSpan.Zero ? Task.CompletedTask : Task.Delay(delay, cancellationToken);
}
