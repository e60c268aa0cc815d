/*
 * Reduces a fetched message summary to the values the migration compares: a dedup key built from
 * the raw Message-ID, Date, From and Subject header values plus the message size, a decoded Subject,
 * a normalised Message-ID, and the flag keywords to copy across. The Headers list is what the
 * index fetch request asks for, so KeyOf sees the same fields on every target summary it reduces.
 * A header absent from a summary reaches the key builder as null, and a missing size as 0.
 */
using System.Text;
using MailKit;
using MimeKit;
using MimeKit.Utils;

namespace ImapMigration.Transport.Migration;

/// <summary>
/// The single canonical place that (a) lists the per-message header fields every safety primitive
/// relies on and (b) reduces a message's identifying values to the dedup key.</summary>
internal static class MessageKeys
{
    /// <summary>Header fields needed by the key, the trial's sort, and the fallback identity.</summary>
    public static readonly HeaderId[] Headers =
    [
        HeaderId.MessageId,
        HeaderId.From,
        HeaderId.To,
        HeaderId.Date,
        HeaderId.Subject
    ];

    /// <summary>Fetch request for the source messages.</summary>
    public static IFetchRequest SourceRequest { get; } = new FetchRequest(MessageSummaryItems.UniqueId | MessageSummaryItems.Size
        | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate | MessageSummaryItems.Headers)
    {
        Headers = new HeaderSet(Headers)
    };

    /// <summary>Fetch request for the per-account target index.</summary>
    public static IFetchRequest IndexRequest { get; } = new FetchRequest(MessageSummaryItems.Headers | MessageSummaryItems.Size)
    {
        Headers = new HeaderSet(Headers)
    };

    /// <summary>Fetch request for the trial window.</summary>
    public static IFetchRequest TrialRequest { get; } = new FetchRequest(MessageSummaryItems.UniqueId | MessageSummaryItems.InternalDate);

    /// <summary>Reduce a decoded message summary to its dedup key. Same definition the index uses.</summary>
    public static string KeyOf(IMessageSummary summary)
        => DedupFingerprint.KeyOf(
            Raw(summary, HeaderId.MessageId),
            Raw(summary, HeaderId.Date),
            Raw(summary, HeaderId.From),
            Raw(summary, HeaderId.Subject),
            summary.Size ?? 0);

    /// <summary>Decoded, whitespace-collapsed Subject — corroborating evidence for the manual-review gate.</summary>
    public static string? SubjectOf(IMessageSummary summary)
    {
        // Headers is null when the fetch did not request headers, and the null-conditional then
        // yields null, just as a missing Subject field does; both make the result null.
        var header = summary.Headers?.FirstOrDefault(h => h.Id == HeaderId.Subject);
        // Unlike Raw, which keeps encoded-words exactly as sent, this decodes RFC 2047 text first,
        // so the Subject returned here can differ from the Subject value fed into the key.
        return header is null ? null : DedupFingerprint.Collapse(Rfc2047.DecodeText(header.RawValue));
    }

    /// <summary>The normalised Message-ID, used to log a conflict.</summary>
    public static string? MessageIdOf(IMessageSummary summary)
        => DedupFingerprint.NormalizeMessageId(Raw(summary, HeaderId.MessageId));

    /// <summary>
    /// Returns the first header with the given id, reading its raw bytes as UTF-8 without RFC 2047
    /// decoding; returns null when headers were not fetched or the field is absent.
    /// </summary>
    private static string? Raw(IMessageSummary summary, HeaderId id)
    {
        var headers = summary.Headers;
        if (headers is null)
        {
            return null;
        }

        foreach (var header in headers)
        {
            if (header.Id == id)
            {
                return Encoding.UTF8.GetString(header.RawValue);
            }
        }

        return null;
    }

    /// <summary>
    /// Render IMAP system-flag bits as RFC flag keywords.
    /// Bits we don't recognise (Deleted, Recent) are dropped.
    /// </summary>
    public static IReadOnlyList<string> FlagsOf(MessageFlags? flags)
    {
        // A null flag set yields an empty list rather than null, so callers can enumerate the
        // result either way; the capacity of 4 matches the four keywords kept.
        if (flags is not MessageFlags f) return [];
        var list = new List<string>(4);
        if (f.HasFlag(MessageFlags.Seen))      list.Add(@"\Seen");
        if (f.HasFlag(MessageFlags.Flagged))   list.Add(@"\Flagged");
        if (f.HasFlag(MessageFlags.Answered))  list.Add(@"\Answered");
        if (f.HasFlag(MessageFlags.Draft))     list.Add(@"\Draft");
        return list;
    }
}
