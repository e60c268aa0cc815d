/*
 * Paces outbound sends and compares addresses. MailAddressUtil reduces an address to a lower-case
 * bare form, both for comparison and for a loose shape check. One PaceRegulator shared by all
 * workers enforces a SendPace. AcquireAsync checks the daily, per-minute and server-pause limits
 * under one gate, records the send, then takes a concurrency slot the caller must dispose.
 * ApplyServerBackoff can push the shared pause later from any thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace ImapMigration.Transport.Common;

/// <summary>
/// Exact email addresses can be compared. Display names such as "Name &lt;user@example.com&gt;" are not
/// addresses, so only the part inside the angle brackets is compared.
/// </summary>
public static class MailAddressUtil
{
    public static string Normalize(string address)
    {
        // Blank input yields an empty string, which SameAddress treats as matching nothing.
        if (string.IsNullOrWhiteSpace(address))
        {
            return string.Empty;
        }

        var trimmed = address.Trim();
        var open = trimmed.LastIndexOf('<');
        var close = trimmed.LastIndexOf('>');
        if (open >= 0 && close > open)
        {
            trimmed = trimmed[(open + 1)..close].Trim();
        }

        return trimmed.ToLower(CultureInfo.InvariantCulture);
    }

    public static bool SameAddress(string left, string right)
    {
        var a = Normalize(left);
        return a.Length > 0 && a == Normalize(right);
    }

    public static bool LooksLikeAddress(string address)
    {
        var normalized = Normalize(address);
        var at = normalized.IndexOf('@');
        return at > 0 && at == normalized.LastIndexOf('@') && at < normalized.Length - 1
            && !normalized.Contains(' ') && normalized.IndexOf('.', at) > at + 1;
    }
}

/// <summary>
/// The pace for outbound delivery: how many messages per minute, how many recipients per day,
/// and how many sends may run in parallel.
/// </summary>
public sealed class SendPace
{
    /// <summary>The default pace: twenty messages per minute.</summary>
    public static SendPace Default => new();

    /// <summary>No cap at all, for tests and throughput measurements.</summary>
    public static SendPace AsFastAsPossible => new() { MessagesPerMinute = null };

    /// <summary>
    /// The pace for an account kind: the requested rate, or twenty per minute when none is
    /// requested, capped by the account kind's limit and never below one.
    /// </summary>
    public static SendPace ForAccount(AccountKind kind, int? requestedPerMinute = null)
    {
        var cap = AccountKinds.MessagesPerMinuteCap(kind);
        // Requesting 50 against a cap of 30 gives 30, and a cap of 0 still yields 1.
        var chosen = Math.Min(requestedPerMinute ?? TransportLimits.DefaultMessagesPerMinute, cap);
        return new SendPace
        {
            MessagesPerMinute = Math.Max(1, chosen),
            DailyRecipientLimit = AccountKinds.DailyRecipientCap(kind)
        };
    }

    /// <summary>
    /// Null switches off the per-minute check in PaceRegulator entirely.
    /// </summary>
    public int? MessagesPerMinute { get; init; } = TransportLimits.DefaultMessagesPerMinute;

    public int DailyRecipientLimit { get; init; } = TransportLimits.DailyRecipientLimit;

    /// <summary>
    /// PaceRegulator clamps this to between 1 and 4 parallel sends.
    /// </summary>
    public int MaxParallel { get; init; } = TransportLimits.MaxParallelSends;
}

/// <summary>
/// Shared across all workers so the limit is global, not per-thread. "2 messages per minute per
/// worker" would still exceed the provider's cap with 4 workers, so the window belongs here.
/// </summary>
public sealed class PaceRegulator : IDisposable
{
    private readonly SendPace _pace;
    private readonly ITransportClock _clock;
    /// <summary>
    /// Timestamps stay oldest first because they are only added under _gate, and Trim relies on
    /// that order.
    /// </summary>
    private readonly Queue<DateTimeOffset> _minuteWindow = [];
    private readonly Queue<DateTimeOffset> _dayWindow = [];
    private readonly SemaphoreSlim _concurrency;
    private readonly ConcurrentQueue<string> _notes = new();
    /// <summary>
    /// UTC ticks when the server pause ends, where zero means none. It is read through Interlocked
    /// because ApplyServerBackoff writes it outside _gate.
    /// </summary>
    private long _serverPauseUntilTicks;

    public PaceRegulator(SendPace pace, ITransportClock? clock = null)
    {
        _pace = pace;
        _clock = clock ?? SystemTransportClock.Instance;
        _concurrency = new SemaphoreSlim(Math.Max(1, Math.Min(pace.MaxParallel, TransportLimits.MaxParallelSends)));
    }

    public int RecipientsToday
    {
        // Reflects the last trim in AcquireAsync, so it can include sends older than 24 hours.
        get { lock (_dayWindow) { return _dayWindow.Count; } }
    }

    /// <summary>Human-readable pacing decisions for the run log, such as "throttled by service, pausing 40s".</summary>
    public IReadOnlyCollection<string> Notes => _notes.ToArray();

    /// <summary>
    /// Honour a throttle from the server. The pause is global - every worker stops, so a provider
    /// that said "slow down" is not answered by four more workers starting immediately.
    /// A shorter pause never replaces a longer one already in effect.
    /// </summary>
    public void ApplyServerBackoff(TimeSpan retryAfter)
    {
        if (retryAfter <= TimeSpan.Zero)
        {
            return;
        }

        var until = (_clock.UtcNow + retryAfter).UtcTicks;
        // If another thread changes the value between the read and the exchange, the loop rereads.
        // A 10s backoff arriving while 40s remain leaves the pause unchanged.
        while (true)
        {
            var current = Interlocked.Read(ref _serverPauseUntilTicks);
            if (until <= current || Interlocked.CompareExchange(ref _serverPauseUntilTicks, until, current) == current)
            {
                break;
            }
        }

        // The note is logged even when an existing longer pause was kept.
        _notes.Enqueue($"throttled by service, pausing {retryAfter.TotalSeconds:F0}s");
    }

    /// <summary>
    /// Wait until one more message may be sent, then claim a concurrency slot. Callers must
    /// dispose the returned slot when the message is finished.
    /// </summary>
    public async Task<IDisposable> AcquireAsync(CancellationToken cancellationToken = default)
    {
        while (true)
        {
            TimeSpan wait;
            // _gate makes check-and-record atomic, so two workers cannot both take the last minute
            // slot.
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var now = _clock.UtcNow;
                Trim(_minuteWindow, now, TimeSpan.FromMinutes(1));
                Trim(_dayWindow, now, TimeSpan.FromHours(24));

                // Each acquire adds one entry, and reaching the limit throws instead of waiting.
                if (_dayWindow.Count >= _pace.DailyRecipientLimit)
                {
                    throw new TransportException(TransportErrorCodes.DailyLimit, $"Daily limit reached: {_pace.DailyRecipientLimit} in the last 24 hours.");
                }

                wait = TimeSpan.Zero;
                var serverPause = new DateTimeOffset(Interlocked.Read(ref _serverPauseUntilTicks), TimeSpan.Zero);
                if (serverPause > now)
                {
                    wait = serverPause - now;
                }

                // The wait is the longer of the server pause and the time until the oldest minute
                // entry ages out: with a limit of 20, the oldest entry at 12:00:10 and now at
                // 12:00:50, free is 20s.
                if (_pace.MessagesPerMinute is { } perMinute && _minuteWindow.Count >= perMinute)
                {
                    var free = _minuteWindow.Peek() + TimeSpan.FromMinutes(1) - now;
                    if (free > wait)
                    {
                        wait = free;
                    }
                }

                if (wait <= TimeSpan.Zero)
                {
                    _minuteWindow.Enqueue(now);
                    _dayWindow.Enqueue(now);
                }
            }
            finally
            {
                // Released before any delay. Afterwards the loop recomputes everything, since the
                // windows or the pause may have changed.
                _gate.Release();
            }

            if (wait <= TimeSpan.Zero)
            {
                break;
            }

            await _clock.DelayAsync(wait, cancellationToken).ConfigureAwait(false);
        }

        await _concurrency.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Slot(_concurrency);
    }

    private readonly SemaphoreSlim _gate = new(1, 1);

    private static void Trim(Queue<DateTimeOffset> window, DateTimeOffset now, TimeSpan span)
    {
        // An entry exactly span old is removed, so a send at 12:00:00 stops counting at 12:01:00.
        while (window.Count > 0 && now - window.Peek() >= span)
        {
            window.Dequeue();
        }
    }

    public void Dispose()
    {
        _concurrency.Dispose();
        _gate.Dispose();
    }

    private sealed class Slot : IDisposable
    {
        private SemaphoreSlim? _semaphore;
        private int _released;

        public Slot(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        public void Dispose()
        {
            // Releases once even if Dispose is called repeatedly or concurrently.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                _semaphore?.Release();
            }
        }
    }
}

public sealed class TransportException(string code, string message, Exception? inner = null) : Exception(message, inner)
{
    /// <summary>
    /// Machine-readable reason, such as DAILY_LIMIT.
    /// </summary>
    public string Code { get; } = code;

    public string? Detail { get; init; }

    public string? HelpUrl { get; init; }

    public TimeSpan? RetryAfter { get; init; }
}
