/*
 * Drives the router's mailbox, folder and migration commands against a live IMAP server on local
 * ports 10143 and 10993, and checks the results through separate MailKit connections. Each test
 * instance gets fresh random source and target user names, so Seed writes letters into an empty
 * source mailbox and TargetCount sees only what that test's migration put in the target. Connected
 * returns a router with both sides joined, which planning and starting a migration need first. The
 * last test feeds RawAppendCommand a scripted reply stream instead of a server.
 */
using System.Text.Json;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using Xunit;

namespace ImapMigration.Tests;

/// <summary>The mailbox and migration jobs against the local dovecot (tests/imap-server/start.sh).</summary>
public sealed class ImapTests
{
    /// <summary>
    /// Eight hex characters of a new GUID keep each test's mailboxes apart from those of other
    /// tests and of earlier runs.
    /// </summary>
    private readonly string _source = "src-" + Guid.NewGuid().ToString("N")[..8] + "@test.local";
    private readonly string _target = "dst-" + Guid.NewGuid().ToString("N")[..8] + "@test.local";

    /// <summary>
    /// Builds a connect or check payload; the port follows the security mode: 10993 for SslTls,
    /// 10143 for StartTls or None.
    /// </summary>
    private static object Side(string side, string user, string security = "StartTls", string password = "secret") => new
    {
        side, host = "localhost", port = security == "SslTls" ? 10993 : 10143, security, userName = user, password,
    };

    /// <summary>
    /// Selects each named folder for copying onto a target folder of the same name.
    /// </summary>
    private static object Folders(params string[] names) =>
        new { folders = names.Select(n => new { source = n, target = n, selected = true }).ToArray() };

