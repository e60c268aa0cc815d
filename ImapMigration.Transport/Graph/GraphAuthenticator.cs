/*
 * Signs a user in to a Microsoft account through MSAL and hands out access tokens for IMAP.
 * SignInAsync runs the interactive browser flow and records the account, its name and its kind.
 * AcquireAsync needs that recorded account and gets tokens silently, one caller at a time, while
 * SignOutAsync empties the cache and forgets the account. MSAL failures on both paths pass through
 * Translate, which maps them to TransportException codes with AadErrorParser. GraphOptions holds
 * and validates the settings, and GraphSignInResult carries what a sign-in returns.
 */
using Microsoft.Identity.Client;
using ImapMigration.Transport.Common;
using ImapMigration.Transport.Auth;

namespace ImapMigration.Transport.Graph;

/// <summary>
/// Interactive sign-in to a Microsoft account and silent token issuance for IMAP access.
/// </summary>
/// <remarks>
/// Only one sign-in per process: the application is kept between calls, the account is fixed by the sign-in.
/// Access to Exchange Online IMAP is granted through the delegated scope <c>IMAP.AccessAsUser.All</c> of the resource
/// <c>https://outlook.office.com</c>. The default tenant is <c>common</c>. The application is a public client without a secret;
/// the sign-in runs in the system browser.
/// </remarks>
public sealed class GraphAuthenticator : IGraphAccessProvider {
    private readonly GraphOptions options;
    private readonly IPublicClientApplication app;
    /// <summary>
    /// Lets only one silent token request run at a time; AcquireAsync holds it across the MSAL
    /// call.
    /// </summary>
    private readonly SemaphoreSlim silentGate = new(1, 1);
    /// <summary>
    /// Set by a successful SignInAsync and cleared by SignOutAsync. AcquireAsync refuses to run
    /// while it is null.
    /// </summary>
    private IAccount? account;
    private AccountKind accountKind;
    private string? accountName;

    /// <summary>Receives the application built according to the given options.</summary>
    /// <param name="options">Validated: a bad client ID or empty scopes throw right here.</param>
    /// <param name="application"> The application is built from the options by default, but for tests it can be passed ready.</param>
    public GraphAuthenticator(GraphOptions options, IPublicClientApplication? application = null) {
        ArgumentNullException.ThrowIfNull(options);
        // Validation runs before the application is built, so a bad client id fails in the
        // constructor rather than at the first sign-in.
        options.Validate();
        this.options = options;
        app = application ?? Build(options);
    }

    /// <summary>Whether the previous sign-in during the current process was successful.</summary>
    public bool IsSignedIn => account is not null;

    /// <summary>The signed in account (<c>user@domain</c>), valid with <see cref="IsSignedIn"/>.</summary>
    public string? Account => accountName;

    /// <summary>The account kind from the tenant identifier of the signing in.</summary>
    public AccountKind AccountKind => accountKind;

    /// <summary>The fault of an interactive sign-in that ended after it had been abandoned.</summary>
    public Exception? LastOrphanedFault { get; private set; }

    private static IPublicClientApplication Build(GraphOptions options) {
        // AuthorityHost ends with a slash, so the tenant is added as a new path segment rather
        // than replacing the last one. With the defaults, this gives the login host followed by
        // common.
        var authority = new Uri(options.AuthorityHost, options.Tenant).ToString();
        return PublicClientApplicationBuilder.Create(options.ClientId)
            .WithAuthority(authority, true)
            .WithRedirectUri(options.EffectiveRedirectUri)
            .WithClientName("IMAP to IMAP Email Migration Tool")
            .Build();
    }

