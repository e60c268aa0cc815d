/*
 * Reports progress by invoking the handler synchronously on whichever thread calls Report, unlike
 * Progress<T>, which posts each value to a captured synchronization context.
 */
namespace ImapMigration.Transport.Bridge;

/// <summary>An <see cref="IProgress{T}"/> that calls its handler directly on the reporting thread.</summary>
/// <typeparam name="T">The progress value.</typeparam>
internal sealed class SyncProgress<T> : IProgress<T>
{
    private readonly Action<T> _handler;

    /// <param name="handler">Called with every reported value.</param>
    public SyncProgress(Action<T> handler)
    {
        _handler = handler;
    }

    /// <inheritdoc />
    public void Report(T value) => _handler(value);
}
