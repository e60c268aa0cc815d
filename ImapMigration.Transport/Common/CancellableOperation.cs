/*
 * Lets a caller stop waiting once its token fires, even if the operation keeps running. The
 * operation gets the same token and may still stop on its own.
 */
namespace ImapMigration.Transport.Common;

/// <summary>
/// Runs one operation on a background thread and returns as soon as the
/// caller's token fires or the operation finishes — whichever comes first.
///
/// Bounding calls this way keeps an operation that ignores its token from
/// holding up the caller. If the caller walks away, the underlying task is left
/// to finish on the pool and its exception, if any, is observed so it is never
/// reported as unobserved.
/// </summary>
public static class CancellableOperation
{
    public static async Task<T> RunAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken,
        Action<Exception>? onOrphanFaulted = null)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // A token already cancelled throws before any work is queued.
        cancellationToken.ThrowIfCancellationRequested();

        // CancellationToken.None keeps Task.Run from skipping the start; the operation still
        // receives the caller's token.
        var work = Task.Run(() => operation(cancellationToken), CancellationToken.None);
        // Asynchronous continuations keep the awaiting code from running inline inside the token's
        // Register callback.
        var abandon = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (cancellationToken.Register(state =>
            ((TaskCompletionSource<bool>)state!).TrySetResult(true), abandon))
        {
            // If the token fires first, the work is left running; otherwise awaiting it below
            // returns its result or rethrows its exception.
            if (await Task.WhenAny(work, abandon.Task).ConfigureAwait(false) != work)
            {
                Observe(work, onOrphanFaulted);
                throw new OperationCanceledException(cancellationToken);
            }
        }
        return await work.ConfigureAwait(false);
    }

    /// <summary>Overload for operations without a result.</summary>
    public static Task RunAsync(
        Func<CancellationToken, Task> operation,
        CancellationToken cancellationToken,
        Action<Exception>? onOrphanFaulted = null)
        => RunAsync(async ct => { await operation(ct).ConfigureAwait(false); return true; },
                    cancellationToken, onOrphanFaulted);

    /// <summary>
    /// Reading Exception marks a faulted task as observed. Only the base exception is reported, and
    /// a task that later succeeds or is cancelled reports nothing.
    /// </summary>
    private static void Observe<T>(Task<T> task, Action<Exception>? onOrphanFaulted) =>
        _ = task.ContinueWith(t =>
        {
            var aggregate = t.Exception;
            if (aggregate is not null)
                onOrphanFaulted?.Invoke(aggregate.GetBaseException());
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
}
