/*
 * Converts IMAP mailbox names between Unicode and the modified-UTF-7 wire form, quotes them for
 * commands, and rewrites or splits hierarchy paths by a delimiter character. Decode reverses what
 * Encode produces, and Quote chains Encode into QuoteEncoded. The path helpers treat a '\0'
 * separator as a flat namespace with no hierarchy. All members are static and keep no state.
 */
using System.Collections.Generic;
using System.Text;

namespace ImapMigration.Transport.Migration;

/// <summary>
/// Mailbox-name handling per RFC 3501: mailbox names are modified-UTF-7 encoded on the wire, and the
/// hierarchy delimiter is server-specific. Pure, no IMAP dependency — unit-testable and reusable.
/// </summary>
public static class ImapMailboxName
{
    /// <summary>Encodes a decoded (Unicode) mailbox name into wire-format modified-UTF-7.</summary>
    public static string Encode(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The extra 8 chars of capacity only leave room for a few shift sequences; the builder
        // grows as needed.
        var sb = new StringBuilder(name.Length + 8);
        int i = 0;
        while (i < name.Length)
        {
            char c = name[i];
            if (IsPrintableAscii(c))
            {
                // '&' is the shift character, so a literal one is written as "&-"; for example
                // "A&B" becomes "A&-B".
                sb.Append(c == '&' ? "&-" : c.ToString());
                i++;
                continue;
            }

            // Collect the run of non-printable-ASCII characters and base64 it (modified UTF-7).
            int start = i;
            while (i < name.Length && !IsPrintableAscii(name[i])) i++;
            // The run is encoded as UTF-16 big-endian, then base64 with padding stripped and '/'
            // swapped for ','; for example "é" (U+00E9) gives bytes 00 E9, base64 "AOk=", and
            // finally "&AOk-".
            byte[] utf16Be = Encoding.BigEndianUnicode.GetBytes(name[start..i]);
            string base64 = Convert.ToBase64String(utf16Be).TrimEnd('=').Replace('/', ',');
            sb.Append('&').Append(base64).Append('-');
        }

        return sb.ToString();
    }

    /// <summary>Decodes a wire-format modified-UTF-7 mailbox name into Unicode.</summary>
    public static string Decode(string encoded)
    {
        ArgumentNullException.ThrowIfNull(encoded);
        // Without '&' there are no shifted runs, so the input is already its own decoded form.
        if (!encoded.Contains('&', StringComparison.Ordinal)) return encoded; // common fast path

        var sb = new StringBuilder(encoded.Length);
        int i = 0;
        while (i < encoded.Length)
        {
            char c = encoded[i];
            if (c != '&') { sb.Append(c); i++; continue; }

            // A shifted run ends at the next '-', which the modified base64 alphabet never
            // contains.
            int dash = encoded.IndexOf('-', i + 1);
            // With no closing '-', the rest of the string from this '&' is appended unchanged.
            if (dash < 0) // malformed tail — keep verbatim
            {
                sb.Append(encoded, i, encoded.Length - i);
                break;
            }

            string b64 = encoded[(i + 1)..dash];
            if (b64.Length == 0)
            {
                sb.Append('&'); // "&-" → a literal '&'
            }
            else
            {
                string padded = b64.Replace(',', '/');
                // Restores the '=' padding Encode stripped, to a multiple of 4: "AOk" (length 3)
                // gets one '=', while a length of 4 gets (4 - 0) % 4 = 0.
                padded = padded.PadRight(padded.Length + ((4 - (padded.Length % 4)) % 4), '=');
                try
                {
                    sb.Append(Encoding.BigEndianUnicode.GetString(Convert.FromBase64String(padded)));
                }
                catch (FormatException)
                {
                    // Undecodable base64 keeps the whole "&...-" run as written instead of failing
                    // the name.
                    sb.Append(encoded, i, dash + 1 - i); // keep malformed run verbatim
                }
            }

            i = dash + 1;
        }

        return sb.ToString();
    }

    /// <summary>Returns a wire-ready, double-quoted mailbox name (IMAP quoted string).</summary>
    public static string Quote(string name) => QuoteEncoded(Encode(name));

    /// <summary>Quotes an already-wire-encoded mailbox name (escaping '\' and '"').</summary>
    public static string QuoteEncoded(string encoded)
    {
        ArgumentNullException.ThrowIfNull(encoded);
        var sb = new StringBuilder(encoded.Length + 2);
        sb.Append('"');
        foreach (char c in encoded)
        {
            // Backslash and double quote are each preceded by a backslash, so a"b becomes "a\"b".
            if (c is '"' or '\\') sb.Append('\\');
            sb.Append(c);
        }

        return sb.Append('"').ToString();
    }

    /// <summary>Rewrites <paramref name="sourcePath"/>'s hierarchy delimiter into the target server's.</summary>
    public static string ConvertPath(string sourcePath, char sourceSeparator, char targetSeparator)
    {
        ArgumentNullException.ThrowIfNull(sourcePath);
        // A '\0' target or an identical separator returns the path untouched.
        if (targetSeparator == '\0' || sourceSeparator == targetSeparator) return sourcePath;

        // A separator char of '\0' means "flat namespace" (no hierarchy at all).
        IEnumerable<string> segments = sourceSeparator == '\0' ? [sourcePath] : sourcePath.Split(sourceSeparator);
        // Any target separator already inside a segment becomes '_' so it isn't read as an extra
        // level; converting "Work/a.b" from '/' to '.' gives "Work.a_b".
        return string.Join(targetSeparator, segments.Select(s => s.Replace(targetSeparator, '_')));
    }

    /// <summary>The last hierarchy segment of <paramref name="path"/>.</summary>
    public static string LastSegment(string path, char separator)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (separator == '\0') return path;
        int idx = path.LastIndexOf(separator);
        return idx < 0 ? path : path[(idx + 1)..];
    }

    /// <summary>The parent folder path of <paramref name="path"/>, or <c>null</c> at the top of the tree.</summary>
    public static string? Parent(string path, char separator)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (separator == '\0') return null;
        int idx = path.LastIndexOf(separator);
        // Requiring idx > 0 makes a path like "/x" report no parent instead of an empty one.
        return idx > 0 ? path[..idx] : null;
    }

    /// <summary>
    /// Covers space (0x20) through tilde (0x7E); everything else, including control chars, is
    /// base64-shifted.
    /// </summary>
    private static bool IsPrintableAscii(char c) => c is >= ' ' and <= '~';
}
