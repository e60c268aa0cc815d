/*
 * Test helpers give each test a new temporary data directory, a router built by
 * Program.CreateRouter around a RecordingHost, and JSON round trips for commands. Start assigns
 * the process-wide AppPaths.DataDirectory, so the assembly runs tests one at a time. RecordingHost
 * keeps pushed events and opened targets for later assertions.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ImapMigration.Core.Storage;
using ImapMigration.Start;
using ImapMigration.Transport.Bridge;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImapMigration.Tests;

internal static class TestData
{
    /// <summary>
    /// The N format gives 32 hex digits without hyphens, so each call makes a distinct folder under
    /// imm-tests.
    /// </summary>
    public static string NewDirectory()
    {
        string dir = Path.Combine(Path.GetTempPath(), "imm-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A fresh data directory and the router as the start joins it.</summary>
    public static (AppCommandRouter Router, RecordingHost Host) Start(bool mock = false)
    {
        AppPaths.DataDirectory = NewDirectory();
        var host = new RecordingHost();
        return (Program.CreateRouter(host, mock), host);
    }

    /// <summary>Runs a command and returns its result as JSON, the way the start prints it.</summary>
    public static async Task<JsonElement> Run(this AppCommandRouter router, string command, object? payload = null)
    {
        // A null payload becomes an empty JSON object, so a command always receives an object to
        // parse.
        object? result = await router.HandleAsync(command, UiPayload.Parse(JsonSerializer.Serialize(payload ?? new { })));
        return JsonSerializer.SerializeToElement(result, Program.Json);
    }

    /// <summary>
    /// Passes only when the command throws UiCommandException, and returns that exception's Code.
    /// </summary>
    public static async Task<string> Fails(this AppCommandRouter router, string command, object? payload = null) =>
        (await Assert.ThrowsAsync<UiCommandException>(() => router.Run(command, payload))).Code;
}

/// <summary>A window host that keeps what the router asks of it.</summary>
internal sealed class RecordingHost : IUiHostServices
{
    public ConcurrentQueue<(string Name, JsonElement Payload)> Events { get; } = new();
    public ConcurrentQueue<string> Opened { get; } = new();

    public void PushEvent(string name, object? payload) => Events.Enqueue((name, JsonSerializer.SerializeToElement(payload, Program.Json)));
    public void OpenUrl(string url) => Opened.Enqueue(url);
    public void OpenPath(string path) => Opened.Enqueue(path);
    public void Exit() => Opened.Enqueue("exit");

    public async Task<JsonElement> Finished(TimeSpan? within = null)
    {
        var until = DateTime.UtcNow + (within ?? TimeSpan.FromSeconds(60));
        while (DateTime.UtcNow < until)
        {
            // Each pass rescans the whole queue, so an event pushed before the call still counts.
            // Polling repeats every 50 ms until the deadline, which is 60 s by default.
            foreach (var (name, payload) in Events)
                if (name == "migration.finished") return payload;
            await Task.Delay(50);
        }
        throw new TimeoutException("no migration.finished event");
    }
}
