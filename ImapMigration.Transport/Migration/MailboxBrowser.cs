/*
 * Lists every folder under a mailbox's first personal namespace with its role, message count and
 * UIDVALIDITY. ListFoldersAsync opens its own connection, runs ListAsync on it and closes it
 * whether or not listing succeeds; ListAsync works on any already connected client. Each
 * selectable folder costs one STATUS round trip, issued one after another. Roles come from the
 * INBOX name first, then special-use attributes, then a name-based guess.
 */
using ImapMigration.Core.Model;
using ImapMigration.Transport.Contracts;
using MailKit;
using MailKit.Net.Imap;

namespace ImapMigration.Transport.Migration;

public sealed class MailboxBrowser : IMailboxBrowser
{
    private readonly IMailboxConnector _connector;

    public MailboxBrowser(IMailboxConnector connector)
    {
        _connector = connector ?? throw new ArgumentNullException(nameof(connector));
    }

    public async Task<IReadOnlyList<MailFolderInfo>> ListFoldersAsync(
        MailboxEndpoint endpoint, MailboxCredentials credentials, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentNullException.ThrowIfNull(credentials);

        var client = await _connector.ConnectAsync(endpoint, credentials, ct).ConfigureAwait(false);
        try
        {
            return await ListAsync(client, ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs on success and on failure; close errors are swallowed so they can't replace the
            // listing's result or exception.
            await ImapSession.QuietCloseAsync(client).ConfigureAwait(false);
        }
    }

    internal static async Task<IReadOnlyList<MailFolderInfo>> ListAsync(
        ImapClient client, CancellationToken ct)
    {
        // Without a personal namespace the listing falls back to '/' as separator and an empty
        // prefix.
        FolderNamespace root = client.PersonalNamespaces.Count > 0
            ? client.PersonalNamespaces[0]
            : new FolderNamespace('/', string.Empty);

        // Unsubscribed folders are included, and StatusItems.None leaves counts to the per-folder
        // STATUS below.
        IList<IMailFolder> folders = await client.GetFoldersAsync(root, StatusItems.None, subscribedOnly: false, ct)
            .ConfigureAwait(false);

        var result = new List<MailFolderInfo>(folders.Count);
        foreach (IMailFolder folder in folders)
        {
            // \Noselect / \NonExistent folders can't be opened — still listed, just unreadable.
            bool canSelect = !folder.Attributes.HasFlag(FolderAttributes.NoSelect) &&
                             !folder.Attributes.HasFlag(FolderAttributes.NonExistent);

            int count = 0;
            uint validity = 0;
            if (canSelect)
            {
                try
                {
                    // Count and UIDVALIDITY stay 0 for unselectable folders and for any folder
                    // whose STATUS the server refuses.
                    await folder.StatusAsync(StatusItems.Count | StatusItems.UidValidity, ct).ConfigureAwait(false);
                    count = folder.Count;
                    validity = folder.UidValidity;
                }
                catch (ImapCommandException)
                {
                    // Server refused STATUS on this folder — list it as uncountable rather than failing.
                    canSelect = false;
                }
            }

            FolderRole specialRole = FolderRoles.FromSpecialUse(folder.Attributes);
            bool isInbox = string.Equals(folder.FullName, "INBOX", StringComparison.OrdinalIgnoreCase);
            // INBOX wins over any attribute, a special-use role over the name-based guess.
            FolderRole role = isInbox ? FolderRole.Inbox
                : specialRole != FolderRole.None ? specialRole
                : FolderRoles.FromName(folder.FullName, folder.DirectorySeparator);

            bool isVirtual = FolderRoles.IsVirtual(specialRole);
            // Only non-INBOX folders with a special-use role are whitelisted, and isVirtual is
            // judged from the special-use role alone, never the name guess.
            result.Add(new MailFolderInfo(folder.FullName, folder.DirectorySeparator, role,
                !isInbox && specialRole != FolderRole.None, count, validity, canSelect, isVirtual));
        }

        return result;
    }
}
