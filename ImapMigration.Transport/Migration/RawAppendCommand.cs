/*
 * Sends an IMAP APPEND over a raw channel and returns the outcome as a value. ExecuteAsync builds
 * the request line with BuildCommand, which formats the date with FormatInternalDate, and waits
 * past any untagged lines for the server's continuation. It then streams exactly the promised
 * number of bytes from the source and reads lines until the tagged answer arrives. A tagged OK is
 * parsed by ParseAppendUid; any other answer goes through Failure, which classifies the transcript
 * with ClassifyFailure and ThrottleHint. The channel's stream is shared with the caller, so reads
 * take one byte at a time and stop right at each line end.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ImapMigration.Transport.Common;
using ImapMigration.Transport.Contracts;

namespace ImapMigration.Transport.Migration;

/// <summary>
/// The <c>APPEND</c> command of the IMAP protocol, sent not by MailKit but right over the raw connection, so the letter is transferred
/// <em>in bytes</em>, without an encoding round trip. The literal is the size in octets. Not a pure function – it does wire I/O.
/// </summary>
public static class RawAppendCommand {
    /// <summary>
    /// Fixed English abbreviations indexed by Month - 1, so the output never depends on the current
    /// culture's month names.
    /// </summary>
    private static readonly string[] Months = ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    /// <summary>INTERNALDATE (RFC 3501 date-time): <c>dd-Mon-yyyy HH:mm:ss ±ZZZZ</c>, the day padded with a space, the month in English regardless of the locale.</summary>
    /// <param name="moment">The instant together with the time zone.</param>
    /// <returns>The date-time string, quoting is left to the command builder.</returns>
    public static string FormatInternalDate(DateTimeOffset moment) {
        // Example: an offset of -05:30 gives sign "-" and magnitude 05:30, printed as -0530, and a
        // zero offset prints +0000. The day is right-aligned in a width of two, so day 5 becomes a
        // space followed by 5.
        var offset = moment.Offset;
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        var magnitude = offset.Duration();
        return string.Create(CultureInfo.InvariantCulture,
            $"{moment.Day,2}-{Months[moment.Month - 1]}-{moment.Year:D4} {moment.Hour:00}:{moment.Minute:00}:{moment.Second:00} {sign}{magnitude.Hours:00}{magnitude.Minutes:00}");
    }

    /// <summary>The command line before the message data: <c>A1 APPEND "INBOX" (\Seen) "19-Jun-2026 10:31:00 +0000" {1234}</c>.</summary>
    /// <param name="tag">The tag of the APPEND command.</param>
    /// <param name="mailbox">The target folder name.</param>
    /// <param name="flags">The letter flags as a list; skipping \Recent is the task of the calling code.</param>
    /// <param name="internalDate">The date the letter gets in the target folder.</param>
    /// <param name="size">The size in octets, it must match the body block byte for byte.</param>
    /// <returns>The request line together with CRLF.</returns>
    public static string BuildCommand(string tag, string mailbox, IReadOnlyList<string> flags, DateTimeOffset internalDate, long size) {
        ArgumentNullException.ThrowIfNull(flags);
        // With no flags the parenthesised list is left out entirely rather than sent as empty
        // parentheses. Flags are joined as given, with no quoting or checking.
        var flagPart = flags.Count > 0 ? " (" + string.Join(' ', flags) + ")" : string.Empty;
        // Each tripled brace prints one literal brace, so a size of 1234 ends the line with {1234}
        // and CRLF. This is the synchronising literal, which the server must answer with a
        // continuation before any body byte is sent.
        return string.Create(CultureInfo.InvariantCulture,
            $"{tag} APPEND {ImapMailboxName.Quote(mailbox)}{flagPart} \"{FormatInternalDate(internalDate)}\" {{{size}}}\r\n");
    }

    /// <summary>
    /// Sends APPEND together with the message body and takes the result code.
    /// </summary>
    /// <param name="channel">The raw channel to the target account.</param>
    /// <param name="mailbox">The target folder name.</param>
    /// <param name="flags">The letter flags as a list; skipping \Recent is the task of the calling code.</param>
    /// <param name="internalDate">To keep the letter the same in months and years, not "today".</param>
    /// <param name="source">The source stream: exactly <paramref name="size"/> bytes are read from it.</param>
    /// <param name="size">The size in octets, it must match the body block byte for byte.</param>
    /// <param name="chunkSize">The size of a block read from the source.</param>
    /// <param name="computeHash">Whether to calculate the SHA-256 hash of the sent letter.</param>
    /// <param name="ct">Cancels the wait for the server's reaction and the pumped transfer of the block.</param>
    /// <returns>Everything comes out in the result: a refusal from the server is a normal outcome, not an exception.</returns>
    public static async Task<RawAppendResult> ExecuteAsync(IRawImapChannel channel, string mailbox, IReadOnlyList<string> flags,
        DateTimeOffset internalDate, Stream source, long size, int chunkSize = 65536, bool computeHash = false, CancellationToken ct = default) {
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(source);
        // A negative size is refused before anything is written, so the connection is left
        // untouched.
        if (size < 0L) {
            throw new ArgumentOutOfRangeException(nameof(size));
        }
        var stream = channel.Stream;
        // The tag comes from the channel and is the only way the tagged reply of this command is
        // told apart from other lines.
        var tag = channel.NextTag();
        await WriteAsync(stream, BuildCommand(tag, mailbox, flags, internalDate, size), ct).ConfigureAwait(false);
        // The server answers the literal either with a line starting with '+', meaning send the
        // bytes, or with a refusal. Untagged lines before it go to the transcript and the wait goes
        // on. No message byte goes out before this line has been read.
        var first = await ReadLineAsync(stream, ct).ConfigureAwait(false);
        var transcript = new StringBuilder(first);
        while (first.StartsWith('*')) {
            first = await ReadLineAsync(stream, ct).ConfigureAwait(false);
            transcript.Append('\n').Append(first);
        }
        if (!first.StartsWith('+')) {
            // rejected before a byte was sent: still a tagged answer. `[TRYCREATE]` comes out as an ordinary failure code.
            var early = IsTagged(first, tag) ? new List<string> { first } : await ReadUntilTaggedAsync(stream, tag, transcript, ct).ConfigureAwait(false);
            return Failure(early[^1], transcript.ToString(), 0L);
        }
        // The hash object exists only on request; the null-conditional AppendData call and the
        // null check further down let the rest of the method run the same way without it.
        using var hash = computeHash ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256) : null;
        // The buffer is never smaller than 4096 bytes, even when chunkSize is smaller.
        var buffer = new byte[Math.Max(4096, chunkSize)];
        long remaining = size;
        long written = 0L;
        while (remaining > 0L) {
            // the literal size is promised up front: we follow the source and take exactly as much
            var want = (int)Math.Min(buffer.Length, remaining);
            // want fits in an int because it is capped by the buffer length. A short read is fine,
            // since the loop runs until remaining reaches zero.
            var read = await source.ReadAsync(buffer.AsMemory(0, want), ct).ConfigureAwait(false);
            if (read <= 0) {
                // An early end of the source is thrown as an exception, not returned as a failure
                // result: the literal size was already announced, and the body can no longer reach
                // it.
                throw new IOException($"Источник отдал {written} байт из {size}: письмо изменилось между FETCH и APPEND.");
            }
            await stream.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            hash?.AppendData(buffer, 0, read);
            written += read;
            remaining -= read;
        }
        // This CRLF ends the APPEND command after the literal. The tagged answer read below only
        // comes once the command is complete.
        await WriteAsync(stream, "\r\n", ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
        var response = await ReadUntilTaggedAsync(stream, tag, transcript, ct).ConfigureAwait(false);
        var raw = response[^1];
        // The digest covers exactly the bytes written to the server, as lowercase hex. It is
        // attached to failures as well as to successes.
        var hex = hash is null ? null : Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        if (!IsTaggedOk(raw, tag)) {
            return Failure(raw, transcript.ToString(), written) with { Sha256Hex = hex };
        }
        // A tagged OK without APPENDUID is still a success, with both numbers null.
        var (uidValidity, uid) = ParseAppendUid(raw);
        return new RawAppendResult(true, uidValidity, uid, written, raw, null, false) { Sha256Hex = hex };
    }

    /// <summary>Pulls the assigned UID out of the <c>A1 OK [APPENDUID 1234567890 42] ...</c> tag line.</summary>
    /// <param name="taggedResponse">The tagged response line the server gave after the APPEND.</param>
    /// <returns>Both numbers in the order of the response, or both nothing in case the server did not give APPENDUID.</returns>
    public static (uint? UidValidity, uint? Uid) ParseAppendUid(string taggedResponse) {
        ArgumentNullException.ThrowIfNull(taggedResponse);
        // [APPENDUID 1234567890 42]: UIDVALIDITY of the destination folder first, then the UID of the new letter.
        var start = taggedResponse.IndexOf("[APPENDUID ", StringComparison.OrdinalIgnoreCase);
        if (start < 0) {
            return (null, null);
        }
        // Example: "A1 OK [APPENDUID 38505 3955] done" splits into 38505, 3955 and done, giving
        // (38505, 3955). Splitting the second part on ':' keeps the first number of a range such
        // as 3955:3957. NumberStyles.None refuses signs and spaces, and any parse failure returns
        // both nulls.
        var parts = taggedResponse[(start + "[APPENDUID ".Length)..].Split([' ', ']'], StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2
            && uint.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var validity)
            && uint.TryParse(parts[1].Split(':')[0], NumberStyles.None, CultureInfo.InvariantCulture, out var uid)
            ? (validity, uid)
            : (null, null);
    }

    /// <summary>Turns the server's refusal text into the application failure code: <c>THROTTLED</c> or <c>MESSAGE_TOO_LARGE</c>; the rest is <c>APPEND_REJECTED</c>.</summary>
    /// <param name="response">The response text which will be analyzed.</param>
    /// <returns>The application code (<c>THROTTLED</c>, <c>MESSAGE_TOO_LARGE</c> or <c>APPEND_REJECTED</c>) and an indicator that the attempt can be retried later.</returns>
    public static (string Status, bool Retryable) ClassifyFailure(string response) {
        // an exceeded quota, exceeded rate limit, or a folder in use: common transient response for all of them.
        var text = response ?? string.Empty;
        // The throttle check runs first, so a text such as "[OVERQUOTA] size limit" ends up
        // THROTTLED and retryable, not MESSAGE_TOO_LARGE.
        if (ThrottleHint.Matches(text)) {
            return (TransportErrorCodes.Throttled, true);
        }
        // Size refusals are found by the [TOOBIG] code or by plain phrases, ignoring case. A text
        // matching neither list, including a null response, becomes APPEND_REJECTED.
        return text.Contains("[TOOBIG]", StringComparison.OrdinalIgnoreCase) || text.Contains("too large", StringComparison.OrdinalIgnoreCase) || text.Contains("too big", StringComparison.OrdinalIgnoreCase) || text.Contains("maximum size", StringComparison.OrdinalIgnoreCase) || text.Contains("message size", StringComparison.OrdinalIgnoreCase) || text.Contains("size limit", StringComparison.OrdinalIgnoreCase)
            ? (TransportErrorCodes.MessageTooLarge, false) // it does not help to retry
            : (TransportErrorCodes.AppendRejected, false);
    }

    private static RawAppendResult Failure(string tagged, string transcript, long written) {
        // The whole transcript is classified, not only the tagged line, so a hint sent in an
        // untagged line before the refusal still counts. Only the tagged line, trimmed, is stored
        // in the result.
        var (status, retryable) = ClassifyFailure(transcript);
        return new RawAppendResult(false, null, null, written, Trim(tagged), status, retryable);
    }

    private static string Trim(string line) {
        // Caps the stored line at 400 characters plus an ellipsis.
        return line.Length > 400 ? string.Concat(line.AsSpan(0, 400), "…") : line;
    }

    private static Task WriteAsync(Stream stream, string text, CancellationToken ct) {
        // Encodes the text as UTF-8 into one buffer and writes it in a single call.
        return stream.WriteAsync(Encoding.UTF8.GetBytes(text), ct).AsTask();
    }

    /// <summary>
    /// Loops with no limit on the number of lines until a line carrying the tag arrives. Each line
    /// is added to the transcript after a newline and kept in the returned list, whose last item is
    /// the tagged line.
    /// </summary>
    private static async Task<List<string>> ReadUntilTaggedAsync(Stream stream, string tag, StringBuilder transcript, CancellationToken ct) {
        var lines = new List<string>();
        while (true) {
            var line = await ReadLineAsync(stream, ct).ConfigureAwait(false);
            transcript.Append('\n').Append(line);
            lines.Add(line);
            if (IsTagged(line, tag)) {
                return lines;
            }
        }
    }

    internal static async Task<string> ReadLineAsync(Stream stream, CancellationToken ct) {
        // Reads one byte at a time so that nothing past the LF is taken from the shared stream;
        // the next reader starts exactly at the following line.
        var bytes = new List<byte>(128);
        var one = new byte[1];
        while (true) {
            // If the connection closes in the middle of a line, this raises IOException instead of
            // returning the partial line.
            if (await stream.ReadAsync(one.AsMemory(0, 1), ct).ConfigureAwait(false) <= 0) {
                throw new IOException("Сервер закрыл соединение.");
            }
            if (one[0] == (byte)'\n') {
                // Only a CR directly before the LF is removed, so a bare LF also ends a line.
                if (bytes.Count > 0 && bytes[^1] == (byte)'\r') {
                    bytes.RemoveAt(bytes.Count - 1);
                }
                return Encoding.UTF8.GetString(bytes.ToArray());
            }
            bytes.Add(one[0]);
            // A line longer than 64 KiB raises IOException, which bounds memory when a server
            // never sends LF.
            if (bytes.Count > 64 * 1024) {
                throw new IOException("Строка ответа сервера слишком длинная.");
            }
        }
    }

    internal static bool IsTagged(string line, string tag) {
        // The space after the tag keeps tag A1 from matching a line that starts with A10. The
        // comparison is ordinal.
        return line.StartsWith(tag + " ", StringComparison.Ordinal);
    }

    internal static bool IsTaggedOk(string line, string tag) {
        // Unlike IsTagged, this check ignores case, so "a1 ok" also counts as success.
        return line.StartsWith(tag + " OK", StringComparison.OrdinalIgnoreCase);
    }
}
