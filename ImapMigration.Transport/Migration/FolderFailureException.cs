/*
 * An exception that carries a short code alongside its message, for a failed folder.
 */
namespace ImapMigration.Transport.Migration;

internal sealed class FolderFailureException(string code, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public string Code { get; } = code;
}