    /// <summary>
    /// Opens the browser for sign in to the account.
    /// The tokens stay in memory for the life of the process.
    /// </summary>
    /// <param name="progress">Reports the stages of the sign-in.</param>
    /// <param name="cancellationToken">Aborts the wait for the sign-in.</param>
    /// <param name="loginHint">A prompt for the account is offered to the sign-in page (<c>name@domain</c>) — then the user still authorizes in the browser, but there is no switch between accounts.</param>
    public async Task<GraphSignInResult> SignInAsync(IProgress<AuthStage>? progress = null, CancellationToken cancellationToken = default, string? loginHint = null) {
        progress?.Report(AuthStage.Browser);
        AuthenticationResult result;
        try {
            // Listener waits for Entra redirect locally.
            result = await CancellableOperation.RunAsync(async (ct) => {
                ct.ThrowIfCancellationRequested();
                // RequestScopes leaves out offline_access. Prompt.SelectAccount makes the page
                // show the account picker instead of silently reusing a browser session.
                var interactive = app.AcquireTokenInteractive(options.RequestScopes.ToArray()).WithPrompt(Prompt.SelectAccount);
                if (!string.IsNullOrWhiteSpace(loginHint)) {
                    interactive = interactive.WithLoginHint(loginHint.Trim());
                }
                // system browser, not an embedded web view.
                return await interactive.WithUseEmbeddedWebView(false).ExecuteAsync(ct).ConfigureAwait(false);
            }, cancellationToken, fault => {
                // The fault is only stored here; nothing in this class rethrows or reports it.
                LastOrphanedFault = fault;
            }).ConfigureAwait(false);
        } catch (OperationCanceledException) {
            // Cancellation is reported as the Cancelled stage and rethrown unchanged.
            progress?.Report(AuthStage.Cancelled);
            throw;
        } catch (MsalException error) {
            // MSAL failures are also reported as Cancelled, then translated with no account, so
            // any admin-consent address points at common.
            progress?.Report(AuthStage.Cancelled);
            throw this.Translate(error, account: null);
        }
        progress?.Report(AuthStage.Token);
        // The fields change only after MSAL has returned a result, so a failed or cancelled
        // sign-in leaves any earlier account in place.
        account = result.Account;
        accountName = result.Account?.Username;
        // The kind comes from the tenant id of the home account; when there is no account, null is
        // passed to AccountKinds.FromTenantId.
        accountKind = AccountKinds.FromTenantId(result.Account?.HomeAccountId?.TenantId);
        progress?.Report(AuthStage.Done);
        // A missing name becomes an empty string, and missing scopes become an empty array.
        return new GraphSignInResult(accountName ?? string.Empty, accountKind, result.Scopes?.ToArray() ?? []);
    }

    /// <summary>
    /// Removes the accounts from the local token cache and forgets the signed-in account.
    /// </summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default) {
        // every account in the cache is removed.
        var accounts = await app.GetAccountsAsync().ConfigureAwait(false);
        // GetAccountsAsync takes no token, so cancellation is checked only between removals. When
        // it fires, the accounts already removed stay removed and the fields below are not reset.
        foreach (var item in accounts) {
            cancellationToken.ThrowIfCancellationRequested();
            await app.RemoveAsync(item).ConfigureAwait(false);
        }
        // The recorded account is cleared even when the cache held no accounts.
        account = null;
        accountName = null;
        accountKind = AccountKind.Unknown;
    }

    /// <summary>
    /// Takes the current token silently from the cache, one request at a time.
    /// When the provider asks for interaction, this comes out as a failed sign-in.
    /// </summary>
    /// <param name="cancellationToken">Cancels the wait for the gate and for the token.</param>
    public async Task<string> AcquireAsync(CancellationToken cancellationToken = default) {
        // This is checked before the gate, so a caller that never signed in fails without waiting.
        if (account is null) {
            throw new TransportException(TransportErrorCodes.AuthFailed, "Not signed in to a Microsoft account.");
        }
        // Waiting for the gate honours cancellation. Because the try block starts only after the
        // wait succeeds, the release in finally never runs for a wait that was cancelled.
        await silentGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            var result = await app.AcquireTokenSilent(options.RequestScopes.ToArray(), account).ExecuteAsync(cancellationToken).ConfigureAwait(false);
            return result.AccessToken;
        } catch (MsalUiRequiredException uiRequired) {
            throw Translate(uiRequired, accountName);
        } catch (MsalException error) {
            throw Translate(error, accountName);
        } finally {
            silentGate.Release();
        }
    }

    private TransportException Translate(MsalException error, string? account) {
        // Both MSAL cancel codes map to AUTH_CANCELLED before any AADSTS parsing takes place.
        if (error is MsalClientException { ErrorCode: "authentication_canceled" or "user_canceled" }) {
            return new TransportException(TransportErrorCodes.AuthCancelled, error.Message, error);
        }
        // AADSTS65001/90094/90099 — consent required or tenant administrator consent needed.
        var converted = AadErrorParser.Classify(responseBody: (error as MsalServiceException)?.ResponseBody, message: error.Message, clientId: options.ClientId, tenantIdOrDomain: AadErrorParser.TenantHintFromAddress(account), error);
        // For the consent case, a new exception is built with the same code and message, and its
        // HelpUrl comes from AadErrorParser.BuildAdminConsentUrl instead of the one Classify attached. Every
        // other result passes through unchanged.
        return converted.Code is not TransportErrorCodes.AuthAdminConsentRequired
            ? converted
            : new TransportException(converted.Code, converted.Message, error) {
                // with a tenant in the hand — a link leading straight there, otherwise to `common`.
                HelpUrl = AadErrorParser.BuildAdminConsentUrl(options.ClientId, AadErrorParser.TenantHintFromAddress(account)),
            };

    }
}

