/*
 * The start: a console host for AppCommandRouter. It wires the real services (or, with --mock,
 * the Bridge/Mocks), reads one command a line from standard input as `command {json payload}`,
 * prints each result as JSON and each pushed event as `event <name> <json>`, and ends on app.exit
 * or at the end of input (after a running migration has finished).
 *
 *   --mock        the simulated mailbox world instead of real IMAP servers
 *   --data DIR    the data directory (default: $IMM_DATA_DIR, else the user's local app data)
 *
 * IMM_ACTIVATION_URL and IMM_RATING_URL point the activation and rating servers elsewhere than
 * the local stand-ins of stubs/; IMM_MS_CLIENT_ID is the Microsoft app registration.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ImapMigration.Core.License;
using ImapMigration.Core.Storage;
using ImapMigration.Transport.Bridge;
using ImapMigration.Transport.Bridge.Mocks;
using ImapMigration.Transport.Connection;
using ImapMigration.Transport.Migration;
using ImapMigration.Transport.Providers;
using PelroDex.Rating;

namespace ImapMigration.Start;

public static class Program
{
    public const string StubUrl = "http://127.0.0.1:18080/";

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static async Task<int> Main(string[] args)
    {
        int data = Array.IndexOf(args, "--data");
        if (data >= 0 && data + 1 < args.Length)
        {
            AppPaths.DataDirectory = Path.GetFullPath(args[data + 1]);
        }

        var host = new ConsoleHost(Console.Out);
        using var router = CreateRouter(host, args.Contains("--mock"));
        router.StartRating(() => nint.Zero);
        while (!host.Exited && await Console.In.ReadLineAsync() is { } line)
        {
            await host.RunAsync(router, line);
        }
        while (router.IsMigrationRunning)
        {
            await Task.Delay(100);
        }
        return 0;
    }

    /// <summary>The router as the program joins it: real services, or the mocks.</summary>
    public static AppCommandRouter CreateRouter(IUiHostServices host, bool mock)
    {
        string journal = Path.Combine(AppPaths.DataDirectory, "journal");
        RatingUrls.Server = Environment.GetEnvironmentVariable(RatingUrls.ServerVariable) is { Length: > 0 } rating ? rating : StubUrl + "rating/";
        string? clientId = Environment.GetEnvironmentVariable("IMM_MS_CLIENT_ID");
        string activation = Environment.GetEnvironmentVariable("IMM_ACTIVATION_URL") is { Length: > 0 } url ? url : StubUrl;
        var connector = new MailboxConnector(new ConnectionOptions { MicrosoftClientId = clientId });
        var options = new AppRouterOptions
        {
            SettingsPath = Path.Combine(AppPaths.DataDirectory, "settings.json"),
            JournalRoot = AppPaths.DataDirectory,
            InstallerRegistryKey = @"Software\GalteTra\ImapMigration",
            ActivationHttpFactory = () => new HttpClient { BaseAddress = new Uri(activation), Timeout = TimeSpan.FromSeconds(20) },
            MicrosoftClientId = clientId,
            Providers = new ProviderCatalog(),
            Connector = mock ? new MockMailboxConnector() : connector,
            Browser = mock ? new MockMailboxBrowser() : new MailboxBrowser(connector),
            Mapper = mock ? new MockFolderMapper() : new FolderMapper(),
            Engine = mock ? new MockMigrationEngine(journal) : new MigrationEngine(connector, new MigrationOptions { JournalDirectory = journal }),
            MicrosoftSignIn = mock ? new MockMicrosoftSignIn() : new MicrosoftBrowserSignIn(clientId ?? string.Empty),
        };
        return new AppCommandRouter(host, options, new LicenseModule());
    }
}

/// <summary>The window host's services on a console: events, URLs and paths are printed.</summary>
public sealed class ConsoleHost : IUiHostServices
{
    private readonly TextWriter _out;

    public ConsoleHost(TextWriter output)
    {
        _out = TextWriter.Synchronized(output);
    }

    public bool Exited { get; private set; }

    public void PushEvent(string name, object? payload) => _out.WriteLine("event " + name + " " + JsonSerializer.Serialize(payload, Program.Json));

    public void OpenUrl(string url) => _out.WriteLine("open-url " + url);

    public void OpenPath(string path) => _out.WriteLine("open-path " + path);

    public void Exit() => Exited = true;

    /// <summary>Runs one typed line, `command {json}`, and prints its result or its error code.</summary>
    public async Task RunAsync(AppCommandRouter router, string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith('#'))
        {
            return;
        }

        int space = line.IndexOf(' ');
        string command = space < 0 ? line : line[..space];
        UiPayload payload = UiPayload.Parse(space < 0 ? null : line[(space + 1)..]);
        try
        {
            object? result = await router.HandleAsync(command, payload);
            _out.WriteLine(command + " -> " + JsonSerializer.Serialize(result, Program.Json));
        }
        catch (UiCommandException error)
        {
            _out.WriteLine(command + " !! " + error.Code + " " + error.Message);
        }
    }
}
