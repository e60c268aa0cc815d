/*
 * Turns a sequence of journal records into a per-folder plain-text migration report. Summarize
 * walks the records once and fills a Digest. Session records set the mailbox names, times, licence
 * flag and outcome, while folder records add to one FolderLine per source folder, kept in order of
 * first appearance. The Tally struct, passed by ref, holds the digest and a name-to-line
 * dictionary for that lookup. Render formats the digest as a fixed-width table, and Rebuild reads
 * the journal through MigrationJournal.Read and writes the rendered text through
 * AppPaths.WriteAllTextAtomic.
 */
using System.Globalization;
using System.Text;
using ImapMigration.Core.License;
using ImapMigration.Core.Storage;

namespace ImapMigration.Core.Journal;


/// <summary>
/// Builds the migration report from the journal: what went where, how many letters were
/// copied, how many were already at the destination, how many were too big, how many were
/// rejected, and how many were left over for the trial.
/// </summary>
public static class MigrationReport
{
    /// <summary>
    /// Plain-text report.
    /// </summary>
    public static string Render(IEnumerable<JournalRecord> records)
    {
        Digest d = Summarize(records);
        StringBuilder s = new StringBuilder();

        s.AppendLine(ProductInfo.Name + " - migration report");
        s.AppendLine("=====================================================");
        s.Append("From:      ").AppendLine(d.SourceMailbox ?? "-");
        s.Append("To:        ").AppendLine(d.TargetMailbox ?? "-");
        s.Append("Started:   ").AppendLine(Moment(d.StartedAt));
        s.Append("Finished:  ").AppendLine(Moment(d.FinishedAt));
        s.Append("Sessions:  ").AppendLine(d.Sessions.ToString(CultureInfo.InvariantCulture));
        s.Append("Outcome:   ").Append(d.LastOutcome ?? "in progress");
        // The error code is added in parentheses only when it is non-empty, for example "failed
        // (X)"; otherwise the line ends after the outcome.
        s.AppendLine(d.LastErrorCode is { Length: > 0 } code ? " (" + code + ")" : string.Empty);
        // A null Licensed value, where no session start reported one, prints as trial.
        s.Append("Licence:   ").AppendLine(d.Licensed == true ? "licensed" : "trial");
        s.AppendLine();

        s.AppendLine("Folder                                   copied  existed  too big  rejected  trial");
        s.AppendLine("-------------------------------------------------------------------------------");

        foreach (FolderLine f in d.Folders)
        {
            // The arrow form appears only when a non-empty target differs from the source, for
            // example "INBOX -> Archive"; otherwise only the source name is shown.
            string target = f.Target is { Length: > 0 } && f.Target != f.Source
                ? f.Source + " -> " + f.Target
                : f.Source;

            if (target.Length > 40)
            {
                // A 50-character name becomes "..." plus its last 37 characters, so every name
                // fits the 40-character column exactly.
                target = "..." + target.Substring(target.Length - 37);
            }

            // The pad widths 7, 9, 9, 10 and 7 right-align each count under its header; a number
            // longer than its width pushes the later columns to the right.
            s.Append(target.PadRight(40))
             .Append(f.Copied.ToString(CultureInfo.InvariantCulture).PadLeft(7))
             .Append(f.Existed.ToString(CultureInfo.InvariantCulture).PadLeft(9))
             .Append(f.TooLarge.ToString(CultureInfo.InvariantCulture).PadLeft(9))
             .Append(f.Rejected.ToString(CultureInfo.InvariantCulture).PadLeft(10))
             .AppendLine(f.TrialWithheld.ToString(CultureInfo.InvariantCulture).PadLeft(7));
        }

        s.AppendLine("-------------------------------------------------------------------------------");
        // The totals come from the Digest properties, which sum the folder lines.
        s.Append("TOTAL".PadRight(40))
         .Append(d.Copied.ToString(CultureInfo.InvariantCulture).PadLeft(7))
         .Append(d.Existed.ToString(CultureInfo.InvariantCulture).PadLeft(9))
         .Append(d.TooLarge.ToString(CultureInfo.InvariantCulture).PadLeft(9))
         .Append(d.Rejected.ToString(CultureInfo.InvariantCulture).PadLeft(10))
         .AppendLine(d.TrialWithheld.ToString(CultureInfo.InvariantCulture).PadLeft(7));

        // The note shows only when something was withheld and Licensed is false or null.
        if (d.TrialWithheld > 0 && d.Licensed != true)
        {
            s.AppendLine();
            s.AppendLine("Trial: only the newest letters of each folder were copied. Enter a licence key");
            s.AppendLine("and run the transfer again - the rest will follow, with no duplicates.");
        }

        return s.ToString();
    }

    /// <summary>
    /// Rebuilds the report from the journal on disk and writes it.
    /// </summary>
    public static void Rebuild(string journalPath, string reportPath)
    {
        // The whole journal is read and rendered before anything is written.
        string text = Render(MigrationJournal.Read(journalPath));
        AppPaths.WriteAllTextAtomic(reportPath, text);
    }

