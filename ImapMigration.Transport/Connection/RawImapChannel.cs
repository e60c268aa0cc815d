/*
 * Opens a separate IMAP connection and drives it by hand. OpenAsync reuses NetworkSteps for
 * resolution and TCP connect, then runs one Tls stage that can wrap the stream in TLS, reads the
 * greeting and performs STARTTLS. A separate Auth stage signs in unless the greeting was PREAUTH,
 * using XOAUTH2 with a token from the MailboxConnector or LOGIN with synchronising literals. All
 * reads go through ReadLineAsync, which stops exactly at a line end, so the stream handed out
 * afterwards sits on a command boundary.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ImapMigration.Core.Model;
using ImapMigration.Transport.Auth;
using ImapMigration.Transport.Common;
using ImapMigration.Transport.Contracts;

namespace ImapMigration.Transport.Connection;

/// <summary>
/// A small IMAP command channel on its own socket: it connects, secures the
/// link and signs in without MailKit, then hands out the stream for raw
/// commands tagged by <see cref="NextTag"/>.
/// </summary>
internal sealed class RawImapChannel : IRawImapChannel, IAsyncDisposable
{
    /// <summary>
    /// Upper bound, in bytes, on one server line, so a peer that never sends CRLF cannot grow the
    /// buffer without limit.
    /// </summary>
    private const int MaxLineBytes = 65536;

    private readonly Socket _socket;
    private readonly Stream _stream;
    /// <summary>
    /// Shared by every NextTag call and only changed atomically.
    /// </summary>
    private int _tagCounter;
    /// <summary>
    /// 0 while open and 1 once closed, so CloseAsync does its work only once.
    /// </summary>
    private int _disposed;

    public const string TagPrefix = "R"; // R0001.. so stray lines are recognisable

    private RawImapChannel(Socket socket, Stream stream)
    {
        _socket = socket;
        _stream = stream;
    }

    public Stream Stream => _stream;

    /// <summary>
    /// The first tag is R0001. D4 is only a minimum width, so the ten-thousandth tag is R10000.
    /// </summary>
    public string NextTag() => TagPrefix + Interlocked.Increment(ref _tagCounter)
        .ToString("D4", System.Globalization.CultureInfo.InvariantCulture);

    public static async Task<RawImapChannel> OpenAsync(
        MailboxEndpoint endpoint, MailboxCredentials credentials,
        ConnectionOptions options, MailboxConnector connector, CancellationToken ct)
    {
        var (addresses, _) = await NetworkSteps.ResolveAsync(endpoint, options, ct).ConfigureAwait(false);
        var (socket, _) = await NetworkSteps.ConnectAsync(endpoint, addresses, options, ct).ConfigureAwait(false);
        // The stream does not own the socket, which is disposed separately. This lets the Tls
        // stage's timeout dispose the socket directly.
        Stream stream = new NetworkStream(socket, ownsSocket: false);
        RawImapChannel? channel = null;

        try
        {
            var host = endpoint.Host.Trim();
            // Holds what the certificate validation callback saw, for the failure detail and for
            // classification.
            var certificate = options.NewCertificateObservation();
            // Keeps the greeting for the PREAUTH check after the stage and for failure details.
            var greetingLines = new System.Text.StringBuilder();

            // Greeting and TLS share one HandshakeTimeout, and socket.Dispose is the timeout
            // action that breaks a read or handshake ignoring the token. The stage returns the
            // outermost stream, which replaces the plain one.
            stream = await NetworkSteps.RunStageAsync(
                CheckStage.Tls, endpoint.Security, options.HandshakeTimeout,
                async token =>
                {
                    var current = stream;
                    // Implicit TLS: the handshake comes before any IMAP byte is read.
                    if (endpoint.Security == SecurityMode.SslTls)
                        current = await HandshakeAsync(current, host, certificate, token).ConfigureAwait(false);

                    var greeting = await ReadLineAsync(current, token).ConfigureAwait(false);
                    greetingLines.Append(greeting).Append("\r\n");
                    // A BYE greeting, or any line not starting with "* ", means the server is not
                    // ready for IMAP.
                    if (greeting.StartsWith("* BYE", StringComparison.OrdinalIgnoreCase)
                        || !greeting.StartsWith("* ", StringComparison.Ordinal))
                    {
                        // A code found in the greeting text is kept unless it is absent or
                        // AUTH_FAILED; both of those fall back to CONNECT_FAILED.
                        var greetingCode = ImapErrorClassifier.FromServerText(greeting);
                        throw new StageFailureException(CheckStage.Tls,
                            greetingCode is not null and not TransportErrorCodes.AuthFailed ? greetingCode : TransportErrorCodes.ConnectFailed,
                            "The server did not greet as an IMAP server.",
                            ImapErrorClassifier.Tidy(greeting, 600));
                    }

                    if (endpoint.Security == SecurityMode.StartTls)
                    {
                        // A fixed tag outside the R numbering, so it never collides with NextTag
                        // values.
                        const string StartTlsTag = "S0";
                        await WriteAsync(current, StartTlsTag + " STARTTLS\r\n", token).ConfigureAwait(false);
                        var reply = await ReadUntilTaggedAsync(current, StartTlsTag, token).ConfigureAwait(false);
                        // The last line read is the tagged reply; anything other than "S0 OK"
                        // counts as a refusal.
                        if (!IsTaggedOk(reply[^1], StartTlsTag))
                            throw new StageFailureException(CheckStage.Tls, TransportErrorCodes.TlsFailed,
                                "The server refused STARTTLS.",
                                ImapErrorClassifier.Tidy(string.Join("\r\n", reply), 600));
                        // The same plain stream is upgraded in place after the OK.
                        current = await HandshakeAsync(current, host, certificate, token).ConfigureAwait(false);
                    }
                    return current;
                },
                (error, timedOut) =>
                {
                    // Prefers the greeting text. Without one it uses the certificate description
                    // if the validation callback ran, otherwise a no-data note on timeout or the
                    // innermost error message.
                    var detail = ImapErrorClassifier.Tidy(greetingLines.ToString(), 600);
                    if (detail is null)
                        detail = certificate.Called
                            ? certificate.Describe()
                            : timedOut
                                ? "no data from the server"
                                : MailboxConnector.Innermost(error);
                    return detail;
                },
                ct,
                onTimeout: socket.Dispose,
                certificate: certificate,
                serverText: () => greetingLines.ToString()).ConfigureAwait(false);

            // From here the channel owns socket and stream, so a failed sign-in closes everything
            // through CloseAsync.
            channel = new RawImapChannel(socket, stream);
            // A PREAUTH greeting means the server already treats the session as signed in, so
            // LOGIN is skipped.
            if (!greetingLines.ToString().StartsWith("* PREAUTH", StringComparison.OrdinalIgnoreCase))
            {
                var loginLines = new System.Text.StringBuilder();
                // Sign-in has its own CommandTimeout. The collected login lines serve both as the
                // raw detail and as the text the classifier inspects.
                await NetworkSteps.RunStageAsync(
                    CheckStage.Login, endpoint.Security, options.CommandTimeout,
                    async token => { await channel.LoginAsync(endpoint, credentials, connector, loginLines, token).ConfigureAwait(false); return true; },
                    (_, _) => ImapErrorClassifier.Tidy(loginLines.ToString(), 600),
                    ct,
                    serverText: () => loginLines.ToString()).ConfigureAwait(false);
            }
            return channel;
        }
        catch
        {
            // Before the channel exists, stream and socket are released directly; the stream may
            // already be an SslStream at this point.
            if (channel is not null)
                await channel.CloseAsync().ConfigureAwait(false);
            else
            {
                await stream.DisposeAsync().ConfigureAwait(false);
                socket.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Every server line read is appended to serverLines, so a refusal is classified from the
    /// server's own text and raised as TransportException.
    /// </summary>
    private async Task LoginAsync(
        MailboxEndpoint endpoint, MailboxCredentials credentials,
        MailboxConnector connector, System.Text.StringBuilder serverLines,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(endpoint.UserName))
            throw new TransportException(TransportErrorCodes.AuthFailed, "User name is empty.");

        if (endpoint.Auth == AuthKind.MicrosoftOAuth)
        {
            // Token acquisition runs inside the Auth stage, so its time counts against
            // CommandTimeout.
            var token = await connector.AcquireMicrosoftTokenAsync(endpoint, credentials, ct).ConfigureAwait(false);
            var tag = NextTag();
            var response = MicrosoftImapAuth.BuildXOAuth2InitialResponse(endpoint.UserName, token);
            await WriteAsync(_stream, tag + " AUTHENTICATE XOAUTH2 " + response + "\r\n", ct).ConfigureAwait(false);

            // A wrong token is answered with a "+" challenge that must be answered before the failure shows.
            // Untagged lines before it are logged and the wait goes on.
            var first = await ReadLineAsync(_stream, ct).ConfigureAwait(false);
            serverLines.Append(first).Append("\r\n");
            while (first.StartsWith('*'))
            {
                first = await ReadLineAsync(_stream, ct).ConfigureAwait(false);
                serverLines.Append(first).Append("\r\n");
            }
            if (first.StartsWith('+'))
            {
                await WriteAsync(_stream, "\r\n", ct).ConfigureAwait(false);
            }
            // If the first line is already tagged, it is the whole reply. Otherwise lines are read
            // up to the tag and logged below, since the first line was appended above.
            var remainder = IsTagged(first, tag)
                ? new List<string> { first }
                : await ReadUntilTaggedAsync(_stream, tag, ct).ConfigureAwait(false);
            if (!IsTagged(first, tag))
                foreach (var line in remainder)
                    serverLines.Append(line).Append("\r\n");
            EnsureOk(remainder[^1], tag, serverLines);
            return;
        }

        if (string.IsNullOrEmpty(credentials.Password))
            throw new TransportException(TransportErrorCodes.AuthFailed, "Password is empty.");

        // Synchronising literals let the user name and password travel without being quoted by us.
        var loginTag = NextTag();
        // Literal headers carry byte counts, not character counts, so "é" counts as 2.
        var user = Encoding.UTF8.GetBytes(endpoint.UserName);
        var pass = Encoding.UTF8.GetBytes(credentials.Password);
        // Sends a header such as "{5}" for the user name "alice"; the literal bytes go out only
        // after the server's "+" continuation.
        await WriteAsync(_stream, $"{loginTag} LOGIN {{{user.Length}}}\r\n", ct).ConfigureAwait(false);
        await ExpectContinuationAsync(loginTag, serverLines, ct).ConfigureAwait(false);
        await _stream.WriteAsync(user, ct).ConfigureAwait(false);
        await WriteAsync(_stream, $" {{{pass.Length}}}\r\n", ct).ConfigureAwait(false);
        await ExpectContinuationAsync(loginTag, serverLines, ct).ConfigureAwait(false);
        await _stream.WriteAsync(pass, ct).ConfigureAwait(false);
        // This CRLF ends the whole LOGIN command after the password literal.
        await WriteAsync(_stream, "\r\n", ct).ConfigureAwait(false);

        var lines = await ReadUntilTaggedAsync(_stream, loginTag, ct).ConfigureAwait(false);
        foreach (var line in lines)
            serverLines.Append(line).Append("\r\n");
        EnsureOk(lines[^1], loginTag, serverLines);
    }

    /// <summary>
    /// Waits for a "+" continuation and logs any untagged lines that arrive before it. A tagged
    /// line ends the wait: a non-OK reply throws through EnsureOk, and an OK reply becomes an
    /// IOException because the literal was never sent.
    /// </summary>
    private async Task ExpectContinuationAsync(string tag, System.Text.StringBuilder serverLines, CancellationToken ct)
    {
        string line;
        do
        {
            line = await ReadLineAsync(_stream, ct).ConfigureAwait(false);
            if (line.StartsWith('+')) return;
            serverLines.Append(line).Append("\r\n");
        }
        while (!IsTagged(line, tag));
        EnsureOk(line, tag, serverLines);
        throw new IOException("Unexpected tagged OK before the literal was sent.");
    }

    /// <summary>
    /// The code is taken from all server lines collected so far and defaults to AUTH_FAILED.
    /// </summary>
    private static void EnsureOk(string tagged, string tag, System.Text.StringBuilder serverLines)
    {
        if (IsTaggedOk(tagged, tag)) return;
        var code = ImapErrorClassifier.FromServerText(serverLines.ToString()) ?? TransportErrorCodes.AuthFailed;
        throw new TransportException(code, "Sign-in refused by the server.");
    }

    private static async Task<Stream> HandshakeAsync(
        Stream inner, string host, CertificateObservation certificate, CancellationToken ct)
    {
        // Disposing the SslStream also disposes the stream beneath it.
        var ssl = new SslStream(inner, leaveInnerStreamOpen: false);
        // Certificate checks go through the observation's callback so it can record what it saw,
        // and revocation is checked online.
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = host,
            RemoteCertificateValidationCallback = certificate.Validate,
            CertificateRevocationCheckMode = X509RevocationMode.Online,
            // The operating system picks between TLS 1.2 and 1.3.
            EnabledSslProtocols = SslProtocols.None,
        }, ct).ConfigureAwait(false);
        return ssl;
    }

    /// <summary>
    /// The trailing space stops tag R0001 from matching a line tagged R00010.
    /// </summary>
    internal static bool IsTagged(string line, string tag) =>
        line.StartsWith(tag + " ", StringComparison.Ordinal);

    /// <summary>
    /// The OK match ignores case, so "R0001 ok" also passes.
    /// </summary>
    internal static bool IsTaggedOk(string line, string tag) =>
        line.StartsWith(tag + " OK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Encodes the text as UTF-8 and writes it in one call.
    /// </summary>
    private static Task WriteAsync(Stream stream, string text, CancellationToken ct) =>
        stream.WriteAsync(Encoding.UTF8.GetBytes(text), ct).AsTask();

    /// <summary>Reads one CRLF-terminated line one byte at a time: the stream is
    /// handed on afterwards and must not be read past a line.</summary>
    internal static async Task<string> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        var bytes = new List<byte>(128);
        var one = new byte[1];
        do
        {
            if (await stream.ReadAsync(one.AsMemory(0, 1), ct).ConfigureAwait(false) <= 0)
                throw new IOException("The server closed the connection.");
            // Only a CR immediately followed by LF ends a line, and the CR is removed. A lone LF
            // stays inside the line.
            if (one[0] == 0x0A && bytes.Count > 0 && bytes[^1] == 0x0D)
            {
                bytes.RemoveAt(bytes.Count - 1);
                return Encoding.UTF8.GetString(bytes.ToArray());
            }
            bytes.Add(one[0]);
        }
        while (bytes.Count <= MaxLineBytes);
        // Reached once more than MaxLineBytes bytes have collected without a line end.
        throw new IOException("Server response line is too long.");
    }

    /// <summary>
    /// Returns every line read, with untagged lines first and the tagged reply last, which is why
    /// callers check [^1].
    /// </summary>
    internal static async Task<List<string>> ReadUntilTaggedAsync(Stream stream, string tag, CancellationToken ct)
    {
        var lines = new List<string>();
        string line;
        do
        {
            line = await ReadLineAsync(stream, ct).ConfigureAwait(false);
            lines.Add(line);
        }
        while (!IsTagged(line, tag));
        return lines;
    }

    public ValueTask DisposeAsync() => new(CloseAsync());

    private async Task CloseAsync()
    {
        // Any call after the first returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Errors while closing the stream are swallowed so the socket is still disposed.
        try { await _stream.DisposeAsync().ConfigureAwait(false); } catch { }
        _socket.Dispose();
    }
}
