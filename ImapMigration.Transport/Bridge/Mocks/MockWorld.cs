/*
 * The simulated mailbox world behind the mocks: which endpoints fail at which check stage, how
 * long each stage takes, and which folders a mailbox holds. A stand-in for real servers, so the
 * UI can be built and tried without a network.
 *   - a host ending in ".invalid" fails name lookup, one starting with "down." fails to connect;
 *   - the password "wrong" is refused at sign-in, and a Gmail password that is not a 16-letter
 *     app password asks for one; a Microsoft mailbox without a sign-in is refused;
 *   - Gmail, Microsoft and other hosts each get their own typical folder tree.
 */
using ImapMigration.Core.Model;
using ImapMigration.Transport.Common;

namespace ImapMigration.Transport.Bridge.Mocks;

internal static class MockWorld
{
    public static readonly IReadOnlyDictionary<CheckStage, int> StageDelayMs = new Dictionary<CheckStage, int>
    {
        [CheckStage.Dns] = 150, [CheckStage.Connect] = 250, [CheckStage.Tls] = 300,
        [CheckStage.Capability] = 150, [CheckStage.Login] = 400, [CheckStage.ListFolders] = 350,
    };

    /// <summary>The stage at which this mailbox fails, with its code and the reason shown; null when it opens.</summary>
    public static (CheckStage Stage, string Code, string Message)? Failure(MailboxEndpoint endpoint, MailboxCredentials credentials)
    {
        string host = endpoint.Host.Trim().ToLowerInvariant();
        if (host.EndsWith(".invalid", StringComparison.Ordinal))
            return (CheckStage.Dns, TransportErrorCodes.DnsFailed, host + ": no such host");
        if (host.StartsWith("down.", StringComparison.Ordinal))
            return (CheckStage.Connect, TransportErrorCodes.ConnectFailed, host + ":" + endpoint.Port + ": connection refused");
        if (endpoint.Auth == AuthKind.MicrosoftOAuth)
            return credentials.AccessTokenProvider is null ? (CheckStage.Login, TransportErrorCodes.AuthFailed, "Sign-in refused: no access token.") : null;
        if (credentials.Password == "wrong")
            return (CheckStage.Login, TransportErrorCodes.AuthFailed, "Sign-in refused: invalid credentials.");
        string appPassword = (credentials.Password ?? string.Empty).Replace(" ", "");
        if (endpoint.Provider == ProviderKind.Gmail && (appPassword.Length != 16 || !appPassword.All(char.IsAsciiLetter)))
            return (CheckStage.Login, TransportErrorCodes.AuthAppPasswordRequired, "Sign-in refused: an app password is required.");
        return null;
    }

    public static IReadOnlyList<MailFolderInfo> Folders(MailboxEndpoint endpoint) => endpoint.Provider switch
    {
        ProviderKind.Gmail => new[]
        {
            Folder("INBOX", '/', FolderRole.Inbox, 1840), Folder("[Gmail]", '/', FolderRole.None, 0, canSelect: false),
            Folder("[Gmail]/Sent Mail", '/', FolderRole.Sent, 612, special: true), Folder("[Gmail]/Drafts", '/', FolderRole.Drafts, 9, special: true),
            Folder("[Gmail]/All Mail", '/', FolderRole.All, 2960, special: true, isVirtual: true),
            Folder("[Gmail]/Starred", '/', FolderRole.Flagged, 41, special: true, isVirtual: true),
            Folder("[Gmail]/Spam", '/', FolderRole.Junk, 57, special: true), Folder("[Gmail]/Trash", '/', FolderRole.Trash, 130, special: true),
            Folder("Работа/Проекты", '/', FolderRole.None, 214), Folder("Путешествия", '/', FolderRole.None, 66),
        },
        ProviderKind.Microsoft => new[]
        {
            Folder("INBOX", '/', FolderRole.Inbox, 320), Folder("Sent Items", '/', FolderRole.Sent, 88, special: true),
            Folder("Drafts", '/', FolderRole.Drafts, 2, special: true), Folder("Deleted Items", '/', FolderRole.Trash, 17, special: true),
            Folder("Junk Email", '/', FolderRole.Junk, 5, special: true), Folder("Archive", '/', FolderRole.Archive, 0, special: true),
        },
        _ => new[]
        {
            Folder("INBOX", '.', FolderRole.Inbox, 740), Folder("Sent", '.', FolderRole.Sent, 233, special: true),
            Folder("Drafts", '.', FolderRole.Drafts, 4, special: true), Folder("Trash", '.', FolderRole.Trash, 51, special: true),
            Folder("Junk", '.', FolderRole.Junk, 12, special: true), Folder("Work", '.', FolderRole.None, 98),
            Folder("Work.Projects", '.', FolderRole.None, 45),
        },
    };

    private static MailFolderInfo Folder(string name, char separator, FolderRole role, int count,
        bool special = false, bool isVirtual = false, bool canSelect = true) =>
        new(name, separator, role, special, count, canSelect ? 1u : 0u, canSelect, isVirtual);
}
