/*
 * Lists a mailbox's folders from its endpoint and credentials, and the call can be cancelled.
 */
using ImapMigration.Core.Model;

namespace ImapMigration.Transport.Contracts;

public interface IMailboxBrowser
{
    Task<IReadOnlyList<MailFolderInfo>> ListFoldersAsync(MailboxEndpoint endpoint, MailboxCredentials credentials, CancellationToken ct);
}
