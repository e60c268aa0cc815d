/*
 * Drives ConsoleHost and the router the way the console program does. The first test feeds typed
 * lines and reads the printed output, one line per command, checking results and error codes; the
 * second runs a full check, connect, map, plan and migration through the mock services.
 */
using ImapMigration.Start;
using Xunit;

namespace ImapMigration.Tests;

public sealed class StartTests
{
    [Fact]
    public async Task TypedCommandsPrintTheirResultsOrTheirErrorCodes()
    {
        var (router, _) = TestData.Start();
        var output = new StringWriter();
        // The router keeps TestData's host for pushed events, so this console prints only command
        // results, one line each.
        var host = new ConsoleHost(output);
        foreach (string line in new[]
        {
            "app.ping", "app.setLanguage {\"language\":\"de\"}", "app.settings", "providers.list",
            "providers.detect {\"email\":\"x@hotmail.com\"}", "microsoft.consentInfo {\"address\":\"a@contoso.com\"}",
            "mailbox.check {\"host\":\"\",\"port\":993}", "mailbox.check {\"host\":\"h\",\"port\":0}", "folders.map", "no.such",
        })
            await host.RunAsync(router, line);

        // Splits on \n; the TrimEnd calls below drop a trailing \r where the writer ends lines
        // with \r\n.
        string[] lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("app.ping -> {\"pong\":true", lines[0]);
        Assert.Contains("\"language\":\"de\"", lines[2]);
        Assert.Contains("\"id\":\"icloud\"", lines[3]);
        Assert.Contains("\"id\":\"microsoft\"", lines[4]);
        // Error lines take the form: command !! code message.
        Assert.StartsWith("microsoft.consentInfo !! NOT_IMPLEMENTED", lines[5]);
        Assert.Equal("mailbox.check !! BAD_REQUEST endpoint.host is empty", lines[6].TrimEnd());
        Assert.Equal("mailbox.check !! BAD_REQUEST endpoint.port is 0", lines[7].TrimEnd());
        Assert.StartsWith("folders.map !! BAD_REQUEST", lines[8]);
        // A command the router doesn't know prints UNKNOWN instead of throwing.
        Assert.StartsWith("no.such !! UNKNOWN", lines[9]);
    }

    [Fact]
    public async Task TheMockWorldRunsAWholeMigration()
    {
        var (router, host) = TestData.Start(mock: true);
        var source = new { side = "source", host = "imap.example.com", port = 993, security = "SslTls", userName = "ann@example.com", password = "pw" };
        Assert.True((await router.Run("mailbox.check", source)).GetProperty("ok").GetBoolean());
        // Anonymous types accept with, so only the password changes for the failing check.
        Assert.Equal("AUTH_FAILED", (await router.Run("mailbox.check", source with { password = "wrong" })).GetProperty("errorCode").GetString());
        // Two checks of six stages each give 12 stage events.
        Assert.Equal(12, host.Events.Count(e => e.Name == "mailbox.checkStage"));

        await router.Run("mailbox.connect", source);
        await router.Run("mailbox.connect", new { side = "target", host = "imap.two.example", port = 993, userName = "bob@two.example", password = "pw" });
        var map = await router.Run("folders.map");
        Assert.Equal("INBOX", map[0].GetProperty("target").GetString());
        var folders = new { folders = new[] { new { source = "INBOX", target = "INBOX", selected = true } } };
        // The mock INBOX plan yields 25 letters, and all 25 are processed by the run.
        Assert.Equal(25, (await router.Run("migration.plan", folders)).GetProperty("planned").GetInt32());
        await router.Run("migration.start", folders);
        var finished = await host.Finished();
        Assert.Equal("completed", finished.GetProperty("outcome").GetString());
        Assert.Equal(25, finished.GetProperty("totals").GetProperty("processed").GetInt32());
    }
}
