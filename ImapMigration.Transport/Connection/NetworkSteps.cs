/*
 * Resolves a mailbox server's name to addresses and opens a TCP socket to the first address that
 * accepts. These are the first two stages of the connection check. ResolveAsync produces the
 * ordered address list that ConnectAsync walks. Both run their network call through RunStageAsync,
 * which gives each stage its own timeout linked to the caller's token and turns failures into a
 * StageFailureException carrying the stage, a classified code and a raw detail text. Caller
 * cancellation comes out as OperationCanceledException and is never classified.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using ImapMigration.Core.Model;
using ImapMigration.Transport.Common;

namespace ImapMigration.Transport.Connection;

/// <summary>Stages 1–2 of the ladder: resolving the name and reaching a port.</summary>
internal static class NetworkSteps
{
    /// <summary>Stage 1. A literal address is accepted without a DNS query; names
    /// are ordered IPv4-first and only usable address families are kept.</summary>
    public static async Task<(IPAddress[] Addresses, string Detail)> ResolveAsync(
        MailboxEndpoint endpoint, ConnectionOptions options, CancellationToken ct)
    {
        // A null host becomes empty and surrounding whitespace is dropped, so a name of only
        // spaces fails here with DNS_FAILED instead of reaching the resolver.
        var host = endpoint.Host?.Trim() ?? string.Empty;
        if (host.Length == 0)
            throw new StageFailureException(CheckStage.Dns, TransportErrorCodes.DnsFailed,
                "Server name is empty.", null);

        if (IPAddress.TryParse(host, out var literal))
            return ([literal], $"{host} is an IP address");

        // The resolver comes from the options rather than being called directly. The raw text
        // tells a DNS timeout, given in whole seconds, apart from a socket error formatted by
        // SocketDetail.
        var all = await RunStageAsync(
            CheckStage.Dns, endpoint.Security, options.DnsTimeout,
            token => options.Resolve(host, token),
            (error, timedOut) => timedOut
                ? $"{host}: no DNS answer in {options.DnsTimeout.TotalSeconds:0} s"
                : $"{host}: {SocketDetail(error)}",
            ct).ConfigureAwait(false);

        // Families other than IPv4 and IPv6 are dropped, and OrderBy is stable. For example [v6a,
        // v4a, v6b, v4b] becomes [v4a, v4b, v6a, v6b], keeping the resolver's order within each
        // family.
        var ordered = all
            .Where(a => a.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
            .OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
            .ToArray();
        if (ordered.Length == 0)
            throw new StageFailureException(CheckStage.Dns, TransportErrorCodes.DnsFailed,
                "Server name has no IP address.", $"{host}: no A/AAAA records");

        return (ordered, $"{host} -> " + string.Join(", ", ordered.Select(a => a.ToString())));
    }

    /// <summary>Stage 2. Addresses are tried in order; the first that answers
    /// wins. Every failed socket is disposed and its raw error kept.</summary>
    public static async Task<(Socket Socket, string Detail)> ConnectAsync(
        MailboxEndpoint endpoint, IPAddress[] addresses, ConnectionOptions options,
        CancellationToken ct)
    {
        // Checked before any socket is created, so 0, negative ports and anything from 65536 up
        // never reach the network.
        if (endpoint.Port is <= 0 or > 65535)
            throw new StageFailureException(CheckStage.Connect, TransportErrorCodes.ConnectFailed,
                "Port must be between 1 and 65535.", $"port {endpoint.Port}");

        StageFailureException? last = null;
        var lastRaw = string.Empty;
        foreach (var address in addresses)
        {
            // NoDelay turns off Nagle batching so short command lines are sent at once.
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            { NoDelay = true };
            var target = new IPEndPoint(address, endpoint.Port);
            try
            {
                await RunStageAsync(
                    CheckStage.Connect, endpoint.Security, options.ConnectTimeout,
                    async token =>
                    {
                        await socket.ConnectAsync(target, token).ConfigureAwait(false);
                        return true;
                    },
                    (error, timedOut) => timedOut
                        ? $"{target}: no answer in {options.ConnectTimeout.TotalSeconds:0} s"
                        : $"{target}: {SocketDetail(error)}",
                    ct).ConfigureAwait(false);
                // The socket is returned undisposed, and from here the caller owns it.
                return (socket, $"TCP connected to {target}");
            }
            catch (StageFailureException error)
            {
                // A stage failure only moves on to the next address. The last failure is the one
                // rethrown if every address fails.
                socket.Dispose();
                last = error;
                lastRaw = error.RawServerResponse ?? string.Empty;
            }
            catch
            {
                // Any other exception, such as caller cancellation, ends the loop at once after
                // the socket is released.
                socket.Dispose();
                throw;
            }
        }
        // With an empty address array the loop never runs and last stays null, so a generic
        // CONNECT_FAILED with an empty raw detail is thrown.
        throw last ?? new StageFailureException(
            CheckStage.Connect, TransportErrorCodes.ConnectFailed, "Cannot connect to the server.", lastRaw);
    }

    /// <summary>Bounds one stage by its own timeout and turns failures into
    /// typed <see cref="StageFailureException"/> values for that stage.</summary>
    public static async Task<T> RunStageAsync<T>(
        CheckStage stage, SecurityMode security, TimeSpan timeout,
        Func<CancellationToken, Task<T>> operation,
        Func<Exception, bool, string> rawOnError,
        CancellationToken ct,
        Action? onTimeout = null,
        CertificateObservation? certificate = null,
        Func<string?>? serverText = null)
    {
        // The linked source fires on caller cancellation or on the stage timeout; stageState and
        // the caller token tell the two apart.
        using var stageSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var stageState = 0; // 0 running, 1 finished, 2 timed out
        using var registration = stageSource.Token.Register(() =>
        {
            // The callback also runs when the caller cancels, so that case is excluded here. The
            // compare-exchange lets only one of finish and timeout win, so onTimeout runs at most
            // once and can abort I/O that ignores the token.
            if (!ct.IsCancellationRequested && Interlocked.CompareExchange(ref stageState, 2, 0) == 0)
                onTimeout?.Invoke();
        });
        stageSource.CancelAfter(timeout);

        try
        {
            var result = await operation(stageSource.Token).ConfigureAwait(false);
            // An operation that ignored the token can still finish after the timeout fired; its
            // result is then discarded and it is reported as a timeout.
            if (Interlocked.CompareExchange(ref stageState, 1, 0) == 2)
                throw new TimeoutException("Stage timed out.");
            return result;
        }
        catch (StageFailureException)
        {
            // Typed failures raised inside the operation pass through unchanged, keeping their own
            // stage and code.
            throw;
        }
        catch (Exception error)
        {
            if (ct.IsCancellationRequested)
                throw new OperationCanceledException("Cancelled by the caller.", error, ct);

            // Counted as a timeout when it is an explicit TimeoutException, when the stage source
            // has fired and the error is a cancellation or the kind of I/O, disposal or socket
            // error an aborted socket operation raises, or when the timeout flag is set.
            var timedOut = error is TimeoutException
                || stageSource.IsCancellationRequested
                    && error is OperationCanceledException or IOException
                        or ObjectDisposedException or SocketException
                || Volatile.Read(ref stageState) == 2;
            // Gives the classifier whatever the server had sent before the failure.
            var serverLine = serverText?.Invoke();
            var failure = ImapErrorClassifier.Classify(stage, security, error, timedOut, certificate, serverLine);
            throw new StageFailureException(stage, failure.Code, failure.Message,
                rawOnError(error, timedOut), error);
        }
    }

    /// <summary>
    /// Walks the inner-exception chain for the first SocketException so a wrapped socket error
    /// still shows its numeric and named code. Without one, the outermost exception's type and
    /// message are used.
    /// </summary>
    internal static string SocketDetail(Exception error)
    {
        for (var current = error; current is not null; current = current.InnerException)
        {
            if (current is SocketException socketError)
                return $"SocketException {(int)socketError.SocketErrorCode} {socketError.SocketErrorCode}: {socketError.Message}";
        }
        return error.GetType().Name + ": " + error.Message;
    }
}
