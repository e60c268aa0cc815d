/*
 * Runs an IMAP connection through name lookup, TCP connect, TLS, capability report, sign-in and an
 * optional folder list, each stage via NetworkSteps.RunStageAsync or a direct report. CheckAsync
 * drives this pipeline with a reporting callback and turns a StageFailureException into a failed
 * stage plus skipped entries for the rest, while ConnectAsync and ConnectRawAsync reuse it to hand
 * out signed-in sessions and convert failures to TransportException. A ServerTranscript records
 * server traffic so each stage can quote the server's own lines, sliced by marks taken before
 * sign-in and listing. Help links for failures are added by WithHelpUrl, and every failed or
 * finished check ends in QuietDisconnectAsync.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using ImapMigration.Core.Model;
using ImapMigration.Transport.Auth;
using ImapMigration.Transport.Common;
using ImapMigration.Transport.Contracts;
using ImapMigration.Transport.Graph;
using ImapMigration.Transport.Providers;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Microsoft.Identity.Client;

namespace ImapMigration.Transport.Connection;

/// <summary>
/// The full walkthrough behind "Check connection…": DNS → TCP → TLS → CAPABILITY →
/// LOGIN/XOAUTH2 → LIST. Every step is time-boxed and reports its own status; the
/// check stops at the first failure (the later stages cannot run), but a successful
/// check is the whole picture.
/// </summary>
public sealed class MailboxConnector : IMailboxConnector
{
    /// <summary>
    /// The pipeline order used to size the result list and to work out which stages follow a failed
    /// one; it must match the order in which OpenAsync reports stages.
    /// </summary>
    private static readonly CheckStage[] StageOrder =
    {
        CheckStage.Dns, CheckStage.Connect, CheckStage.Tls,
        CheckStage.Capability, CheckStage.Login, CheckStage.ListFolders
    };

    private readonly ConnectionOptions _options;

    /// <summary>
    /// A null options argument gets a default ConnectionOptions instance.
    /// </summary>
    public MailboxConnector(ConnectionOptions? options = null) => _options = options ?? new ConnectionOptions();

    /// <summary>
    /// Opens a full session with folder listing only to prove each stage works; the session is
    /// always closed afterwards, whether the check passes or fails.
    /// </summary>
    public async Task<ConnectionCheckResult> CheckAsync(
        MailboxEndpoint endpoint, MailboxCredentials credentials,
        IProgress<CheckStageResult>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentNullException.ThrowIfNull(credentials);

        // Capacity covers the six stages, the most a single check can report.
        var stages = new List<CheckStageResult>(StageOrder.Length);

        // Each result is both kept for the final ConnectionCheckResult and forwarded live, so the
        // final list has the same order the progress callback saw.
        void Report(CheckStageResult result)
        {
            stages.Add(result);
            progress?.Report(result);
        }

        ImapClient? client = null;
        try
        {
            // Stages report Ok as they pass; reaching the return means every stage, including
            // ListFolders, succeeded.
            client = await OpenAsync(endpoint, credentials, Report, listFolders: true, ct).ConfigureAwait(false);
            return new ConnectionCheckResult(true, stages);
        }
        catch (StageFailureException failure)
        {
            Report(new CheckStageResult(failure.Stage, CheckStatus.Failed, failure.Code, failure.Message, failure.RawServerResponse));
            // Marks every stage after the failed one as skipped: a failure at Tls yields skipped
            // entries for Capability, Login and ListFolders. A stage not in StageOrder skips
            // nothing.
            foreach (var skipped in StageOrder.SkipWhile(s => s != failure.Stage).Skip(1))
            {
                Report(new CheckStageResult(skipped, CheckStatus.Skipped, null, "Skipped.", null));
            }
            return new ConnectionCheckResult(false, stages, failure.Code);
        }
        finally
        {
            // The client is set only when OpenAsync returned, because on failure OpenAsync has
            // already disconnected and disposed it itself.
            if (client is not null)
            {
                await QuietDisconnectAsync(client).ConfigureAwait(false);
            }
        }
    }

    public async Task<ImapClient> ConnectAsync(
        MailboxEndpoint endpoint, MailboxCredentials credentials, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentNullException.ThrowIfNull(credentials);

        try
        {
            // No reporting callback and no folder listing: this session is meant for the caller to
            // keep and use.
            var client = await OpenAsync(endpoint, credentials, report: null, listFolders: false, ct).ConfigureAwait(false);
            // Bulk moves wait for a tagged response; the budget is the engine's, not the
            // interactive check's.
            client.Timeout = (int)_options.EngineClientTimeout.TotalMilliseconds;
            return client;
        }
        catch (StageFailureException failure)
        {
            throw ToTransportException(failure);
        }
    }

    public async Task<IRawImapChannel> ConnectRawAsync(
        MailboxEndpoint endpoint, MailboxCredentials credentials, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentNullException.ThrowIfNull(credentials);

        try
        {
            // The raw channel does its own opening, with this connector passed in, so its stage
            // failures come back here for the same help-link enrichment OpenAsync applies before
            // conversion.
            return await RawImapChannel.OpenAsync(endpoint, credentials, _options, this, ct).ConfigureAwait(false);
        }
        catch (StageFailureException failure)
        {
            throw ToTransportException(WithHelpUrl(failure, endpoint));
        }
    }

    internal TransportException ToTransportException(StageFailureException failure)
    {
        // The server's raw reply is appended only when present: message "Sign-in failed." with
        // reply "A2 NO denied" becomes "Sign-in failed. Server: A2 NO denied".
        var text = string.IsNullOrEmpty(failure.RawServerResponse)
            ? failure.Message
            : $"{failure.Message} Server: {failure.RawServerResponse}";
        // The underlying cause is preferred as the inner exception; without one the stage failure
        // itself is kept, and its help link carries over.
        return new TransportException(failure.Code, text, failure.InnerException ?? failure) { HelpUrl = failure.HelpUrl };
    }

    // ---------------------------------------------------- stages (inside the connection)

    private async Task<ImapClient> OpenAsync(
        MailboxEndpoint endpoint, MailboxCredentials credentials,
        Action<CheckStageResult>? report, bool listFolders, CancellationToken ct)
    {
        // Name lookup and TCP connect run before the try below, so a failure here leaves no client
        // or socket to clean up.
        var (addresses, resolvedVia) = await NetworkSteps.ResolveAsync(endpoint, _options, ct).ConfigureAwait(false);
        report?.Invoke(Ok(CheckStage.Dns, "Server name resolved.", resolvedVia));

        var (socket, remote) = await NetworkSteps.ConnectAsync(endpoint, addresses, _options, ct).ConfigureAwait(false);
        report?.Invoke(Ok(CheckStage.Connect, "Connected.", remote));

        var transcript = new ServerTranscript();
        var certificate = _options.NewCertificateObservation();
        // The transcript is attached as the protocol logger, so everything exchanged from the
        // greeting on is available to later stages by offset.
        var client = new ImapClient(transcript)
        {
            Timeout = (int)_options.CommandTimeout.TotalMilliseconds,
            CheckCertificateRevocation = true,
            ServerCertificateValidationCallback = certificate.Validate
        };

        try
        {
            // Any Security value other than SslTls or StartTls connects with no encryption.
            var host = endpoint.Host.Trim();
            var secure = endpoint.Security switch
            {
                SecurityMode.SslTls => SecureSocketOptions.SslOnConnect,
                SecurityMode.StartTls => SecureSocketOptions.StartTls,
                _ => SecureSocketOptions.None
            };

            // The handshake is bounded by HandshakeTimeout; on timeout the socket is disposed and
            // TlsRaw builds the detail from the certificate and whatever the server sent.
            await NetworkSteps.RunStageAsync(CheckStage.Tls, endpoint.Security, _options.HandshakeTimeout,
                async token =>
                {
                    await client.ConnectAsync(socket, host, endpoint.Port, secure, token).ConfigureAwait(false);
                    return true;
                },
                rawOnError: (error, timedOut) => TlsRaw(transcript, certificate, error, timedOut),
                ct: ct, onTimeout: socket.Dispose, certificate: certificate,
                serverText: () => transcript.Since(0)).ConfigureAwait(false);

            // The greeting is the first transcript line, trimmed to 300 characters, or empty when
            // the server sent nothing.
            var greetingRaw = ImapErrorClassifier.Tidy(FirstLine(transcript.Since(0)), maximumLength: 300) ?? string.Empty;
            // Encrypted connections report the negotiated protocol and combine the certificate
            // description and greeting as "certificate | greeting".
            report?.Invoke(endpoint.Security == SecurityMode.None
                ? Ok(CheckStage.Tls, "Connected without encryption.", greetingRaw)
                : Ok(CheckStage.Tls, $"Encrypted ({client.SslProtocol}).", certificate.Describe() + " | " + greetingRaw));

            // MailKit refreshes CAPABILITY right after the greeting (a tagged CAPABILITY,
            // or a piggy-backed `* OK [CAPABILITY ...]`); Capabilities is done by the time
            // ConnectAsync returns, so this stage is a report, not another round-trip.
            report?.Invoke(Ok(CheckStage.Capability, "Server capabilities received.", CapabilityRaw(client, transcript)));

            // Offset taken before sign-in so the login stage's detail and timeout text show only
            // that exchange, not the greeting or capability lines.
            var loginMark = transcript.Mark;
            await NetworkSteps.RunStageAsync(CheckStage.Login, endpoint.Security, _options.CommandTimeout,
                async token =>
                {
                    await AuthenticateAsync(client, endpoint, credentials, token).ConfigureAwait(false);
                    return true;
                },
                rawOnError: (_, _) => ImapErrorClassifier.Tidy(transcript.Since(loginMark), maximumLength: 600)
                    ?? CapabilityRaw(client, transcript),
                ct: ct, serverText: () => transcript.Since(loginMark)).ConfigureAwait(false);

            // The detail is the server's tagged completion from the sign-in exchange, trimmed to
            // 300 characters.
            report?.Invoke(Ok(CheckStage.Login, "Signed in.",
                ImapErrorClassifier.Tidy(FirstTaggedLine(transcript.Since(loginMark)), maximumLength: 300)));

            if (listFolders)
            {
                // Offset taken before listing so its timeout text quotes only LIST traffic.
                var listMark = transcript.Mark;
                var folders = await NetworkSteps.RunStageAsync(CheckStage.ListFolders, endpoint.Security, _options.CommandTimeout,
                    async token =>
                    {
                        // Lists under the first personal namespace, or, when the server reports
                        // none, under a root with '/' as separator and an empty path.
                        var root = client.PersonalNamespaces.Count > 0 ? client.PersonalNamespaces[0] : new FolderNamespace('/', string.Empty);
                        return await client.GetFoldersAsync(root, cancellationToken: token).ConfigureAwait(false);
                    },
                    rawOnError: (_, _) => ImapErrorClassifier.Tidy(transcript.Since(listMark), maximumLength: 600),
                    ct: ct, serverText: () => transcript.Since(listMark)).ConfigureAwait(false);

                // Only the first 12 names are shown: with 15 folders the detail is "15 folders: "
                // followed by 12 names and ", ...".
                var sample = string.Join(", ", folders.Take(12).Select(f => f.FullName));
                var more = folders.Count > 12 ? ", ..." : string.Empty;
                report?.Invoke(Ok(CheckStage.ListFolders, $"{folders.Count} folders.", $"{folders.Count} folders: {sample}{more}"));
            }

            // The returned session may be used for FETCH/APPEND bodies that carry
            // message content — never log those.
            transcript.Capturing = false;
            return client;
        }
        catch (StageFailureException failure)
        {
            // Any stage failure closes the client and socket before rethrowing, so CheckAsync and
            // ConnectAsync never receive a half-open session.
            await QuietDisconnectAsync(client).ConfigureAwait(false);
            socket.Dispose();
            throw WithHelpUrl(failure, endpoint);
        }
        catch
        {
            // Failures that are not stage failures get the same cleanup and propagate unchanged,
            // with no help link added.
            await QuietDisconnectAsync(client).ConfigureAwait(false);
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Checks run in order: the LOGINDISABLED guard, then Microsoft tokens, then password and
    /// user-name checks, which apply only to password sign-in.
    /// </summary>
    private async Task AuthenticateAsync(ImapClient client, MailboxEndpoint endpoint, MailboxCredentials credentials, CancellationToken ct)
    {
        // A server that advertises LOGINDISABLED without TLS and offers no SASL
        // mechanism gets a clear instruction instead of a failed sign-in.
        if (!client.IsEncrypted && client.Capabilities.HasFlag(ImapCapabilities.LoginDisabled)
            && client.AuthenticationMechanisms.Count == 0)
        {
            // Only a plaintext connection with LOGINDISABLED and an empty SASL list stops here; if
            // any SASL mechanism is offered, sign-in is still attempted.
            throw new TransportException(TransportErrorCodes.TlsFailed,
                "The server refuses sign-in without encryption (LOGINDISABLED): choose SSL/TLS or STARTTLS.", null);
        }

        if (endpoint.Auth == AuthKind.MicrosoftOAuth)
        {
            var accessToken = await AcquireMicrosoftTokenAsync(endpoint, credentials, ct).ConfigureAwait(false);
            await client.AuthenticateAsync(
                new SaslMechanismOAuth2(endpoint.UserName, accessToken), ct).ConfigureAwait(false);
            return;
        }

        // The password is checked before the user name; a whitespace-only password passes this
        // check, while a whitespace-only user name does not.
        if (string.IsNullOrEmpty(credentials.Password))
        {
            throw new TransportException(TransportErrorCodes.AuthFailed, "Password is empty.", null);
        }
        if (string.IsNullOrWhiteSpace(endpoint.UserName))
        {
            throw new TransportException(TransportErrorCodes.AuthFailed, "User name is empty.", null);
        }

        // Prefer SASL PLAIN (RFC 4616) over LOGIN: PLAIN goes in one exchange instead of two.
        var credential = new NetworkCredential(endpoint.UserName, credentials.Password);
        // PLAIN is used only when the server advertised it in its capabilities.
        if (client.AuthenticationMechanisms.Contains("PLAIN"))
        {
            await client.AuthenticateAsync(new SaslMechanismPlain(credential), ct).ConfigureAwait(false);
        }
        else
        {
            // No PLAIN: with the SASL list cleared, MailKit falls back to the LOGIN command.
            client.AuthenticationMechanisms.Clear();
            // Sends the user name and password with the plain LOGIN command.
            await client.AuthenticateAsync(credential, ct).ConfigureAwait(false);
        }
    }

    // -------------------------------------------------------------------- helpers

    internal async Task<string> AcquireMicrosoftTokenAsync(
        MailboxEndpoint endpoint, MailboxCredentials credentials, CancellationToken ct)
    {
        // Both preconditions are checked before the token provider is called, so no sign-in window
        // opens for a missing provider or an empty mailbox address.
        if (credentials.AccessTokenProvider is null)
        {
            throw new TransportException(TransportErrorCodes.AuthFailed, "Not signed in to a Microsoft account.", null);
        }
        if (string.IsNullOrWhiteSpace(endpoint.UserName))
        {
            throw new TransportException(TransportErrorCodes.AuthFailed, "Mailbox address is empty.", null);
        }
        try
        {
            var token = await credentials.AccessTokenProvider(ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
            {
                // This TransportException is not an MSAL exception, so it passes through the catch
                // clauses below unchanged.
                throw new TransportException(TransportErrorCodes.AuthFailed, "Microsoft returned an empty access credential.", null);
            }
            return token;
        }
        // The token request was refused by Microsoft: classify the AAD error.
        catch (MsalServiceException ex)
        {
            // Microsoft's error response is classified with the configured client ID (empty when
            // unset) and a tenant hint taken from the mailbox address.
            throw AadErrorParser.Classify(ex.ResponseBody, ex.Message, _options.MicrosoftClientId ?? string.Empty,
                AadErrorParser.TenantHintFromAddress(endpoint.UserName), ex);
        }
        // The user closed the token window.
        catch (MsalClientException ex) when (ex.ErrorCode is "authentication_canceled" or "user_canceled")
        {
            // Only these two MSAL client error codes count as a cancel; other client errors fall
            // to the generic AUTH_FAILED below.
            throw new TransportException(TransportErrorCodes.AuthCancelled, ex.Message, ex);
        }
        catch (MsalException ex)
        {
            // Every remaining MSAL error becomes AUTH_FAILED with MSAL's message.
            throw new TransportException(TransportErrorCodes.AuthFailed, ex.Message, ex);
        }
    }

    /// <summary>
    /// Picks a help link in order: the failure's own, then one on an inner TransportException, then
    /// a default by failure code; an admin-consent failure with a client ID configured overrides
    /// all of these.
    /// </summary>
    internal StageFailureException WithHelpUrl(StageFailureException failure, MailboxEndpoint endpoint)
    {
        var url = failure.HelpUrl
            ?? (failure.InnerException is TransportException { HelpUrl: { } innerUrl } ? innerUrl : null);
        // App-password failures use the provider's help link or a fixed fallback; consent failures
        // get a link only when a client ID is set.
        url ??= failure.Code switch
        {
            TransportErrorCodes.AuthAppPasswordRequired => ProviderCatalog.ForKind(endpoint.Provider)?.AppPasswordHelpUrl
                  ?? ProviderCatalog.GmailAppPasswordUrl,
            TransportErrorCodes.AuthAdminConsentRequired when !string.IsNullOrWhiteSpace(_options.MicrosoftClientId) =>
                AadErrorParser.BuildAdminConsentUrl(_options.MicrosoftClientId!, AadErrorParser.TenantHintFromAddress(endpoint.UserName)),
            _ => null
        };

        // The consent link always points at the mailbox's own tenant, even when an
        // earlier link came with the failure.
        if (failure.Code == TransportErrorCodes.AuthAdminConsentRequired && !string.IsNullOrWhiteSpace(_options.MicrosoftClientId))
        {
            url = AadErrorParser.BuildAdminConsentUrl(_options.MicrosoftClientId!, AadErrorParser.TenantHintFromAddress(endpoint.UserName));
        }

        // The original exception is reused when the link is unchanged, so repeated calls do not
        // wrap again.
        return url == failure.HelpUrl
            ? failure
            : new StageFailureException(failure.Stage, failure.Code, failure.Message, failure.RawServerResponse, failure.InnerException, url);
    }

    /// <summary>
    /// Never throws: logout errors are swallowed, and the client is disposed in every case,
    /// including when it was never connected.
    /// </summary>
    internal static async Task QuietDisconnectAsync(ImapClient client)
    {
        try
        {
            if (client.IsConnected)
            {
                // LOGOUT waits for the tagged "OK LOGOUT completed" — bounded, because a
                // dead socket must never hang the error path.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                // Sends LOGOUT and closes the connection within three seconds, or gives up on
                // cancellation.
                await client.DisconnectAsync(quit: true, timeout.Token).ConfigureAwait(false);
            }
        }
        catch
        {
            // Best-effort: the connection is already unusable.
        }
        finally
        {
            client.Dispose();
        }
    }

    /// <summary>
    /// Success results never carry an error code.
    /// </summary>
    private static CheckStageResult Ok(CheckStage stage, string message, string? raw) =>
        new(stage, CheckStatus.Ok, null, message, raw);

    /// <summary>
    /// Builds the TLS detail from up to three parts joined by " | ": a timeout with a certificate
    /// seen and nothing received gives "certificate | no data from the server".
    /// </summary>
    internal static string TlsRaw(ServerTranscript transcript, CertificateObservation certificate, Exception? error, bool timedOut)
    {
        var parts = new List<string>();
        // A certificate appears only if the validation callback ran, which shows the handshake got
        // far enough to receive one.
        if (certificate.Called)
        {
            parts.Add(certificate.Describe());
        }
        var redacted = ImapErrorClassifier.Tidy(transcript.Since(0), maximumLength: 300);
        if (redacted is not null)
        {
            parts.Add(redacted);
        }
        else if (timedOut)
        {
            parts.Add("no data from the server");
        }
        // On a non-timeout failure the innermost exception is appended, since its message usually
        // names the real TLS or socket error.
        if (!timedOut)
        {
            parts.Add(Innermost(error));
        }
        return string.Join(" | ", parts);
    }

    internal static string Innermost(Exception? error)
    {
        // Walks the InnerException chain to its last link and formats it as "TypeName: message".
        var inner = error!;
        while (inner.InnerException is not null)
        {
            inner = inner.InnerException;
        }
        return inner.GetType().Name + ": " + inner.Message;
    }

    /// <summary>
    /// Prefers an untagged CAPABILITY line, then a capability code on the greeting, and only then
    /// builds a line from MailKit's parsed flags.
    /// </summary>
    private static string CapabilityRaw(ImapClient client, ServerTranscript transcript)
    {
        // Prefer the server's own line: either the body ("* CAPABILITY ...") or the
        // code piggy-backed on the greeting ("* OK [CAPABILITY ...]" / "[CAPABILITIES ...]").
        var untagged = transcript.LastLineStartingWith("* CAPABILITY", 0);
        if (untagged is not null)
        {
            return ImapErrorClassifier.Tidy(untagged, maximumLength: 600)!;
        }
        var first = FirstLine(transcript.Since(0));
        if (first is not null && first.Contains("[CAPABILITY", StringComparison.OrdinalIgnoreCase))
        {
            return ImapErrorClassifier.Tidy(first, maximumLength: 600)!;
        }
        // The synthesized form reads like "CAPABILITY <flags>; AUTH=PLAIN AUTH=LOGIN".
        return "CAPABILITY " + client.Capabilities + "; AUTH=" + string.Join(" AUTH=", client.AuthenticationMechanisms);
    }

    private static string? FirstLine(string text)
    {
        // Null or empty text yields null, so callers can fall back with ?? or skip a part.
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }
        var end = text.IndexOf('\n');
        // Cuts at the first LF and strips a trailing CR, handling both CRLF and bare LF endings.
        return (end < 0 ? text : text[..end]).TrimEnd('\r');
    }

    /// <summary>For the login stage: the server's tagged completion, e.g. "A2 OK [CAPABILITY ...] Logged in".</summary>
    private static string? FirstTaggedLine(string text) =>
        text.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(line => !line.StartsWith('*') && !line.StartsWith('+'));
}
