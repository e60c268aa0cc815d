/*
 * Maps any handler exception to a UiCommandException; the switch checks its cases in order, and
 * the first matching type decides the code.
 */
using ImapMigration.Transport.Common;

namespace ImapMigration.Transport.Bridge;

/// <summary>Converts internal exceptions into closed UI error codes.</summary>
public static class UiErrorMapper
{
    /// <param name="error">Handler failure.</param>
    /// <returns>UI-facing exception; unknown failures stay <c>UNKNOWN</c>.</returns>
    public static UiCommandException Translate(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // Order matters here. FileNotFoundException and DirectoryNotFoundException derive from
        // IOException, so they are tested first; otherwise they would read as FILE_LOCKED. An
        // existing UiCommandException is returned unchanged, and a TransportException keeps its
        // own code and help link.
        return error switch
        {
            UiCommandException command => command,
            TransportException transport =>
                new UiCommandException(transport.Code, transport.Message, transport) { HelpUrl = transport.HelpUrl },
            OperationCanceledException => new UiCommandException("CANCELLED", "operation cancelled", error),
            FileNotFoundException or DirectoryNotFoundException => new UiCommandException(TransportErrorCodes.FileNotFound, error.Message, error),
            UnauthorizedAccessException or IOException => new UiCommandException(TransportErrorCodes.FileLocked, error.Message, error),
            _ => new UiCommandException(TransportErrorCodes.Unknown, error.Message, error),
        };
    }
}
