/*
 * Turns a failed IMAP check into an ImapFailureCode, which is a stable code string plus a short
 * English message. Classify first passes through codes already carried by a TransportException. It
 * then searches the server text and the whole exception chain with FromServerText. It picks a code
 * from the timeout flag, any socket error, the check stage and the certificate observation. Tidy
 * flattens raw server output to one bounded line for display and decodes base64 continuation lines
 * that hold JSON.
 */
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ImapMigration.Core.Model;
using ImapMigration.Transport.Common;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;

namespace ImapMigration.Transport.Connection;

/// <summary>
/// Result of Classify: a stable code such as CERT_INVALID and a short English message.
/// </summary>
public readonly record struct ImapFailureCode(string Code, string Message);

public static partial class ImapErrorClassifier
{
    /// <summary>
    /// The trailing word boundary rejects longer numbers: AADSTS650011 does not match, but
    /// AADSTS65001 followed by a colon does.
    /// </summary>
    [GeneratedRegex(@"AADSTS(65001|90094|90099)\b", RegexOptions.CultureInvariant)]
    private static partial Regex AdminConsentAadsts();

    /// <summary>
    /// Maps text the server itself produced onto a stable code. Used to recover what happened when the
    /// client library could not classify it, and to override the client's guess when the server's own
    /// words are unambiguous. Returns null when nothing in the text is recognised.
    /// </summary>
    public static string? FromServerText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Groups are tried top to bottom and the first match wins: text containing both an app
        // password phrase and "authentication failed" yields AUTH_APP_PASSWORD_REQUIRED.
        if (Has(text, "application-specific password") ||
            Has(text, "application specific password") ||
            Has(text, "app-specific password") ||
            Has(text, "app password required") ||
            Has(text, "support.google.com/accounts/answer/185833"))
        {
            return TransportErrorCodes.AuthAppPasswordRequired;
        }

        if (AdminConsentAadsts().IsMatch(text))
        {
            return TransportErrorCodes.AuthAdminConsentRequired;
        }

        if (Has(text, "not enabled for imap") ||
            Has(text, "imap access is disabled") ||
            Has(text, "imap is disabled") ||
            Has(text, "imap access disabled") ||
            Has(text, "authenticated but not connected"))
        {
            return TransportErrorCodes.ImapDisabled;
        }

        if (Has(text, "[PRIVACYREQUIRED]") ||
            Has(text, "plaintext authentication disallowed") ||
            Has(text, "plaintext authentication not allowed") ||
            Has(text, "LOGINDISABLED"))
        {
            return TransportErrorCodes.TlsFailed;
        }

        if (Has(text, "[THROTTLED]") ||
            Has(text, "[LIMIT]") ||
            Has(text, "too many simultaneous") ||
            Has(text, "too many connections") ||
            Has(text, "too many login"))
        {
            return TransportErrorCodes.Throttled;
        }

        // Generic sign-in failure is tested last, so any more specific group above takes
        // precedence.
        if (Has(text, "[AUTHENTICATIONFAILED]") ||
            Has(text, "[AUTHORIZATIONFAILED]") ||
            Has(text, "invalid credentials") ||
            Has(text, "authenticate failed") ||
            Has(text, "authentication failed") ||
            Has(text, "login failed"))
        {
            return TransportErrorCodes.AuthFailed;
        }

