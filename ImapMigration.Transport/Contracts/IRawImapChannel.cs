/*
 * A disposable stream, plus a fresh tag for each IMAP command written to it.
 */
namespace ImapMigration.Transport.Contracts;

// A raw channel for writing any IMAP command by hand; the connector connects and signs it in.
public interface IRawImapChannel : IAsyncDisposable
{
    Stream Stream { get; }

    string NextTag();
}
