using ImapMigration.Core.Model;

namespace ImapMigration.Transport.Bridge;

/// <summary>A completed Microsoft sign-in: which account the client saw and how to open it.</summary>
/// <param name="Account">The signed-in account's email.</param>
/// <param name="Credentials">The credentials that open its mailbox.</param>
public sealed record MicrosoftSignInResult(string Account, MailboxCredentials Credentials);
