namespace ImapMigration.Core.Model;

/// <summary>
/// Where a mailbox lives and how it is opened: server, port, encryption, login name, sign-in
/// kind and provider.
/// </summary>
public sealed record MailboxEndpoint(
    string Host,
    int Port,
    SecurityMode Security,
    string UserName,
    AuthKind Auth,
    ProviderKind Provider);

/// <summary>
/// The secret half of a sign-in: a typed password, or a provider of Microsoft access tokens.
/// </summary>
public sealed class MailboxCredentials
{
    public string? Password { get; init; }

    public Func<CancellationToken, Task<string?>>? AccessTokenProvider { get; init; }
}

/// <summary>Which of the two mailboxes a command concerns.</summary>
public enum MailboxSide
{
    Source,
    Target
}
