/*
 * An exception that carries the error code sent to the UI; the message holds diagnostic detail,
 * the inner exception keeps the original failure, and an optional help link is set through an
 * object initializer.
 */
using ImapMigration.Transport.Common;

namespace ImapMigration.Transport.Bridge;

/// <summary>A command failure with the <see cref="TransportErrorCodes"/> code UI expects.</summary>
public sealed class UiCommandException : Exception
{
    /// <summary>
    /// Creates an exception.
    /// </summary>
    /// <param name="code"><see cref="TransportErrorCodes"/> code.</param>
    /// <param name="message">Diagnostic detail.</param>
    /// <param name="inner">Inner exception.</param>
    public UiCommandException(string code, string message, Exception? inner = null)
        : base(message, inner)
    {
        // The code is stored as given, without any check against the known codes.
        Code = code;
    }

    /// <summary><see cref="TransportErrorCodes"/> code.</summary>
    public string Code { get; }

    /// <summary>Optional user guidance URL.</summary>
    public string? HelpUrl { get; init; }
}
