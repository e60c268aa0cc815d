/*
 * Immutable record of one provider's preset IMAP settings: host, port, security, sign-in kind and
 * optional help data.
 */
using ImapMigration.Core.Model;

namespace ImapMigration.Transport.Contracts;

public sealed record ProviderPreset(
    ProviderKind Kind,
    string Id,
    string DisplayName,
    string Host,
    int Port,
    SecurityMode Security,
    AuthKind Auth,
    string? AppPasswordHelpUrl,
    string? NoteKey);
