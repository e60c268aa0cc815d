/*
 * Opens a mailbox in three forms: a staged check that reports each stage through progress and
 * returns a result, a connected MailKit ImapClient, or a raw channel for hand-written commands.
 */
using ImapMigration.Core.Model;
using MailKit.Net.Imap;

namespace ImapMigration.Transport.Contracts;

public interface IMailboxConnector
{
    Task<ConnectionCheckResult> CheckAsync(MailboxEndpoint endpoint, MailboxCredentials credentials, IProgress<CheckStageResult> progress, CancellationToken ct);
    Task<ImapClient> ConnectAsync(MailboxEndpoint endpoint, MailboxCredentials credentials, CancellationToken ct);
    Task<IRawImapChannel> ConnectRawAsync(MailboxEndpoint endpoint, MailboxCredentials credentials, CancellationToken ct);
}
