/*
 * Signs a user in to a Microsoft account and turns the session into mailbox credentials. Options
 * for the common authority are built once in the constructor. Each SignInAsync call creates a
 * fresh GraphAuthenticator, runs its sign-in with the optional login hint, logs the result kind,
 * and builds the credentials from that same authenticator.
 */
using ImapMigration.Core.Model;
using ImapMigration.Core.Storage;
using ImapMigration.Transport.Auth;
using ImapMigration.Transport.Graph;

namespace ImapMigration.Transport.Bridge;

/// <summary>Runs Microsoft account/work/school sign-in from the WebView2 bridge.</summary>
public sealed class MicrosoftBrowserSignIn : IMicrosoftSignIn
{
    private readonly GraphOptions _options;

    /// <summary>Creates sign-in with the MSAL options for the common authority.</summary>
    public MicrosoftBrowserSignIn(string clientId, bool isPackagedApp = false)
    {
        _options = MicrosoftImapAuth.CreateOptions(clientId, isPackagedApp, "common");
    }

    /// <inheritdoc />
    public async Task<MicrosoftSignInResult> SignInAsync(string? loginHint, CancellationToken ct)
    {
        // A new authenticator is made for each call, and the credentials below are created from
        // this same instance once its sign-in has finished.
        var authenticator = new GraphAuthenticator(_options);
        GraphSignInResult result = await authenticator
            .SignInAsync(cancellationToken: ct, loginHint: loginHint)
            .ConfigureAwait(false);

        // Only the result kind is logged, not the account or any token.
        AppLog.Info($"Microsoft sign-in completed ({result.Kind})");
        MailboxCredentials credentials = MicrosoftImapAuth.CreateCredentials(authenticator);
        return new MicrosoftSignInResult(result.Account, credentials);
    }
}
