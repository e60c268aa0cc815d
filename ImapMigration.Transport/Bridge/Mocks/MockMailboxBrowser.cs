/*
 * Lists the folders for an endpoint after a fixed delay. It first asks MockWorld.Failure whether
 * the endpoint and credentials should fail, and throws that failure as a TransportException;
 * otherwise it returns MockWorld.Folders for the endpoint.
 */
using ImapMigration.Core.Model;
using ImapMigration.Transport.Common;
using ImapMigration.Transport.Contracts;
using ImapMigration.Transport.Providers;

namespace ImapMigration.Transport.Bridge.Mocks;

/// <summary>Lists the folders a host has, from a simulated mailbox world.</summary>
public sealed class MockMailboxBrowser : IMailboxBrowser
{
    /// <inheritdoc />
    public async Task<IReadOnlyList<MailFolderInfo>> ListFoldersAsync(
        MailboxEndpoint endpoint,
        MailboxCredentials credentials,
        CancellationToken ct)
    {
        // The 700 ms delay observes the token, so cancelling during it ends the call with an
        // OperationCanceledException before MockWorld is consulted.
        await Task.Delay(700, ct).ConfigureAwait(false);

        if (MockWorld.Failure(endpoint, credentials) is { } failure)
        {
            // A help link is attached only for the AUTH_APP_PASSWORD_REQUIRED code, and
            // UiErrorMapper passes it on to the UI.
            throw new TransportException(failure.Code, failure.Message)
            {
                HelpUrl = failure.Code == TransportErrorCodes.AuthAppPasswordRequired
                    ? ProviderCatalog.GmailAppPasswordUrl
                    : null,
            };
        }

        return MockWorld.Folders(endpoint);
    }
}