/// <summary>
/// Settings of interaction with the Entra ID application (public client).
/// </summary>
public sealed class GraphOptions {
    /// <summary>Client ID (GUID) of the Entra ID application registration.</summary>
    public required string ClientId { get; init; }
    /// <summary>Tenant, <c>common</c> by default (multi-tenant application).</summary>
    public string Tenant { get; init; } = "common";
    /// <summary>Host of the authorization page (<c>https://login.microsoftonline.com/</c>).</summary>
    public Uri AuthorityHost { get; init; } = new("https://login.microsoftonline.com/");
    /// <summary>
    /// Scopes of access to the Exchange Online IMAP: <c>IMAP.AccessAsUser.All</c> of the resource <c>https://outlook.office.com</c>
    /// and <c>offline_access</c>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <c>offline_access</c> is listed but not sent with the request: MSAL reserves this scope.
    /// </para>
    /// </remarks>
    public IReadOnlyList<string> Scopes { get; init; } = [
        "https://outlook.office.com/IMAP.AccessAsUser.All",
        "offline_access",
    ];
    /// <summary>Redirect URI of the desktop client, the loopback address by default.</summary>
    public string RedirectUri { get; init; } = "http://localhost";
    /// <summary>Whether the application runs as a packaged (MSIX) app: then the broker redirect URI is used.</summary>
    public bool IsPackagedApp { get; init; }
    /// <summary>The redirect URI actually used: the broker one for a packaged app, otherwise <see cref="RedirectUri"/>.</summary>
    public string EffectiveRedirectUri => IsPackagedApp ? MsixRedirectUri : RedirectUri;
    /// <summary>The broker redirect URI of the packaged application.</summary>
    public string MsixRedirectUri => $"ms-appx-web://microsoft.aad.brokerplugin/{ClientId}";
    /// <summary>The scopes actually sent at request. <c>offline_access</c> is not sent: MSAL reserves the scope.</summary>
    public IReadOnlyList<string> RequestScopes => [.. Scopes
        .Where(scope => !string.Equals(scope, "offline_access", StringComparison.OrdinalIgnoreCase))];

    /// <summary>Throws a <see cref="TransportException"/> when the client ID is not a non-empty GUID or the scope list is empty.</summary>
    public void Validate() {
        // Guid.Empty is refused here, as is any text that does not parse as a GUID.
        if (string.IsNullOrWhiteSpace(ClientId) || !Guid.TryParse(ClientId, out var id) || id == Guid.Empty) {
            throw new TransportException(TransportErrorCodes.AuthFailed,
                "Microsoft sign-in client id is not set: a non-empty GUID of the Entra ID app registration is expected. Sign-in in this build cannot work.");
        }
        if (Scopes.Count == 0) {
            throw new TransportException(TransportErrorCodes.AuthFailed, "Microsoft sign-in scopes list is empty.");
        }
    }
}

/// <summary>
/// The result of signing in: the account name and the permissions it actually received.
/// </summary>
/// <param name="Account">The primary address of the Microsoft account from the token cache.</param>
/// <param name="Kind">The account kind from the tenant of the signed-in account.</param>
/// <param name="Scopes">Scopes from provider's response.</param>
public readonly record struct GraphSignInResult(string Account, AccountKind Kind, IReadOnlyList<string> Scopes);
