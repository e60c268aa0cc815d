/*
 * Records each step of copying mail between two mailboxes in an append-only journal file and reads
 * such files back. Open derives the file name from a hash of the ordered endpoint pair, then holds
 * one write stream and one session id for the instance's lifetime. Each Write* method hands Write
 * one anonymous object carrying a type tag, a local timestamp and that session id. Read and
 * TryParse turn lines back into JournalRecord values and tolerate damaged lines. BuildCopiedIndex
 * builds the resume set from those records, and UnfinishedOf builds the summary of a run that
 * never finished.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ImapMigration.Core.Model;
using ImapMigration.Core.Storage;

namespace ImapMigration.Core.Journal;

/// <summary>
/// The migration journal: one JSON line per event, in one file per ORDERED pair
/// source→target (<c>{PairKey}.jsonl</c> inside DATA_DIR/journal/).
///
/// What it gives us:
///   1. Resumption without duplicates — the "already copied" list built from the journal.
///   2. History → the written report — counts, errors and what was withheld in the trial.
///   3. "There is a migration in progress" — a migration whose session never completed.
/// </summary>
public sealed partial class MigrationJournal : IDisposable
{
    /// <summary>
    /// The single append stream created by Open and kept until Dispose.
    /// </summary>
    private readonly FileStream _stream;
    /// <summary>
    /// Fixed when the instance is opened, so every record this object writes carries the same id.
    /// </summary>
    private readonly string _sessionId;
    /// <summary>
    /// Lock object; Dispose closes the stream while holding it.
    /// </summary>
    private readonly object _gate = new();

    private MigrationJournal(string journalPath, string reportPath, string pairKey,
        FileStream stream, string sessionId)
    {
        JournalPath = journalPath;
        ReportPath = reportPath;
        PairKey = pairKey;
        _stream = stream;
        _sessionId = sessionId;
    }

    /// <summary>Where the file normally lives, under the user's data folder.</summary>
    public static string DefaultDirectory => Path.Combine(AppPaths.DataDirectory, "journal");

    public string JournalPath { get; }

    public string ReportPath { get; }

    /// <summary>The hash of the ordered server pair, the name of the journal file.</summary>
    public string PairKey { get; }

    /// <summary>The current run's identifier — UTC time to the millisecond plus the process id.</summary>
    public string SessionId => _sessionId;

    /// <summary>
    /// The key of the ordered server pair, independent of capitalisation: the server host
    /// and the login name are lowercased. 16 hex characters of SHA‑256 is plenty for a
    /// list of journals, and short enough to look at.
    /// </summary>
    public static string PairKeyOf(MailboxEndpoint source, MailboxEndpoint target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        // Only case is normalised, and port is not part of the key, so endpoints that differ only
        // in port share a journal. Direction matters: swapping source and target changes the
        // string, so A→B and B→A get separate files.
        string canonical = source.UserName.ToLowerInvariant() + "@" + source.Host.ToLowerInvariant()
                         + "|"
                         + target.UserName.ToLowerInvariant() + "@" + target.Host.ToLowerInvariant();
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        // Convert.ToHexString gives 64 uppercase characters for the 32-byte hash. The first 16 (8
        // bytes) are kept and lowercased to form the file name.
        return Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }

    /// <summary>The path of a journal by its key, without opening it.</summary>
    public static string JournalPathFor(string directory, string pairKey) =>
        Path.Combine(directory, pairKey + ".jsonl");

    /// <summary>The path of the written report next to the journal.</summary>
    public static string ReportPathFor(string directory, string pairKey) =>
        Path.Combine(directory, pairKey + "-report.txt");

    /// <summary>
    /// Opens (or creates) the journal of one server pair. Writing through a single stream
    /// with append — no <c>File.AppendAllText</c> per line, which reopens the file for
    /// every line on a thousand messages.
    /// </summary>
    public static MigrationJournal Open(MailboxEndpoint source, MailboxEndpoint target,
        string? directory = null) => Open(PairKeyOf(source, target), directory);

    /// <summary>Opens the journal by a given key.</summary>
    public static MigrationJournal Open(string pairKey, string? directory = null)
    {
        // A null directory falls back to DefaultDirectory, so journal and report paths both land
        // there.
        string dir = directory ?? DefaultDirectory;
        string journalPath = JournalPathFor(dir, pairKey);
        string reportPath = ReportPathFor(dir, pairKey);
        try
        {
            // Creating the directory is a no-op when it already exists, and it is needed before
            // the first journal can be created.
            Directory.CreateDirectory(dir);
            // Append mode creates the file if it is missing and positions at its end, so earlier
            // records are never overwritten. Sharing for read lets Read open the file while this
            // stream is live.
            var stream = new FileStream(journalPath, FileMode.Append, FileAccess.Write, FileShare.Read);
            // Invariant culture keeps the digits culture-neutral. The process id suffix separates
            // runs; for example, pid 4242 ends the id with -4242.
            string sessionId = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture)
                               + "-" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture);
            return new MigrationJournal(journalPath, reportPath, pairKey, stream, sessionId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only I/O, access and not-supported failures are wrapped with the journal path; any
            // other exception type propagates unchanged.
            throw new JournalWriteException($"Не открывается журнал переноса: {journalPath}", ex);
        }
    }

    // --- The writer API for the migration ---------------------------------------------

    public void WriteSessionStart(MailboxEndpoint source, MailboxEndpoint target, DateFilter? filter,
        IReadOnlyList<FolderMapping> folders, bool licensed)
    {
        // folders is enumerated below, so it is checked up front.
        ArgumentNullException.ThrowIfNull(folders);
        // Date bounds are written as invariant yyyy-MM-dd text, or null when there is no filter or
        // no bound, and DateOnlyOf parses them back. Each mapping is reduced to four fields, which
        // Selections reads.
        Write(new
        {
            type = "session-start",
            at = DateTimeOffset.Now,
            sessionId = _sessionId,
            source = Describe(source),
            target = Describe(target),
            since = filter?.Since is { } since ? since.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
            before = filter?.Before is { } before ? before.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
            licensed,
            folders = folders.Select(f => new
            {
                source = f.Source, target = f.Target, selected = f.Selected, noteCode = f.NoteCode,
            }).ToArray(),
        });
    }

    /// <summary>
    /// UIDs identify IMAP messages only together with UIDVALIDITY, so the value is journalled with
    /// the folder start.
    /// </summary>
    public void WriteFolderStart(string source, string target, uint uidValidity) =>
        Write(new { type = "folder-start", at = DateTimeOffset.Now, sessionId = _sessionId, source, target, uidValidity });

    /// <summary>
    /// BuildCopiedIndex keys on source, uidValidity and uid. targetUid and messageId may be null
    /// and do not affect resumption.
    /// </summary>
    public void WriteCopied(string source, uint uidValidity, uint uid, uint? targetUid, string? messageId) =>
        Write(new
        {
            type = "copied", at = DateTimeOffset.Now, sessionId = _sessionId,
            source, uidValidity, uid, targetUid, messageId,
        });

    /// <summary>
    /// BuildCopiedIndex ignores skipped records, so they never enter the copied set.
    /// </summary>
    public void WriteSkipped(string source, uint uidValidity, uint uid, string reason, string? detail) =>
        Write(new
        {
            type = "skipped", at = DateTimeOffset.Now, sessionId = _sessionId,
            source, uidValidity, uid, reason, detail,
        });

    /// <summary>
    /// trialWithheld defaults to 0 when the caller has nothing withheld.
    /// </summary>
    public void WriteFolderDone(string source, string target, int copied, int skipped, int errors,
        int trialWithheld = 0) =>
        Write(new
        {
            type = "folder-done", at = DateTimeOffset.Now, sessionId = _sessionId,
            source, target, copied, skipped, errors, trialWithheld,
        });

    /// <summary>
    /// UnfinishedOf treats a session as closed only when outcome is exactly "completed"; any other
    /// outcome leaves the run listed as unfinished.
    /// </summary>
    public void WriteSessionEnd(string outcome, string? errorCode) =>
        Write(new { type = "session-end", at = DateTimeOffset.Now, sessionId = _sessionId, outcome, errorCode });

    /// <summary>
    /// Appends one record as a single JSON line and flushes it, so a crash loses at most the line
    /// being written. A failure to write stops the run as a <see cref="JournalWriteException"/>.
    /// </summary>
    private void Write(object record)
    {
        byte[] line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(record, WriteOptions) + "\n");
        lock (_gate)
        {
            try
            {
                _stream.Write(line);
                _stream.Flush();
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or UnauthorizedAccessException)
            {
                throw new JournalWriteException($"Не записывается журнал переноса: {JournalPath}", ex);
            }
        }
    }

    /// <summary>
    /// Enum values are stored as their names, which Revive parses back. The six member names are
    /// the ones Endpoint reads.
    /// </summary>
    private static object Describe(MailboxEndpoint endpoint) => new
    {
        host = endpoint.Host,
        port = endpoint.Port,
        userName = endpoint.UserName,
        security = endpoint.Security.ToString(),
        auth = endpoint.Auth.ToString(),
        provider = endpoint.Provider.ToString(),
    };

    // --- Reading ------------------------------------------------------------------------

    /// <summary>
    /// Reads a journal file completely. A line that does not parse is not a reason to
    /// discard the whole file: a crashed writer may leave a truncated last line, and all
    /// the lines above it are still valid. Lines of unknown type are kept as Unknown.
    /// </summary>
    public static IReadOnlyList<JournalRecord> Read(string path)
    {
        // A missing file means no history, so the result is an empty list rather than an
        // exception.
        if (!File.Exists(path))
        {
            return Array.Empty<JournalRecord>();
        }

        var records = new List<JournalRecord>();
        // ReadWrite sharing is required because a live writer from Open holds the file for
        // writing; a reader that allowed only Read sharing would be refused.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        while (reader.ReadLine() is { } line)
        {
            // Blank lines are skipped.
            if (line.Length == 0)
            {
                continue;
            }

            // An unparsable line is dropped and reading continues with the next line.
            JournalRecord? record = TryParse(line);
            if (record is not null)
            {
                records.Add(record);
            }
        }

        return records;
    }

    /// <summary>Reads the journal of one server pair (its file path is derived from the pair).</summary>
    public static IReadOnlyList<JournalRecord> ReadPair(MailboxEndpoint source, MailboxEndpoint target,
        string? directory = null) => Read(JournalPathFor(directory ?? DefaultDirectory, PairKeyOf(source, target)));

    /// <summary>We read the type field ourselves and map it to the record type; invalid JSON yields null.</summary>
    internal static JournalRecord? TryParse(string line)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(line);
            JsonElement root = document.RootElement;
            // Valid JSON that is not an object, such as 42 or [], is rejected.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // A missing or non-string type becomes the empty string and maps to Unknown. RawType
            // keeps the original text so unrecognised kinds stay visible.
            string type = String(root, "type") ?? string.Empty;
            // Every field is read from every line whatever its type, and absent ones stay null;
            // for example, a folder-start line yields a null Uid. For "source", Endpoint matches
            // only the object form and Text only the string form, so a given line fills at most
            // one of SourceMailbox and Source.
            return new JournalRecord
            {
                Type = type switch
                {
                    "session-start" => JournalRecordType.SessionStart,
                    "folder-start" => JournalRecordType.FolderStart,
                    "copied" => JournalRecordType.Copied,
                    "skipped" => JournalRecordType.Skipped,
                    "folder-done" => JournalRecordType.FolderDone,
                    "session-end" => JournalRecordType.SessionEnd,
                    _ => JournalRecordType.Unknown,
                },
                RawType = type,
                At = Date(root, "at"),
                SessionId = String(root, "sessionId"),
                SourceMailbox = Endpoint(root, "source"),
                TargetMailbox = Endpoint(root, "target"),
                Folders = Selections(root),
                Since = DateOnlyOf(String(root, "since")),
                Before = DateOnlyOf(String(root, "before")),
                Licensed = Bool(root, "licensed"),
                Source = Text(root, "source"),
                Target = Text(root, "target"),
                UidValidity = UInt(root, "uidValidity"),
                Uid = UInt(root, "uid"),
                TargetUid = UInt(root, "targetUid"),
                MessageId = String(root, "messageId"),
                Reason = String(root, "reason"),
                Detail = String(root, "detail"),
                Copied = Int(root, "copied"),
                Skipped = Int(root, "skipped"),
                Errors = Int(root, "errors"),
                TrialWithheld = Int(root, "trialWithheld"),
                Outcome = String(root, "outcome"),
                ErrorCode = String(root, "errorCode"),
            };
        }
        catch (JsonException)
        {
            // This covers the truncated last line a crashed writer can leave.
            return null;
        }
    }

    // `source` is an object in session-start and a string in the record lines — hence two different readers.
    private static string? String(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// This applies the same string-only check, which is why Source is null on session-start lines,
    /// where source is an object.
    /// </summary>
    private static string? Text(JsonElement root, string name) => String(root, name);

    /// <summary>
    /// Only JSON true or false counts; the string "true" or the number 1 yields null.
    /// </summary>
    private static bool? Bool(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value)
        && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    /// <summary>
    /// TryGetInt32 rejects fractions and out-of-range values, so 3.5 yields null.
    /// </summary>
    private static int? Int(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out int number)
            ? number
            : null;

    /// <summary>
    /// Negative values and values above 4294967295 yield null. A copied line with uid -1 therefore
    /// has a null Uid and is left out of the CopiedIndex.
    /// </summary>
    private static uint? UInt(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetUInt32(out uint number)
            ? number
            : null;

    /// <summary>
    /// A missing or unparsable timestamp becomes default(DateTimeOffset), the minimum value, rather
    /// than failing the line.
    /// </summary>
    private static DateTimeOffset Date(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value)
        && value.ValueKind == JsonValueKind.String
        && DateTimeOffset.TryParse(value.GetString(), CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateTimeOffset result)
            ? result
            : default;

    /// <summary>
    /// Null or malformed text makes TryParse fail and yields null.
    /// </summary>
    private static DateOnly? DateOnlyOf(string? text) =>
        DateOnly.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly result)
            ? result
            : null;

    private static JournalEndpoint? Endpoint(JsonElement root, string name)
    {
        // Only the object form written by Describe is accepted here.
        if (!root.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Missing members become empty strings and port 0, so Revive still gets a complete
        // endpoint to parse.
        return new JournalEndpoint(
            String(value, "host") ?? string.Empty,
            Int(value, "port") ?? 0,
            String(value, "userName") ?? string.Empty,
            String(value, "security") ?? string.Empty,
            String(value, "auth") ?? string.Empty,
            String(value, "provider") ?? string.Empty);
    }

    private static IReadOnlyList<JournalFolderSelection>? Selections(JsonElement root)
    {
        // An absent folders array gives null, not an empty list, so the caller can tell the two
        // cases apart.
        if (!root.TryGetProperty("folders", out JsonElement value) || value.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var selections = new List<JournalFolderSelection>();
        foreach (JsonElement item in value.EnumerateArray())
        {
            // Non-object items are skipped, and a missing selected flag counts as selected.
            if (item.ValueKind == JsonValueKind.Object)
            {
                selections.Add(new JournalFolderSelection(
                    String(item, "source") ?? string.Empty,
                    String(item, "target") ?? string.Empty,
                    Bool(item, "selected") ?? true,
                    String(item, "noteCode")));
            }
        }

        return selections;
    }

    // --- Aggregations for resuming and for listing unfinished migrations ---------------

    /// <summary>
    /// What the resumption rests on: the messages already copied, by source (folder, UIDVALIDITY, UID).
    /// We build it from the journal itself.
    /// </summary>
    public static CopiedIndex BuildCopiedIndex(IEnumerable<JournalRecord> records)
    {
        // records must not be null, because it is enumerated below.
        ArgumentNullException.ThrowIfNull(records);
        var index = new CopiedIndex();
        foreach (JournalRecord record in records)
        {
            // Only copied records with all three keys count. Every session in the list
            // contributes, including completed ones, so the index spans the whole history passed
            // in.
            if (record.Type == JournalRecordType.Copied && record.Source is { } src
                && record.UidValidity is { } validity && record.Uid is { } uid)
            {
                // A triple recorded twice collapses to one entry in the set.
                index.Add(src, validity, uid);
            }
        }

        return index;
    }

    /// <summary>Unfinished migrations from the journal files in the given (or default) folder.</summary>
    public static IReadOnlyList<UnfinishedMigration> FindUnfinished(string? directory = null)
    {
        // A null directory means DefaultDirectory, and a directory that does not exist yields no
        // results.
        string dir = directory ?? DefaultDirectory;
        if (!Directory.Exists(dir))
        {
            return Array.Empty<UnfinishedMigration>();
        }

        var result = new List<UnfinishedMigration>();
        // The *.jsonl pattern excludes the -report.txt files. Enumeration order is not defined, so
        // the result order is not either.
        foreach (string path in Directory.EnumerateFiles(dir, "*.jsonl"))
        {
            UnfinishedMigration? unfinished = UnfinishedOf(path);
            if (unfinished is not null)
            {
                result.Add(unfinished);
            }
        }

        return result;
    }

    /// <summary>
    /// What counts as unfinished: a <c>session-start</c> after the last <c>session-end</c>
    /// with the outcome "completed". The start time comes from the first such session; the
    /// mailboxes, folders and date filter from the latest one. The count is the number of
    /// copied records since the last completed session.
    /// </summary>
    private static UnfinishedMigration? UnfinishedOf(string path)
    {
        IReadOnlyList<JournalRecord> records;
        try
        {
            // Only an IOException makes this file count as not unfinished; any other exception
            // propagates.
            records = Read(path);
        }
        catch (IOException)
        {
            return null;
        }

        // The last completed session-end is found by scanning backwards. If there is none, -1
        // makes the next loop start at record 0.
        int lastCompleted = -1;
        for (int i = records.Count - 1; i >= 0; i--)
        {
            if (records[i].Type == JournalRecordType.SessionEnd && records[i].Outcome == JournalOutcomes.Completed)
            {
                lastCompleted = i;
                break;
            }
        }

        JournalRecord? candidate = null;
        JournalRecord? latestStart = null;
        int copiedSinceCompleted = 0;
        // Trace: for [start A, copied, end "completed", start B, copied, copied, start C, copied],
        // lastCompleted is 2, candidate is B, latestStart is C and the count is 3.
        for (int i = lastCompleted + 1; i < records.Count; i++)
        {
            switch (records[i].Type)
            {
                case JournalRecordType.SessionStart:
                    // ??= keeps the first start after the completion point, while latestStart
                    // keeps being overwritten.
                    candidate ??= records[i];
                    latestStart = records[i];
                    break;
                case JournalRecordType.Copied:
                    // Each copied record after the completion point adds one, and this total is
                    // passed on as the count.
                    copiedSinceCompleted++;
                    break;
            }
        }

        // Null when no session started after the last completed end, or when the latest start
        // lacks either endpoint object.
        if (candidate is null || latestStart?.SourceMailbox is null || latestStart.TargetMailbox is null)
        {
            return null;
        }

        // Folders come from the latest start, and an absent list becomes empty. The third
        // FolderMapping argument is passed as true for every entry.
        IReadOnlyList<FolderMapping> folders = (latestStart.Folders ?? Array.Empty<JournalFolderSelection>())
            .Select(f => new FolderMapping(f.Source, f.Target, true, f.Selected, f.NoteCode))
            .ToArray();

        // The pair key is the file name without extension. The start time is the earliest
        // unfinished session's start, even though the endpoints and filter come from the latest
        // one.
        return new UnfinishedMigration(
            Path.GetFileNameWithoutExtension(path),
            Revive(latestStart.SourceMailbox),
            Revive(latestStart.TargetMailbox),
            candidate.At,
            copiedSinceCompleted,
            folders,
            new DateFilter(latestStart.Since, latestStart.Before));
    }

    /// <summary>
    /// Case-sensitive Enum.TryParse; an unknown name falls back to StartTLS, Password or Generic.
    /// </summary>
    private static MailboxEndpoint Revive(JournalEndpoint endpoint) => new(
        endpoint.Host,
        endpoint.Port,
        Enum.TryParse(endpoint.Security, out SecurityMode security) ? security : SecurityMode.StartTls,
        endpoint.UserName,
        Enum.TryParse(endpoint.Auth, out AuthKind auth) ? auth : AuthKind.Password,
        Enum.TryParse(endpoint.Provider, out ProviderKind provider) ? provider : ProviderKind.Generic);

    public void Dispose()
    {
        // Holding _gate means disposal cannot run in the middle of another section that holds the
        // same lock.
        lock (_gate)
        {
            _stream.Dispose();
        }
    }

    /// <summary>
    /// CamelCase leaves the anonymous members' names unchanged, and null members are omitted.
    /// Non-indented output keeps each object on one line, which the ReadLine-based reader relies
    /// on.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };
}
