/*
 * Reports sign-in state, the account and its kind, and returns an access string on each request.
 */
using ImapMigration.Transport.Common;

namespace ImapMigration.Transport.Graph;

public interface IGraphAccessProvider
{
    bool IsSignedIn { get; }

    string? Account { get; }

    AccountKind AccountKind { get; }

    Task<string> AcquireAsync(CancellationToken cancellationToken = default);
}