        return null;
    }

    /// <summary>
    /// Maps a connection failure to a stable code plus a short English description.
    /// </summary>
    public static ImapFailureCode Classify(CheckStage stage, SecurityMode security, Exception error, bool timedOut, CertificateObservation? certificate, string? serverText)
    {
        ArgumentNullException.ThrowIfNull(error);

        // Codes already assigned by a TransportException pass through unchanged, ahead of even the
        // timeout rules.
        if (error is TransportException coded)
        {
            return new(coded.Code, coded.Message);
        }

        // A null serverText concatenates as empty, so one search covers the server reply and every
        // message in the exception chain.
        var fromText = FromServerText(serverText + " " + ErrorText(error));

        // On timeout the stage alone picks the code; server text only matters for stages other
        // than Dns, Connect and Tls, with CONNECT_FAILED as the fallback.
        if (timedOut)
        {
            return stage switch
            {
                CheckStage.Dns => new(TransportErrorCodes.DnsFailed, "Server name lookup timed out."),
                CheckStage.Connect => new(TransportErrorCodes.ConnectFailed, "The server did not accept the connection in time: wrong port or a firewall."),
                CheckStage.Tls when security is SecurityMode.SslTls => new(TransportErrorCodes.ServerSilent, "The server accepted the connection but never started the TLS handshake."),
                CheckStage.Tls => new(TransportErrorCodes.TlsFailed, "The server sent no plain-text greeting: this port most likely expects SSL/TLS."),
                _ => new(fromText ?? TransportErrorCodes.ConnectFailed, "The server stopped responding."),
            };
        }

        // Socket errors 11001 to 11004 are name resolution failures.
        var socketError = FindSocketError(error);
        // Name-lookup socket codes mean DNS_FAILED at any stage, and any socket error counts as
        // DNS_FAILED during the Dns stage.
        if (socketError is not null && (socketError.SocketErrorCode is System.Net.Sockets.SocketError.HostNotFound or System.Net.Sockets.SocketError.TryAgain or System.Net.Sockets.SocketError.NoRecovery or System.Net.Sockets.SocketError.NoData || stage == CheckStage.Dns))
        {
            return new(TransportErrorCodes.DnsFailed, $"Server name cannot be resolved ({socketError.SocketErrorCode}).");
        }

        // Other socket errors during connect put their code in the message, for example
        // ConnectionRefused.
        if (socketError is not null && stage == CheckStage.Connect)
        {
            return new(TransportErrorCodes.ConnectFailed, $"Cannot connect to the server ({socketError.SocketErrorCode}).");
        }

        // Without a matching socket error the stage decides; Dns and Connect always return
        // their generic code.
        switch (stage)
        {
            case CheckStage.Dns:
                return new(TransportErrorCodes.DnsFailed, "Server name cannot be resolved.");
            case CheckStage.Connect:
                return new(TransportErrorCodes.ConnectFailed, "Cannot connect to the server.");
            case CheckStage.Tls:
                // A certificate that Validate rejected is reported before anything the server
                // said.
                if (certificate is { Called: true, Accepted: false })
                {
                    return new(TransportErrorCodes.CertificateInvalid, "The server certificate is not valid: " + certificate.Describe());
                }

                // Any recognised code other than AUTH_FAILED is used as is; an AUTH_FAILED match
                // falls through to the exception-type checks.
                if (fromText is not null and not TransportErrorCodes.AuthFailed)
                {
                    return new(fromText, "The server refused the connection.");
                }

                if (error is NotSupportedException)
                {
                    return new(TransportErrorCodes.TlsFailed, "The server does not offer STARTTLS on this port.");
                }

                // The message depends on the security mode: with Ssl it suggests the port expects
                // STARTTLS or plain text, otherwise it names the handshake after STARTTLS.
                if (error is SslHandshakeException or System.Security.Authentication.AuthenticationException)
                {
                    return new(TransportErrorCodes.TlsFailed, security is SecurityMode.SslTls ? "SSL/TLS handshake failed: this port most likely expects STARTTLS or no encryption." : "SSL/TLS handshake failed after STARTTLS.");
                }

                // A certificate the handshake accepted, or a POP3, SMTP, HTTP or SSH banner, means the
                // server on this port is not an IMAP server.
                if (certificate is { Called: true, Accepted: true } || LooksLikeForeignGreeting(serverText))
                {
                    return new(TransportErrorCodes.ConnectFailed, "The server on this port does not speak IMAP.");
                }

                return new(TransportErrorCodes.TlsFailed, security is SecurityMode.SslTls ? "The connection broke during the SSL/TLS handshake." : "The server closed the connection: this port most likely expects SSL/TLS.");
            case CheckStage.Capability:
                // Server text wins; otherwise connection-type exceptions give CONNECT_FAILED and
                // anything else gives UNKNOWN.
                return new(fromText ?? (error is IOException or ImapProtocolException ? TransportErrorCodes.ConnectFailed : TransportErrorCodes.Unknown), "The server did not report its capabilities.");
            case CheckStage.Login:
                // Recognised server text, including AUTH_FAILED, takes precedence over the
                // exception type.
                if (fromText is not null)
                {
                    return new(fromText, "Sign-in refused by the server.");
                }

                return error switch
                {
                    NotSupportedException => new(TransportErrorCodes.AuthFailed, "The server offers no sign-in method this program supports."),
                    IOException or ImapProtocolException or ServiceNotConnectedException => new(TransportErrorCodes.ConnectFailed, "The connection broke during sign-in."),
                    _ => new(TransportErrorCodes.AuthFailed, "Sign-in refused by the server."),
                };
            // Any stage not handled above is treated as folder listing, with the same text-first
            // order as sign-in.
            default:
                if (fromText is not null)
                {
                    return new(fromText, "The server refused to list folders.");
                }

                return error is IOException or ImapProtocolException or ServiceNotConnectedException ? new(TransportErrorCodes.ConnectFailed, "The connection broke while listing folders.") : new(TransportErrorCodes.Unknown, "The server refused to list folders.");
        }
    }

    /// <summary>
    /// Trims multi-line server text to one readable line and decodes base64 continuation lines that
    /// carry a JSON document.
    /// </summary>
    public static string? Tidy(string? raw, int maximumLength = 600)
    {
        // Blank or null input gives null, not an empty string.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var lines = new List<string>();
        // RemoveEmptyEntries drops empty lines but not whitespace-only ones, which the trim check
        // below skips.
        foreach (var line in raw.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            // Only lines that start with a plus sign and a space are candidates for decoding;
            // other lines are kept trimmed.
            lines.Add(trimmed.StartsWith("+ ", StringComparison.Ordinal) ? DecodeContinuation(trimmed) : trimmed);
        }

        var joined = string.Join(" | ", lines);
        // For example, raw lines "a1 NO fail", a blank line and "+ abc" yield "a1 NO fail | +
        // abc", and the short continuation is left undecoded. Past maximumLength the text is cut and
        // three dots are added, so the result can reach maximumLength plus three characters.
        return joined.Length <= maximumLength ? joined : joined[..maximumLength] + "...";
    }

    /// <summary>
    /// Collects each exception's message from outermost to innermost, plus the response text of any
    /// ImapCommandException, each followed by a space.
    /// </summary>
    internal static string ErrorText(Exception error)
    {
        var text = new StringBuilder();
        for (var current = error; current is not null; current = current.InnerException)
        {
            _ = text.Append(current.Message).Append(' ');
            if (current is ImapCommandException command && !string.IsNullOrEmpty(command.ResponseText))
            {
                _ = text.Append(command.ResponseText).Append(' ');
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// Returns the first SocketException in the inner-exception chain, searching outermost first,
    /// or null if there is none.
    /// </summary>
    private static System.Net.Sockets.SocketException? FindSocketError(Exception error)
    {
        for (var current = error; current is not null; current = current.InnerException)
        {
            if (current is System.Net.Sockets.SocketException socket)
            {
                return socket;
            }
        }

        return null;
    }

    /// <summary>
    /// A banner that is not IMAP.
    /// </summary>
    private static bool LooksLikeForeignGreeting(string? serverText)
    {
        if (string.IsNullOrWhiteSpace(serverText))
        {
            return false;
        }

        // Prefixes are matched ordinally and case-sensitively after leading whitespace is dropped.
        var text = serverText.TrimStart();
        return text.StartsWith("+OK", StringComparison.Ordinal)
            || text.StartsWith("220", StringComparison.Ordinal)
            || text.StartsWith("HTTP/", StringComparison.Ordinal)
            || text.StartsWith("SSH-", StringComparison.Ordinal);
    }

    /// <summary>
    /// Decodes a base64 continuation line when it holds a JSON document; otherwise returns it unchanged.
    /// </summary>
    private static string DecodeContinuation(string line)
    {
        var body = line["+ ".Length..].Trim();
        // Bodies under eight characters are returned unchanged, with no attempt to decode them.
        if (body.Length < 8)
        {
            return line;
        }

        try
        {
            // Invalid base64 throws FormatException and non-JSON text throws JsonException; both
            // return the original line.
            var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(body));
            // Parsed only to prove the decoded text is JSON; the document is disposed and the
            // decoded string is returned.
            using var json = JsonDocument.Parse(decoded);
            return "+ " + decoded;
        }
        catch (FormatException)
        {
            return line;
        }
        catch (JsonException)
        {
            return line;
        }
    }

    /// <summary>
    /// Ordinal case-insensitive containment, so "[throttled]" matches "[THROTTLED]".
    /// </summary>
    private static bool Has(string text, string marker) => text.Contains(marker, StringComparison.OrdinalIgnoreCase);
}
