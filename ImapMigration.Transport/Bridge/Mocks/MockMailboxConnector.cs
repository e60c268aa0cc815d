/*
 * Simulates a staged mailbox connection check. CheckAsync walks a fixed stage order, waits a
 * per-stage delay, and marks each stage passed, failed or skipped, reporting each result to the
 * optional progress sink as it is stored. MockWorld.Failure, called once with the endpoint and
 * credentials, decides which stage fails, if any, and every stage after it is skipped. The two
 * connect methods refuse by throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ImapMigration.Core.Model;
using ImapMigration.Transport.Common;
using ImapMigration.Transport.Contracts;

namespace ImapMigration.Transport.Bridge.Mocks;

public sealed class MockMailboxConnector : IMailboxConnector
{
    /// <summary>
    /// Run order for CheckAsync, which stores exactly one result per entry, so a finished check
    /// always lists six stages.
    /// </summary>
    private static readonly CheckStage[] Order =
    {
        CheckStage.Dns, CheckStage.Connect, CheckStage.Tls, CheckStage.Capability, CheckStage.Login, CheckStage.ListFolders,
    };

    public async Task<ConnectionCheckResult> CheckAsync(
        MailboxEndpoint endpoint, MailboxCredentials credentials,
        IProgress<CheckStageResult>? progress, CancellationToken ct)
    {
        var failure = MockWorld.Failure(endpoint, credentials);
        var stages = new List<CheckStageResult>(Order.Length);
        var broken = false;
        string? errorCode = null;

        foreach (var stage in Order)
        {
            // The !broken guard means that after an earlier failure the generic skip message is
            // used here instead of this one.
            if (stage == CheckStage.Tls && endpoint.Security == SecurityMode.None && !broken)
            {
                stages.Add(Report(progress, new CheckStageResult(stage, CheckStatus.Skipped, null, "no encryption requested")));
                continue;
            }

            if (broken)
            {
                stages.Add(Report(progress, new CheckStageResult(stage, CheckStatus.Skipped, null, "skipped after a failed stage")));
                continue;
            }

            // Only stages that actually run wait; skipped stages return at once. Cancelling ct
            // throws out of the loop, and no result is returned.
            await Task.Delay(MockWorld.StageDelayMs[stage], ct).ConfigureAwait(false);

            // Example: a Login failure with no encryption gives Dns and Connect passed, Tls
            // skipped, Capability passed, Login failed and ListFolders skipped, plus an
            // unsuccessful result carrying the code.
            if (failure is (var failedStage, var code, var reason) && failedStage == stage)
            {
                broken = true;
                errorCode = code;
                stages.Add(Report(progress, new CheckStageResult(stage, CheckStatus.Failed, code, reason)));
            }
            else
            {
                stages.Add(Report(progress, new CheckStageResult(stage, CheckStatus.Ok, null, Ok(stage, endpoint), Raw(stage, endpoint))));
            }
        }

        // Success is judged only by whether a failure code was recorded.
        return new ConnectionCheckResult(errorCode is null, stages, errorCode);
    }

    private static CheckStageResult Report(IProgress<CheckStageResult>? progress, CheckStageResult result)
    {
        progress?.Report(result);
        return result;
    }

    private static string Ok(CheckStage stage, MailboxEndpoint endpoint) => stage switch
    {
        CheckStage.Dns => endpoint.Host + " resolved",
        CheckStage.Connect => $"connected to {endpoint.Host}:{endpoint.Port}",
        CheckStage.Tls => "TLS 1.3, certificate valid",
        CheckStage.Capability => "IMAP4rev1 UIDPLUS SPECIAL-USE MOVE",
        CheckStage.Login => "logged in as " + endpoint.UserName,
        _ => "folder list received",
    };

    private static string? Raw(CheckStage stage, MailboxEndpoint endpoint) => stage switch
    {
        CheckStage.Connect => $"* OK [CAPABILITY IMAP4rev1] {endpoint.Host} ready",
        CheckStage.Capability => "* CAPABILITY IMAP4rev1 UIDPLUS SPECIAL-USE MOVE CONDSTORE",
        CheckStage.Login => "A4 OK LOGIN completed",
        CheckStage.ListFolders => "A5 OK LIST completed",
        _ => null,
    };

    /// <summary>
    /// This method is expression-bodied and not async, so the exception is thrown at the call
    /// itself rather than placed in a returned task.
    /// </summary>
    public Task<MailKit.Net.Imap.ImapClient> ConnectAsync(MailboxEndpoint endpoint, MailboxCredentials credentials, CancellationToken ct)
        => throw new TransportException(TransportErrorCodes.Unknown, "mock connector does not open real IMAP connections", null);

    public Task<IRawImapChannel> ConnectRawAsync(MailboxEndpoint endpoint, MailboxCredentials credentials, CancellationToken ct)
        => throw new TransportException(TransportErrorCodes.Unknown, "mock connector does not open real IMAP connections", null);
}
