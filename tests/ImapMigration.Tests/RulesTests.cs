/*
 * Tests the pure rules beneath the jobs, each on hand-built input with no server: folder mapping,
 * the trial's choice of letters, the dedup key for letters without a Message-ID, the
 * classification of server failures into check codes, and the rating prompt's cooldowns together
 * with the buy link's partner codes.
 */
using ImapMigration.Core.Model;
using ImapMigration.Transport.Connection;
using ImapMigration.Transport.Migration;
using PelroDex.Rating;
using Xunit;

namespace ImapMigration.Tests;

/// <summary>The rules the jobs rest on, part by part.</summary>
public sealed class RulesTests
{
    [Fact]
    public void FoldersMapByRoleThenByNameAndNewOnesTakeTheTargetSeparator()
    {
        // Source folders use '.' as the separator; Parent, with zero counts and false flags, is
        // left out of the map, which leaves 4 entries.
        var source = new[]
        {
            new MailFolderInfo("INBOX", '.', FolderRole.Inbox, false, 5, 1, true, false),
            new MailFolderInfo("Sent Items", '.', FolderRole.Sent, false, 5, 1, true, false),
            new MailFolderInfo("Archive.2024", '.', FolderRole.None, false, 5, 1, true, false),
            new MailFolderInfo("All Mail", '.', FolderRole.All, true, 5, 1, true, true),
            new MailFolderInfo("Parent", '.', FolderRole.None, false, 0, 0, false, false),
        };
        // The target uses '/' and holds only INBOX and Sent.
        var target = new[]
        {
            new MailFolderInfo("INBOX", '/', FolderRole.Inbox, false, 0, 1, true, false),
            new MailFolderInfo("Sent", '/', FolderRole.Sent, true, 0, 1, true, false),
        };
        var map = new FolderMapper().Map(source, target, ProviderKind.Generic, ProviderKind.Generic).ToDictionary(m => m.Source);

        Assert.Equal(4, map.Count);
        // Sent Items matches Sent by role although the names differ, and is marked as existing.
        Assert.Equal(new FolderMapping("Sent Items", "Sent", true, true), map["Sent Items"]);
        // Archive.2024 has no counterpart, so it is renamed with the target separator and noted as
        // to be created.
        Assert.Equal(new FolderMapping("Archive.2024", "Archive/2024", false, true, FolderNoteCodes.WillBeCreated), map["Archive.2024"]);
        Assert.False(map["All Mail"].Selected);
        Assert.Equal(FolderNoteCodes.GmailAllMailDuplicates, map["All Mail"].NoteCode);
    }

    [Fact]
    public void TheTrialKeepsTheNewestLettersAndCountsTheRest()
    {
        var day = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // With a limit of 2 over letters dated day+3, day, day+9 and undated, the two newest, 3
        // and 1, are kept; the undated one is not.
        var window = TrialWindow.Select(new (uint, DateTimeOffset?)[] { (1, day.AddDays(3)), (2, day), (3, day.AddDays(9)), (4, null) }, 2);
        Assert.Equal(new uint[] { 1, 3 }, window.Order());
        // Of 3, 2 and 4, only 3 is in the window; 2 and 4 are counted as withheld.
        var (eligible, withheld) = TrialWindow.Apply(new uint[] { 3, 2, 4 }, window);
        Assert.Equal(new uint[] { 3 }, eligible);
        Assert.Equal(2, withheld);
    }

    [Fact]
    public void ALetterWithoutMessageIdIsKnownByDateSenderSubjectAndSize()
    {
        string key = DedupFingerprint.KeyOf(null, "Mon, 1 Jan 2024", "Ann <ann@test.local>", "Hi", 100);
        // A blank Message-ID counts as none, and the sender is compared by address alone, ignoring
        // the display name and letter case.
        Assert.Equal(key, DedupFingerprint.KeyOf(" ", "Mon, 1 Jan 2024", "\"A. N.\" <ANN@test.local>", "Hi", 100));
        Assert.NotEqual(key, DedupFingerprint.KeyOf(null, "Tue, 2 Jan 2024", "Ann <ann@test.local>", "Hi", 100));
        // A present Message-ID alone makes the key, wrapped in angle brackets.
        Assert.Equal("<id@x>", DedupFingerprint.KeyOf("id@x", "Mon, 1 Jan 2024", "ann@test.local", "Hi", 100));
    }

    [Fact]
    public void ServerWordsDecideTheCheckCode()
    {
        Assert.Equal("AUTH_APP_PASSWORD_REQUIRED", ImapErrorClassifier.FromServerText("NO [AUTHENTICATIONFAILED] Application-specific password required"));
        Assert.Equal("THROTTLED", ImapErrorClassifier.FromServerText("NO Too many simultaneous connections"));
        Assert.Null(ImapErrorClassifier.FromServerText("OK done"));
        var timeout = new TimeoutException();
        // A timeout at the TLS stage reads as a silent server under implicit TLS but as a TLS
        // failure under STARTTLS.
        Assert.Equal("SERVER_SILENT", ImapErrorClassifier.Classify(CheckStage.Tls, SecurityMode.SslTls, timeout, true, null, null).Code);
        Assert.Equal("TLS_FAILED", ImapErrorClassifier.Classify(CheckStage.Tls, SecurityMode.StartTls, timeout, true, null, null).Code);
        Assert.Equal("AUTH_FAILED", ImapErrorClassifier.Classify(CheckStage.Login, SecurityMode.None, new Exception("x"), false, null, "A1 NO Login failed").Code);
    }

    [Fact]
    public void ThePromptKeepsItsCooldownsAndTheBuyLinkDropsHouseCodes()
    {
        // Time runs in RatingRules.Day units; starting at 400 days keeps every subtraction below
        // positive.
        long now = 400 * RatingRules.Day;
        var policy = new RatingPolicy { MinSuccess = 0, MinDays = 0, CooldownRated = 180 };
        bool Show(RatingStateData state, int major = 3) =>
            RatingRules.ShouldShow(new RatingSnapshot { Policy = policy, State = state, Now = now, MajorVersion = major });
        Assert.True(Show(new RatingStateData()));
        Assert.False(Show(new RatingStateData { State = 2 }));
        var rated = new RatingStateData { State = 3, RatedVer = 3, LastShown = now - 45 * RatingRules.Day };
        // Rated 45 days ago at version 3 falls inside the 180-day cooldown; a new major version
        // lifts it.
        Assert.False(Show(rated));
        Assert.True(Show(rated, major: 4));
        // An unreadable state file suppresses the prompt.
        Assert.False(Show(new RatingStateData { Unreadable = true }));

        // The code " s.o " comes back empty, and the other brand name inside a partner code is
        // swapped for the one used here.
        Assert.Equal("", BuyLink.CleanPartnerCode(" s.o "));
        Assert.Equal("galtetraPartner", BuyLink.CleanPartnerCode("PelroDexPartner"));
        // With the first flag set, the affiliate is a fixed store id, whatever the other arguments
        // are.
        Assert.Equal("WinStore-App", BuyLink.AffiliateId(true, "", "partner", "***"));
    }
}
