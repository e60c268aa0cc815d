using System.Text;
using ImapMigration.Core.Model;
using ImapMigration.Transport.Graph;

namespace ImapMigration.Transport.Auth;

/// <summary>
/// Microsoft sign-in for IMAP: the MSAL options of the app registration, mailbox credentials that
/// fetch a fresh access token for every login, and the SASL XOAUTH2 initial response.
/// </summary>
public static class MicrosoftImapAuth
{
    public static GraphOptions CreateOptions(string clientId, bool isPackagedApp, string tenant) =>
        new() { ClientId = clientId, IsPackagedApp = isPackagedApp, Tenant = tenant };

    public static MailboxCredentials CreateCredentials(IGraphAccessProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        return new MailboxCredentials { AccessTokenProvider = async ct => await provider.AcquireAsync(ct).ConfigureAwait(false) };
    }

    /// <summary>base64("user=" user ^A "auth=Bearer " token ^A ^A), as XOAUTH2 defines it.</summary>
    public static string BuildXOAuth2InitialResponse(string userName, string accessToken) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes("user=" + userName + "\u0001auth=Bearer " + accessToken + "\u0001\u0001"));
}

/// <summary>
/// What an administrator needs to grant the app to a work or school tenant: the tenant, taken
/// from the mailbox address, and the admin-consent page for it.
/// </summary>
public sealed record AdminConsentInfo(string ClientId, string Tenant, string Url)
{
    public static AdminConsentInfo Create(string clientId, string? address)
    {
        string tenant = AadErrorParser.TenantHintFromAddress(address) ?? "common";
        return new AdminConsentInfo(clientId, tenant, AadErrorParser.BuildAdminConsentUrl(clientId, tenant));
    }
}
