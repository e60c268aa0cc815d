/*
 * Current UTC time and a cancellable delay behind one interface.
 */
namespace ImapMigration.Transport.Common;

public interface ITransportClock
{
    DateTimeOffset UtcNow { get; }
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken = default);
}