    /// <summary>
    /// One point in time as the report shows it, in local time; "-" where the step never ran.
    /// </summary>
    private static string Moment(DateTimeOffset? moment)
    {
        // Both null and default(DateTimeOffset) print as "-".
        return moment is { } t && t != default
            ? t.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : "-";
    }

    private static FolderLine Line(string source, ref Tally tally)
    {
        // Records with a null source are grouped under "?".
        string key = source ?? "?";

        // The first record for a folder creates its line and appends it to Folders, so report rows
        // follow first appearance; later records reuse the same line.
        if (!tally.ByFolder.TryGetValue(key, out FolderLine? line))
        {
            line = new FolderLine(key);
            tally.ByFolder[key] = line;
            tally.Digest.Folders.Add(line);
        }

        return line;
    }

    /// <summary>
    /// Counts the journal records into a digest, folder by folder.
    /// </summary>
    public static Digest Summarize(IEnumerable<JournalRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);

        Tally tally;
        tally.Digest = new Digest();
        // An ordinal comparer keeps "INBOX" and "Inbox" as separate rows.
        tally.ByFolder = new Dictionary<string, FolderLine>(StringComparer.Ordinal);
        Digest d = tally.Digest;

        foreach (JournalRecord r in records)
        {
            switch (r.Type)
            {
                case JournalRecordType.SessionStart:
                    d.Sessions++;
                    // Only the first session's start time is kept.
                    d.StartedAt = d.StartedAt ?? r.At;
                    // Mailbox names change only when a record carries one.
                    d.SourceMailbox = r.SourceMailbox?.UserName ?? d.SourceMailbox;
                    d.TargetMailbox = r.TargetMailbox?.UserName ?? d.TargetMailbox;
                    d.Licensed = r.Licensed ?? d.Licensed;
                    // These are cleared so that a session with no SessionEnd record reports "in
                    // progress".
                    d.LastOutcome = null;
                    d.LastErrorCode = null;
                    break;

                case JournalRecordType.FolderStart:
                {
                    FolderLine line = Line(r.Source, ref tally);

                    // Only a non-empty target overwrites the one already stored.
                    if (r.Target is { Length: > 0 } t)
                    {
                        line.Target = t;
                    }
                    break;
                }

                case JournalRecordType.Copied:
                    // Counts build up across all sessions in the journal.
                    Line(r.Source, ref tally).Copied++;
                    break;

                case JournalRecordType.Skipped:
                {
                    FolderLine line = Line(r.Source, ref tally);

                    // Other reasons, including TRIAL, are not counted here; the trial count comes
                    // from FolderDone.
                    switch (r.Reason)
                    {
                        case JournalSkipReasons.Exists: line.Existed++; break;
                        case JournalSkipReasons.TooLarge: line.TooLarge++; break;
                        case JournalSkipReasons.Rejected: line.Rejected++; break;
                    }
                    break;
                }

                case JournalRecordType.FolderDone:
                    if (r.TrialWithheld is { } held)
                    {
                        // This assigns rather than adds, so the folder's last FolderDone wins: 120
                        // withheld and then 0 in a licensed rerun shows 0.
                        Line(r.Source, ref tally).TrialWithheld = held;
                    }
                    break;

                case JournalRecordType.SessionEnd:
                    // Each session end overwrites these fields, so the last one reported stands.
                    d.FinishedAt = r.At;
                    d.LastOutcome = r.Outcome;
                    d.LastErrorCode = r.ErrorCode;
                    break;
            }
        }

        return d;
    }

    /// <summary>
    /// What the journal says, counted.
    /// </summary>
    public sealed class Digest
    {
        public string? SourceMailbox { get; internal set; }
        public string? TargetMailbox { get; internal set; }
        public DateTimeOffset? StartedAt { get; internal set; }
        public DateTimeOffset? FinishedAt { get; internal set; }
        public string? LastOutcome { get; internal set; }
        public string? LastErrorCode { get; internal set; }
        public bool? Licensed { get; internal set; }

        /// <summary>
        /// Sessions counts SessionStart records.
        /// </summary>
        public int Sessions { get; internal set; }
        /// <summary>
        /// The totals are recomputed from Folders on every read.
        /// </summary>
        public int Copied => Folders.Sum(f => f.Copied);
        public int Existed => Folders.Sum(f => f.Existed);
        public int TooLarge => Folders.Sum(f => f.TooLarge);
        public int Rejected => Folders.Sum(f => f.Rejected);
        public int TrialWithheld => Folders.Sum(f => f.TrialWithheld);

        public List<FolderLine> Folders { get; } = new List<FolderLine>();
    }

    public sealed class FolderLine
    {
        public FolderLine(string source)
        {
            Source = source;
            // Target stays empty until a FolderStart supplies one.
            Target = string.Empty;
        }

        public string Source { get; }
        public string Target { get; set; }
        public int Copied { get; set; }
        public int Existed { get; set; }
        public int TooLarge { get; set; }
        public int Rejected { get; set; }
        public int TrialWithheld { get; set; }
    }

    /// <summary>
    /// Tally groups the lookup dictionary with the digest so that Line can reach both.
    /// </summary>
    private struct Tally
    {
        public Dictionary<string, FolderLine> ByFolder;
        public Digest Digest;
    }
}