    /// <summary>Gives the source user letters in folders, through plain IMAP.</summary>
    private async Task Seed(params (string Folder, int Count)[] folders)
    {
        using var client = new ImapClient();
        // Seeding uses plain IMAP on 10143 without TLS, independent of the router's own connection
        // code.
        await client.ConnectAsync("127.0.0.1", 10143, MailKit.Security.SecureSocketOptions.None);
        await client.AuthenticateAsync(_source, "secret");
        foreach (var (name, count) in folders)
        {
            // INBOX already exists; any other folder is created under the first personal namespace
            // before letters are appended.
            IMailFolder folder = name == "INBOX" ? client.Inbox : await client.GetFolder(client.PersonalNamespaces[0]).CreateAsync(name, true);
            for (int i = 1; i <= count; i++)
            {
                // Each letter gets a Message-ID unique to folder, number and source user, and
                // dates one day apart starting 2 Jan 2024, so dedup and the trial's newest-first
                // choice have distinct values to work on.
                var message = new MimeMessage { Subject = $"{name} {i}", MessageId = $"{name}-{i}-{_source}", Date = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero).AddDays(i) };
                message.From.Add(MailboxAddress.Parse("ann@test.local"));
                message.Body = new TextPart("plain") { Text = $"Letter {i}" };
                await folder.AppendAsync(message);
            }
        }
        await client.DisconnectAsync(true);
    }

    private async Task<int> TargetCount(string folder)
    {
        using var client = new ImapClient();
        await client.ConnectAsync("127.0.0.1", 10143, MailKit.Security.SecureSocketOptions.None);
        await client.AuthenticateAsync(_target, "secret");
        var status = await client.GetFolderAsync(folder);
        // STATUS fetches only the message count, without selecting the folder.
        await status.StatusAsync(StatusItems.Count);
        return status.Count;
    }

    private async Task<(Transport.Bridge.AppCommandRouter Router, RecordingHost Host)> Connected()
    {
        var (router, host) = TestData.Start();
        // The source is joined without TLS and the target over implicit TLS, so both connection
        // paths are exercised.
        await router.Run("mailbox.connect", Side("source", _source, "None"));
        await router.Run("mailbox.connect", Side("target", _target, "SslTls"));
        return (router, host);
    }

    [Fact]
    public async Task ACheckWithAWrongPasswordFailsAtTheLoginStage()
    {
        var (router, host) = TestData.Start();
        var result = await router.Run("mailbox.check", Side("source", _source, password: "wrong"));
        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.Equal("AUTH_FAILED", result.GetProperty("errorCode").GetString());
        var stages = host.Events.Where(e => e.Name == "mailbox.checkStage").Select(e => e.Payload.GetProperty("stage").GetString() + ":" + e.Payload.GetProperty("status").GetString());
        // The stages arrive in this order; after the failed login, the folder listing is reported
        // as skipped rather than run.
        Assert.Equal(new[] { "dns:ok", "connect:ok", "tls:ok", "capability:ok", "login:failed", "listFolders:skipped" }, stages);
    }

    [Fact]
    public async Task ConnectListsTheFoldersAndMapMatchesThemOntoTheTarget()
    {
        await Seed(("INBOX", 1), ("Work", 1));
        var (router, _) = TestData.Start();
        var connected = await router.Run("mailbox.connect", Side("source", _source, "SslTls"));
        var names = connected.GetProperty("folders").EnumerateArray().Select(f => f.GetProperty("fullName").GetString()).ToList();
        Assert.Contains("Work", names);
        // Sent appears though Seed made only INBOX and Work, so it comes from the server's own
        // folders.
        Assert.Contains("Sent", names);
        await router.Run("mailbox.connect", Side("target", _target));

        var map = (await router.Run("folders.map")).EnumerateArray().ToDictionary(m => m.GetProperty("source").GetString()!);
        Assert.True(map["Sent"].GetProperty("targetExists").GetBoolean());
        Assert.Equal("WILL_BE_CREATED", map["Work"].GetProperty("noteCode").GetString());
        Assert.False(map["Trash"].GetProperty("selected").GetBoolean());
        await router.Run("mailbox.disconnect", new { side = "target" });
        // With the target disconnected, mapping has no side to match against and is refused.
        Assert.Equal("BAD_REQUEST", await router.Fails("folders.map"));
    }

    [Fact]
    public async Task StartCopiesTheLettersOnceAndATrialStopsAtItsLimit()
    {
        await Seed(("INBOX", 30), ("Work", 2));
        var (router, host) = await Connected();
        var plan = await router.Run("migration.plan", Folders("INBOX", "Work"));
        // Worked numbers: INBOX's 30 letters over the trial limit of 25 leave 5 withheld, and 25
        // plus Work's 2 give 27 planned, so the limit is counted per folder here.
        Assert.Equal(27, plan.GetProperty("planned").GetInt32());
        Assert.Equal(5, plan.GetProperty("trialWithheld").GetInt32());

        await router.Run("migration.start", Folders("INBOX", "Work"));
        var finished = await host.Finished();
        Assert.Equal("completed", finished.GetProperty("outcome").GetString());
        Assert.Equal(27, finished.GetProperty("totals").GetProperty("copied").GetInt32());
        Assert.Contains(host.Events, e => e.Name == "migration.progress" && e.Payload.GetProperty("phase").GetString() == "copying");
        Assert.Equal(25, await TargetCount("INBOX"));
        Assert.Equal(2, await TargetCount("Work"));
        // The report lists Work with its copied count of 2 in a fixed-width column.
        Assert.Contains("Work                                          2", File.ReadAllText(finished.GetProperty("reportPath").GetString()!));

        // A second router against the same two mailboxes repeats the run: all 27 letters are found
        // present and skipped, none are copied, and the target INBOX still holds 25.
        var (again, againHost) = await Connected();
        await again.Run("migration.start", Folders("INBOX", "Work"));
        var second = await againHost.Finished();
        Assert.Equal(0, second.GetProperty("totals").GetProperty("copied").GetInt32());
        Assert.Equal(27, second.GetProperty("totals").GetProperty("skippedExisting").GetInt32());
        Assert.Equal(25, await TargetCount("INBOX"));
    }

    [Fact]
    public async Task AStoppedRunIsFoundAsUnfinishedAndItsJournalOpens()
    {
        await Seed(("INBOX", 20));
        var (router, host) = await Connected();
        // Stop is refused while no migration is running.
        Assert.Equal("BAD_REQUEST", await router.Fails("migration.stop"));
        await router.Run("migration.start", Folders("INBOX"));
        // Stopping right after start answers stopping true; the run then finishes with outcome
        // stopped instead of completed.
        Assert.True((await router.Run("migration.stop")).GetProperty("stopping").GetBoolean());
        var finished = await host.Finished();
        Assert.Equal("stopped", finished.GetProperty("outcome").GetString());

        // The stopped run is the only unfinished one, and it names the target user.
        JsonElement unfinished = Assert.Single((await router.Run("migration.unfinished")).EnumerateArray());
        Assert.Equal(_target, unfinished.GetProperty("target").GetProperty("userName").GetString());

        // The report path is rebuilt from the data directory, the journal folder and the pair key.
        string report = Path.Combine(ImapMigration.Core.Storage.AppPaths.DataDirectory, "journal", unfinished.GetProperty("pairKey").GetString() + "-report.txt");
        Assert.True((await router.Run("journal.open", new { reportPath = report })).GetProperty("opened").GetBoolean());
        Assert.Contains(report, host.Opened);
        // A path outside that journal folder is refused with BAD_REQUEST.
        Assert.Equal("BAD_REQUEST", await router.Fails("journal.open", new { reportPath = "/etc/passwd" }));
    }

    /// <summary>A server that reads the APPEND command, then answers with the given lines; what the client sends after is dropped.</summary>
    private sealed class ScriptedChannel(string replies) : ImapMigration.Transport.Contracts.IRawImapChannel
    {
        public Stream Stream { get; } = new Replies(System.Text.Encoding.ASCII.GetBytes(replies));
        /// <summary>
        /// The tag is fixed at A1, so the tagged OK line in the script answers the command.
        /// </summary>
        public string NextTag() => "A1";
        public ValueTask DisposeAsync() => default;

        private sealed class Replies(byte[] lines) : MemoryStream(lines)
        {
            /// <summary>
            /// Writes are dropped so that the command's APPEND line and literal neither overwrite
            /// the scripted replies nor move the shared stream position past them.
            /// </summary>
            public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default) => default;
        }
    }

    [Fact]
    public async Task AnAppendWaitsPastAnUntaggedLineForTheContinuation()
    {
        // An untagged EXISTS comes before the + continuation; the command must read past it before
        // sending the literal, then take UID 9 from APPENDUID 7 9 in the tagged OK.
        var channel = new ScriptedChannel("* 4 EXISTS\r\n+ go ahead\r\nA1 OK [APPENDUID 7 9] done\r\n");
        // No flags, the Unix epoch as the internal date, and a 5-byte literal of zeros whose
        // length matches the size argument.
        var result = await ImapMigration.Transport.Migration.RawAppendCommand.ExecuteAsync(channel, "INBOX", [],
            DateTimeOffset.UnixEpoch, new MemoryStream(new byte[5]), 5);
        Assert.True(result.Ok);
        Assert.Equal(9u, result.Uid);
    }
}
