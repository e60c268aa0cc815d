/*
 * Records the text a server sends on a MailKit connection, up to MaxChars characters, and lets
 * callers read it back from a position. A caller takes Mark before an operation, then passes it to
 * Since or LastLineStartingWith to inspect only what arrived after it.
 */
using System.Text;
using MailKit;

namespace ImapMigration.Transport.Connection;

/// <summary>
/// Bounded capture of what the server itself sent on a MailKit connection, so
/// a failed check can say what the server actually answered.
///
/// Only the server side is kept; what the client sends is ignored. The log
/// callbacks may run on another thread than the readers — the gate keeps the
/// shared buffer coherent.
/// </summary>
internal sealed class ServerTranscript : IProtocolLogger
{
    internal const int MaxChars = 32000;

    private readonly StringBuilder _text = new();
    private readonly object _gate = new();

    public bool Capturing { get; set; } = true;

    public IAuthenticationSecretDetector? AuthenticationSecretDetector { get; set; }

    /// <summary>End position after an operation; restrict parsers to input after it.</summary>
    public int Mark
    {
        get
        {
            lock (_gate)
                return _text.Length;
        }
    }

    public void LogConnect(Uri uri) { }

    public void LogClient(byte[] buffer, int offset, int count) { }

    public void LogServer(byte[] buffer, int offset, int count)
    {
        // With capturing off, or an empty chunk, the buffer is left untouched.
        if (!Capturing || count <= 0)
            return;
        var chunk = Encoding.UTF8.GetString(buffer, offset, count);
        lock (_gate)
        {
            // Once the buffer is full, later text is cut. For example, with 31990 characters
            // stored, a 50-character chunk keeps only its first 10.
            var room = MaxChars - _text.Length;
            if (room > 0)
                _text.Append(chunk.Length <= room ? chunk : chunk[..room]);
        }
    }

    public string Since(int mark)
    {
        // A mark at or past the end yields an empty string.
        lock (_gate)
            return mark >= _text.Length ? string.Empty : _text.ToString(mark, _text.Length - mark);
    }

    /// <summary>Last line at or after <paramref name="mark"/> starting with
    /// <paramref name="prefix"/> (case-insensitive); null when absent.</summary>
    public string? LastLineStartingWith(string prefix, int mark = 0)
    {
        string? found = null;
        // Splits on CRLF or a bare LF and drops blank lines. The last match wins, so after "* OK
        // a" and "* OK b" the prefix "* OK" returns "* OK b".
        foreach (var line in Since(mark).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                found = line;
        return found;
    }

    public void Dispose() { }
}
