/*
 * Builds the key that two messages are compared under. When a Message-ID is present, the key is
 * that ID with its whitespace collapsed and angle brackets added. Otherwise it is "fp:" followed
 * by a lowercase hex SHA-256 of the collapsed Date, the address-only From, the collapsed Subject
 * and the byte size, joined by '|'. Collapse is shared by both paths, and AddressOf reduces the
 * From value before hashing.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ImapMigration.Transport.Migration;

/// <summary>
/// Content key that stands in for a missing Message-ID.
///
/// Built from the raw header-block header values rather than parsed ones, so it cannot change with
/// the parser, a timezone database or the process locale.
/// </summary>
public static class DedupFingerprint
{
    /// <summary>
    /// Collapse whitespace in a Message-ID value and wrap it in angle brackets. <c>null</c> for a
    /// missing or empty value — the caller then fingerprints instead.
    /// </summary>
    public static string? NormalizeMessageId(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var collapsed = Collapse(raw);
        if (collapsed.Length == 0) return null;
        // For example, " abc@host " collapses to "abc@host" and becomes "<abc@host>". Input "<"
        // becomes "<>", which the length test below rejects.
        if (!collapsed.StartsWith('<')) collapsed = '<' + collapsed;
        if (!collapsed.EndsWith('>')) collapsed += '>';
        return collapsed.Length <= 2 ? null : collapsed;
    }

    /// <summary>
    /// SHA-256 of the Date, From, Subject header values and the RFC822 byte size. From is hashed on its
    /// address part only, so a display name that an import changed still fingerprints the same.
    /// </summary>
    public static string Compute(string? dateHeader, string? fromHeader, string? subjectHeader, uint size)
    {
        // A null header becomes an empty field, but its '|' separators stay, so each value keeps
        // its position. For example, a missing Subject gives "date|addr||1234".
        var canonical = string.Join('|',
            Collapse(dateHeader),
            AddressOf(fromHeader),
            Collapse(subjectHeader),
            size.ToString(CultureInfo.InvariantCulture));
        // The uppercase hex from ToHexString is lowered, giving 64 characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    /// <summary>
    /// The key a copy is compared under. Prefixed so a fingerprint can never collide with an exact
    /// Message-ID.
    /// </summary>
    public static string KeyOf(string? messageId, string? dateHeader, string? fromHeader, string? subjectHeader, uint size)
        => NormalizeMessageId(messageId) ?? "fp:" + Compute(dateHeader, fromHeader, subjectHeader, size);

    // Reduce a From header to its address part: `Name <addr>` → `addr`, bare `addr` → `addr`.
    internal static string AddressOf(string? fromHeader)
    {
        var value = Collapse(fromHeader);
        if (value.Length == 0) return string.Empty;
        var open = value.LastIndexOf('<');
        if (open >= 0)
        {
            var close = value.IndexOf('>', open + 1);
            // An empty pair "<>" fails this test and falls through to the bare-address path.
            if (close > open + 1) return value[(open + 1)..close].Trim().ToLowerInvariant();
        }
        // A bare address, possibly followed by a trailing comma or a second unbracketed address.
        var comma = value.IndexOf(',');
        if (comma > 0) value = value[..comma];
        return value.Trim().ToLowerInvariant();
    }

    // Byte-exact is not the goal: the same header folded differently must fingerprint the same,
    // while a single changed character must not.
    internal static string Collapse(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        var sb = new StringBuilder(raw.Length);
        var gap = false;
        foreach (var ch in raw)
        {
            // Tab, CR and LF count as whitespace, so a header folded across lines collapses the
            // same way as a single-line one.
            if (char.IsWhiteSpace(ch))
            {
                // A gap is recorded only after some text has been written, so leading whitespace
                // is dropped. Trailing whitespace is never emitted, because a space is only added
                // in front of the next non-space character.
                gap = sb.Length > 0;
                continue;
            }
            if (gap)
            {
                // For example, "  Re:\r\n\t hi  " becomes "Re: hi".
                sb.Append(' ');
                gap = false;
            }
            sb.Append(ch);
        }
        return sb.ToString();
    }
}
