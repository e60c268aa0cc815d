/*
 * Holds the source and target MailKit clients plus a raw target channel, and opens, probes and
 * replaces them through the injected connector using the endpoints and credentials fixed at
 * construction. ConnectSourceAsync and ConnectAllAsync open only what is missing or dead, the
 * Ensure methods probe with NOOP and swap dead connections, and ReconnectAsync drops everything
 * before connecting again. IsTransient decides which exceptions count as a recoverable blip for
 * these swaps. Because any of these calls may replace Source, Target or Raw, callers read the
 * properties again afterwards.
 */
using System.Net.Sockets;
using ImapMigration.Core.Journal;
using ImapMigration.Core.Model;
using ImapMigration.Transport.Common;
using ImapMigration.Transport.Contracts;
using MailKit;
using MailKit.Net.Imap;

namespace ImapMigration.Transport.Migration;

/// <summary>
/// The migration worker's connection pair: a MailKit source (read side) and a MailKit target
/// (write side), plus the lazily-opened raw target channel used for append and metadata. Reconnects
/// substitute only the clients — callers re-acquire what they need from the live pair on each attempt.
/// </summary>
internal sealed class ImapSession : IAsyncDisposable
{
    /// <summary>A raw channel unused this long gets a NOOP probe before the next command (NAT timeouts).</summary>
    public static readonly TimeSpan IdleCheckAfter = TimeSpan.FromMinutes(5);

    private readonly IMailboxConnector _connector;
    private readonly MailboxEndpoint _sourceEndpoint;
    private readonly MailboxEndpoint _targetEndpoint;
    private readonly MailboxCredentials _sourceCredentials;
    private readonly MailboxCredentials _targetCredentials;
    /// <summary>
    /// Time of the last known-good raw exchange, set through MarkRawUsed and compared with
    /// IdleCheckAfter in EnsureRawFreshAsync.
    /// </summary>
    private DateTimeOffset _rawUsedAt = DateTimeOffset.UtcNow;

    public ImapSession(IMailboxConnector connector, MailboxEndpoint source, MailboxCredentials sourceCredentials,
        MailboxEndpoint target, MailboxCredentials targetCredentials)
    {
        _connector = connector;
        _sourceEndpoint = source;
        _targetEndpoint = target;
        _sourceCredentials = sourceCredentials;
        _targetCredentials = targetCredentials;
    }

    public ImapClient? Source { get; private set; }
    public ImapClient? Target { get; private set; }
    public IRawImapChannel? Raw { get; private set; }

    /// <summary>Connects (or reconnects) the read side; called first in every attempt.</summary>
    public async Task ConnectSourceAsync(CancellationToken ct)
    {
        if (Source is { IsConnected: true, IsAuthenticated: true }) return;
        await CloseClientAsync(Source).ConfigureAwait(false);
        // Cleared before connecting so a failed connect leaves Source null rather than pointing at
        // the closed client.
        Source = null;
        Source = await _connector.ConnectAsync(_sourceEndpoint, _sourceCredentials, ct).ConfigureAwait(false);
    }

    /// <summary>Connects/opens whatever the copy loop writes through.</summary>
    public async Task ConnectAllAsync(CancellationToken ct)
    {
        await ConnectSourceAsync(ct).ConfigureAwait(false);
        if (Target is not { IsConnected: true, IsAuthenticated: true })
        {
            await CloseClientAsync(Target).ConfigureAwait(false);
            Target = null;
            Target = await _connector.ConnectAsync(_targetEndpoint, _targetCredentials, ct).ConfigureAwait(false);
        }

        // Only a missing channel is opened here; an existing one is not checked, which is left to
        // EnsureRawFreshAsync.
        if (Raw == null)
        {
            Raw = await _connector.ConnectRawAsync(_targetEndpoint, _targetCredentials, ct).ConfigureAwait(false);
            // A new channel counts as used, so it won't be probed until it idles again.
            MarkRawUsed();
        }
    }

