/*
 * Plans or runs a migration from a request, both credential sets and a licensed flag. A run
 * reports progress and returns a summary, and FindUnfinished lists migrations that did not finish.
 */
using ImapMigration.Core.Model;

namespace ImapMigration.Transport.Contracts;

public interface IMigrationEngine
{
    Task<MigrationPlan> PlanAsync(MigrationRequest request, MailboxCredentials source, MailboxCredentials target, bool licensed, CancellationToken ct);

    Task<MigrationSummary> RunAsync(MigrationRequest request, MailboxCredentials source, MailboxCredentials target, bool licensed, IProgress<MigrationProgress> progress, CancellationToken ct);

    IReadOnlyList<UnfinishedMigration> FindUnfinished();
}
