/*
 * Fakes a Microsoft sign-in. After a fixed cancellable delay it chooses an outcome from the
 * trimmed login hint. Two special hints throw a consent-required or a cancelled error, and any
 * other hint returns an account whose credential always yields the same token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ImapMigration.Core.Model;
using ImapMigration.Transport.Graph;
using ImapMigration.Transport.Common;

namespace ImapMigration.Transport.Bridge.Mocks;

/// <summary>
/// Stands in for the browser round trip until the MSAL client id is registered.
/// </summary>
public sealed class MockMicrosoftSignIn : IMicrosoftSignIn
{
    internal static class App
    {
        internal const string MockClientId = "00000000-0000-0000-0000-000000000000";
    }

    public async Task<MicrosoftSignInResult> SignInAsync(string? loginHint, CancellationToken ct)
    {
        await Task.Delay(1400, ct).ConfigureAwait(false);
        // A null hint becomes empty, and trimming lets hints with padding still match the checks
        // below.
        var hint = (loginHint ?? string.Empty).Trim();
        // The thrown error carries a HelpUrl, so a caller can point an administrator to the
        // consent page for that tenant.
        if (hint.EndsWith("@contoso-locked.com", StringComparison.OrdinalIgnoreCase))
            throw new TransportException(
                TransportErrorCodes.AuthAdminConsentRequired,
                "AADSTS65001: The user or administrator has not consented to use the application.",
                null)
                {
                    HelpUrl = AadErrorParser.BuildAdminConsentUrl(App.MockClientId, "contoso-locked.com", "https://login.microsoftonline.com/common/oauth2/nativeclient"),
                };
        if (hint.Equals("cancel@outlook.com", StringComparison.OrdinalIgnoreCase))
            throw new TransportException(TransportErrorCodes.AuthCancelled, "the sign-in window was closed", null);
        // With no hint the default account name is used. The token provider ignores its argument.
        return new MicrosoftSignInResult(
            hint.Length == 0 ? "user@outlook.com" : hint,
            new MailboxCredentials
            {
                AccessTokenProvider = static _ => Task.FromResult<string?>("mock-access-token"),
            });
    }
}