    /// <summary>Drops every connection and opens a fresh pair (the journal's checkpoint vouches for the rest).</summary>
    public async Task ReconnectAsync(CancellationToken ct)
    {
        await DropAsync().ConfigureAwait(false);
        await ConnectAllAsync(ct).ConfigureAwait(false);
    }

    public void MarkRawUsed() => _rawUsedAt = DateTimeOffset.UtcNow;

    /// <summary>
    /// Fails fast on a silently dead raw channel: if it idled too long, NOOP it; on a transient failure,
    /// drop it. A missing raw channel is re-opened.
    /// </summary>
    public async Task EnsureRawFreshAsync(CancellationToken ct)
    {
        IRawImapChannel? raw = Raw;
        // A channel last used 6 minutes ago exceeds the 5-minute limit and is probed; one used 4
        // minutes ago is not.
        if (raw != null && DateTimeOffset.UtcNow - _rawUsedAt > IdleCheckAfter)
        {
            try
            {
                using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 30-second cap raises OperationCanceledException while the caller's token is
                // still live, which IsTransient treats as transient, so a silent channel is
                // dropped and reopened below.
                probeCts.CancelAfter(TimeSpan.FromSeconds(30));

                string tag = raw.NextTag();
                await raw.Stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(tag + " NOOP\r\n"), probeCts.Token)
                    .ConfigureAwait(false);
                // Lines are read until one IsTagged matches this probe's tag; untagged server
                // output in between is skipped.
                while (true)
                {
                    string line = await RawAppendCommand.ReadLineAsync(raw.Stream, probeCts.Token).ConfigureAwait(false);
                    if (RawAppendCommand.IsTagged(line, tag)) break;
                }

                MarkRawUsed();
                return;
            }
            catch (Exception e) when (IsTransient(e, ct))
            {
                // Only transient failures are absorbed; the drop leaves Raw null so the block
                // below opens a new channel, while other errors propagate.
                await DropRawAsync().ConfigureAwait(false);
            }
        }

