/*
 * Writes journals for one fixed source and target pair into a new directory and reads them back
 * through MigrationJournal's finders and MigrationReport. The first test records a stopped run and
 * checks that it is found as unfinished, with its counts, date filter and folder choices; the
 * second checks that a completed run is not found, and that a torn last line is passed over when
 * reading.
 */
using ImapMigration.Core.Journal;
using ImapMigration.Core.Model;
using Xunit;

namespace ImapMigration.Tests;

public sealed class JournalTests
{
    private static readonly MailboxEndpoint Source = new("imap.one.test", 993, SecurityMode.SslTls, "Alice@One.test", AuthKind.Password, ProviderKind.Generic);
    private static readonly MailboxEndpoint Target = new("imap.two.test", 143, SecurityMode.StartTls, "bob@two.test", AuthKind.Password, ProviderKind.Generic);

    [Fact]
    public void AnInterruptedRunIsFoundAgainAndReported()
    {
        string dir = TestData.NewDirectory();
        // The second mapping is unselected, which found.Folders[1] must carry back.
        var folders = new[] { new FolderMapping("INBOX", "INBOX", true, true), new FolderMapping("Old", "Old", false, false, "WILL_BE_CREATED") };
        using (var journal = MigrationJournal.Open(Source, Target, dir))
        {
            journal.WriteSessionStart(Source, Target, new DateFilter(new DateOnly(2024, 1, 2), null), folders, licensed: false);
            journal.WriteFolderStart("INBOX", "INBOX", 7);
            // Two copied records, one with no Message-ID; both count toward Copied and toward the
            // copied index.
            journal.WriteCopied("INBOX", 7, 1, 10, "<a@b>");
            journal.WriteCopied("INBOX", 7, 2, 11, null);
            journal.WriteSkipped("INBOX", 7, 3, JournalSkipReasons.Exists, null);
            // The INBOX row in the report shows these counts, ending with the 4 letters the trial
            // withheld.
            journal.WriteFolderDone("INBOX", "INBOX", 2, 1, 0, trialWithheld: 4);
            journal.WriteSessionEnd(JournalOutcomes.Stopped, null);
        }

        // A stopped outcome still counts as unfinished.
        UnfinishedMigration found = Assert.Single(MigrationJournal.FindUnfinished(dir));
        Assert.Equal(MigrationJournal.PairKeyOf(Source, Target), found.PairKey);
        Assert.Equal(Target, found.Target);
        Assert.Equal(2, found.Copied);
        Assert.Equal(new DateOnly(2024, 1, 2), found.Filter.Since);
        Assert.False(found.Folders[1].Selected);

        var records = MigrationJournal.ReadPair(Source, Target, dir);
        Assert.Equal(2, MigrationJournal.BuildCopiedIndex(records).Count);
        string report = MigrationReport.Render(records);
        Assert.Contains("Outcome:   stopped", report);
        Assert.Matches(@"INBOX\s+2\s+1\s+0\s+0\s+4", report);
    }

    [Fact]
    public void ACompletedRunIsNotUnfinishedAndADamagedLineIsSkipped()
    {
        string dir = TestData.NewDirectory();
        using (var journal = MigrationJournal.Open(Source, Target, dir))
        {
            journal.WriteSessionStart(Source, Target, null, Array.Empty<FolderMapping>(), licensed: true);
            journal.WriteSessionEnd(JournalOutcomes.Completed, null);
        }
        // The using block has already closed the journal; the appended fragment of an unterminated
        // JSON record follows the two good lines, and reading returns only those two.
        File.AppendAllText(MigrationJournal.JournalPathFor(dir, MigrationJournal.PairKeyOf(Source, Target)), "{\"type\":\"copied\",\"sour");

        Assert.Empty(MigrationJournal.FindUnfinished(dir));
        Assert.Equal(2, MigrationJournal.ReadPair(Source, Target, dir).Count);
    }
}
