namespace ImapMigration.Core.Model;

public enum ProviderKind
{
    /// <summary>No known provider - classic IMAP, password sign-in.</summary>
    Generic,
    Gmail,
    Microsoft,
    Yahoo,
    ICloud
}
