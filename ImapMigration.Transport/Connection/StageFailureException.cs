/*
 * Exception that carries the check stage where a failure happened, a stable code, the raw server
 * reply and an optional help link, alongside the message and inner exception.
 */
using ImapMigration.Core.Model;

namespace ImapMigration.Transport.Connection;

internal sealed class StageFailureException : Exception
{
    public StageFailureException(CheckStage stage, string code, string message, string? rawServerResponse, Exception? inner = null, string? helpUrl = null)
        : base(message, inner)
    {
        Stage = stage;
        Code = code;
        RawServerResponse = rawServerResponse;
        HelpUrl = helpUrl;
    }

    public CheckStage Stage { get; }

    public string Code { get; }

    public string? RawServerResponse { get; }

    public string? HelpUrl { get; }
}