        if (Raw == null)
        {
            Raw = await _connector.ConnectRawAsync(_targetEndpoint, _targetCredentials, ct).ConfigureAwait(false);
            MarkRawUsed();
        }
    }

    /// <summary>
    /// Fails fast on dead MailKit clients before a batch of commands: a no-op on healthy ones, a
    /// silent reconnect (same endpoint/credentials) on dead ones.
    /// </summary>
    public async Task EnsureClientsFreshAsync(CancellationToken ct)
    {
        // Source is refreshed before Target; if the Source reconnect throws, Target is left as it
        // was.
        Source = await FreshAsync(Source, _sourceEndpoint, _sourceCredentials, ct).ConfigureAwait(false);
        Target = await FreshAsync(Target, _targetEndpoint, _targetCredentials, ct).ConfigureAwait(false);
    }

    private async Task<ImapClient> FreshAsync(ImapClient? client, MailboxEndpoint endpoint,
        MailboxCredentials credentials, CancellationToken ct)
    {
        // A live client is kept if NOOP succeeds; a transient NOOP failure disposes it and falls
        // through to a reconnect, any other failure propagates.
        if (client is { IsConnected: true, IsAuthenticated: true })
        {
            try
            {
                await client.NoOpAsync(ct).ConfigureAwait(false);
                return client;
            }
            catch (Exception e) when (IsTransient(e, ct))
            {
                DisposeQuietly(client);
            }
        }
        else
        {
            // A null, disconnected or unauthenticated client is disposed without a LOGOUT and
            // replaced.
            DisposeQuietly(client);
        }

        return await _connector.ConnectAsync(endpoint, credentials, ct).ConfigureAwait(false);
    }

    public async Task DropRawAsync()
    {
        IRawImapChannel? raw = Raw;
        // Raw is cleared before disposal so it reads null even if disposing throws.
        Raw = null;
        if (raw != null)
        {
            try { await raw.DisposeAsync().ConfigureAwait(false); }
            catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Unlike DisposeAsync, no LOGOUT or disconnect exchange is attempted; the clients are just
    /// disposed.
    /// </summary>
    private async Task DropAsync()
    {
        await DropRawAsync().ConfigureAwait(false);
        ImapClient? source = Source, target = Target;
        Source = Target = null;
        DisposeQuietly(source);
        DisposeQuietly(target);
    }

    public async ValueTask DisposeAsync()
    {
        IRawImapChannel? raw = Raw;
        Raw = null;
        // The raw channel is logged out first, then both clients are closed concurrently.
        if (raw != null) await PoliteLogoutAsync(raw).ConfigureAwait(false);

        ImapClient? source = Source, target = Target;
        Source = Target = null;
        await Task.WhenAll(CloseClientAsync(source), CloseClientAsync(target)).ConfigureAwait(false);
    }

    private static async Task PoliteLogoutAsync(IRawImapChannel raw)
    {
        try
        {
            // LOGOUT gets at most 3 seconds; any failure is ignored and the channel is disposed
            // regardless.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            string tag = raw.NextTag();
            await raw.Stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(tag + " LOGOUT\r\n"), cts.Token)
                .ConfigureAwait(false);
            while (true)
            {
                string line = await RawAppendCommand.ReadLineAsync(raw.Stream, cts.Token).ConfigureAwait(false);
                if (RawAppendCommand.IsTagged(line, tag)) break;
            }
        }
        catch { /* best effort */ }
        try { await raw.DisposeAsync().ConfigureAwait(false); }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Lets MailboxBrowser close its own client the same way the session does.
    /// </summary>
    internal static async Task QuietCloseAsync(ImapClient? client) => await CloseClientAsync(client).ConfigureAwait(false);

    private static async Task CloseClientAsync(ImapClient? client)
    {
        if (client == null) return;
        try
        {
            if (client.IsConnected)
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                // quit: true sends LOGOUT before closing; the finally disposes the client even if
                // this times out or throws.
                await client.DisconnectAsync(quit: true, cts.Token).ConfigureAwait(false);
            }
        }
        catch { /* best effort */ }
        finally { client.Dispose(); }
    }

    private static void DisposeQuietly(ImapClient? client)
    {
        try { client?.Dispose(); }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Retryable = a mid-run connection/server blip. Credential/policy failures (<c>AUTH_FAILED</c>,
    /// <c>AUTH_ADMIN_CONSENT_REQUIRED</c>, …) and anything in the local journal are never retried.
    /// </summary>
    public static bool IsTransient(Exception error, CancellationToken userToken)
    {
        // Failures writing the local journal are never retried.
        if (error is JournalWriteException) return false;
        // Cancellation is transient only when it didn't come from the caller's token, as with the
        // internal probe timeout.
        if (error is OperationCanceledException) return !userToken.IsCancellationRequested;

        // Only these connector codes are retried; any other TransportException code returns false.
        if (error is TransportException te) return te.Code is TransportErrorCodes.ConnectFailed or TransportErrorCodes.DnsFailed or TransportErrorCodes.TlsFailed
            or TransportErrorCodes.ServerSilent or TransportErrorCodes.ConnectionLost;

        if (error is IOException or ImapProtocolException or ServiceNotConnectedException or SocketException
            or TimeoutException)
            return true;

        // A command error is transient only as a BAD response whose text mentions BYE.
        if (error is ImapCommandException ice)
            return ice.Response == ImapCommandResponse.Bad
                && ice.ResponseText.Contains("BYE", StringComparison.OrdinalIgnoreCase);

        // Otherwise the inner-exception chain is checked, so a wrapper around an IOException
        // counts as transient.
        return error.InnerException != null && IsTransient(error.InnerException, userToken);
    }
}
