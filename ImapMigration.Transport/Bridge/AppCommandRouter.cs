/*
 * Takes UI command names with a JSON-like payload, logs them, and either hands rating commands to
 * a rating bridge built on first use or dispatches the rest through a switch to handlers backed by
 * the services in the options. Any failure that is not already a UiCommandException is translated
 * to one carrying a code before it reaches the UI. Two SideState objects hold each mailbox's
 * endpoint, credentials, folder list and Microsoft sign-in. Connecting fills them, and folder
 * mapping, planning and starting a migration read them, so both sides must connect first. A
 * migration runs on a background task and reports back only through pushed events. Logins seen
 * along the way are collected so that log lines sent with ratings can be scrubbed of them and of
 * folder names.
 */
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using ImapMigration.Core.License;
using ImapMigration.Core.Model;
using ImapMigration.Core.Settings;
using ImapMigration.Core.Storage;
using ImapMigration.Transport.Auth;
using ImapMigration.Transport.Common;
using ImapMigration.Transport.Contracts;
using PelroDex.Rating;

namespace ImapMigration.Transport.Bridge;

/// <summary>
/// Routes commands from the UI bridge to the app's services and pushes mailbox-check
/// and migration events back to the UI.
/// </summary>
public sealed class AppCommandRouter : IDisposable
{
    /// <summary>
    /// Copied into both the buy-link product and the rating product, so both always carry the same
    /// value.
    /// </summary>
    private const bool StoreBuildFlag = false;
    /// <summary>
    /// Same alternation that the scrubbing regexes below write out inline for a folder reported as
    /// gone.
    /// </summary>
    private const string GoneWords = "(?:not found|doesn['’]t exist|does not exist)";
    /// <summary>
    /// Pattern of a %PLACEHOLDER% token; the scrubber inserts %NAME% and %USER%, and the regex
    /// lookaheads below skip text already in this form.
    /// </summary>
    private const string ScrubLabel = "%[A-Za-z_]+%";

    /// <summary>
    /// Static description used for buy links and for the rating affiliate id; BuyLinkProduct swaps
    /// its registry keys when the options name an installer key.
    /// </summary>
    private static readonly BuyLinkProduct BuyLinkInfo = new()
    {
        BuyUrl = "https://galtetra.com/order/?id=104",
        Pid = 104,
        Code = "imm",
        Name = "ImapMigration",
        RegistryKeys = new[] { @"Software\pelrodex\ImapMigration", @"Software\GalteTra\ImapMigration" },
        StoreBuildFlag = StoreBuildFlag,
    };

    private readonly IUiHostServices _services;
    private readonly AppRouterOptions _options;
    private readonly ImapMigration.Core.License.LicenseModule _license;
    private readonly UserSettings _settings;
    /// <summary>
    /// Serialises licence-status reads so that evaluating and saving the settings there do not
    /// interleave; disposed in Dispose.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SideState _source = new(MailboxSide.Source);
    private readonly SideState _target = new(MailboxSide.Target);
    /// <summary>
    /// Guards _knownLogins, which UI commands fill and the rating scrub callback reads, possibly
    /// from other threads.
    /// </summary>
    private readonly object _loginsLock = new();
    /// <summary>
    /// Case-insensitive, so one login typed in different cases is stored once.
    /// </summary>
    private readonly HashSet<string> _knownLogins =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Token source and task of the latest migration; StartMigration replaces both, while
    /// StopMigration and Dispose cancel through _run.
    /// </summary>
    private CancellationTokenSource? _run;
    private Task? _runTask;
    /// <summary>
    /// Set on the first licence-status read, so the installer handoff is tried at most once per
    /// instance.
    /// </summary>
    private bool _handoffChecked;
    private bool _disposed;
    /// <summary>
    /// Built lazily by RatingModule; stays null until a rating command or StartRating needs it.
    /// </summary>
    private RatingBridge? _rating;
    private Func<nint>? _ratingWindow;

    public AppCommandRouter(
        IUiHostServices services,
        AppRouterOptions? options = null,
        ImapMigration.Core.License.LicenseModule? license = null)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _options = options ?? new AppRouterOptions();
        _license = license ?? new ImapMigration.Core.License.LicenseModule();
        // Settings supplied in the options win; otherwise they are loaded from SettingsPath, which
        // SaveSettings also writes back to.
        _settings = _options.Settings ?? UserSettings.Load(_options.SettingsPath);
    }

    public bool IsMigrationRunning
    {
        get
        {
            // Copied to a local so the null test and IsCompleted read the same task even if
            // StartMigration swaps _runTask meanwhile.
            Task? task = _runTask;
            return task != null && !task.IsCompleted;
        }
    }

    // ---------------------------------------------------------------
    //  dispatch
    // ---------------------------------------------------------------

    /// <summary>Handles one UI command. The bridge wires this method up.</summary>
    public async Task<object?> HandleAsync(string command, UiPayload payload, CancellationToken ct = default)
    {
        // A null or empty command throws ArgumentException here, before any logging or dispatch.
        ArgumentException.ThrowIfNullOrEmpty(command);

        // Rating commands are logged by name only and go around the error translation below, so
        // their failures reach the caller unchanged.
        if (RatingBridge.Handles(command))
        {
            AppLog.Write(LogLevel.Info, "ui: " + command);
            return await HandleRatingAsync(command, payload).ConfigureAwait(false);
        }

        AppLog.Write(LogLevel.Info, BridgeLog.Describe(command, payload));

        try
        {
            return await DispatchAsync(command, payload, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not UiCommandException)
        {
            // Turns any other exception into a coded UiCommandException; codes thrown by the
            // handlers themselves (BAD_REQUEST, UNKNOWN, NOT_IMPLEMENTED) pass the filter and are
            // rethrown as they are.
            var mapped = UiErrorMapper.Translate(ex);
            AppLog.Warn("ui: " + command + " failed with " + mapped.Code);
            throw mapped;
        }
    }

    private async Task<object?> DispatchAsync(string command, UiPayload payload, CancellationToken ct)
    {
        // Each case returns the object the UI receives as the command's result; cases with nothing
        // to report return null or an empty object.
        switch (command)
        {
            case "app.ping": return Ping();
            case "app.exit": _services.Exit(); return null;
            case "app.settings": return SettingsSnapshot();
            case "app.setLanguage": return SetLanguage(payload);

            case "license.status": return await LicenseStatusAsync(ct).ConfigureAwait(false);
            case "license.activate": return await ActivateAsync(payload, ct).ConfigureAwait(false);

            case "ui.openBuyPage":
                // The "source" field names the screen the buy request came from and goes into the
                // generated link.
                _services.OpenUrl(BuyUrlFor(payload.Str("source", "")));
                return null;
            case "ui.openUrl": return OpenHelpUrl(payload);

            case "providers.list": return Providers.All;
            case "providers.detect": return Providers.Detect(payload.Str("email", "").Trim());

            case "mailbox.check": return await CheckAsync(payload, ct).ConfigureAwait(false);
            case "mailbox.connect": return await ConnectAsync(payload, ct).ConfigureAwait(false);
            case "mailbox.disconnect": return Disconnect(payload);
            case "microsoft.consentInfo": return ConsentInfo(payload);

            case "folders.map": return MapFolders();

            case "migration.plan": return await PlanAsync(payload, ct).ConfigureAwait(false);
            case "migration.start": return StartMigration(payload);
            case "migration.stop": return StopMigration();
            // Throws NOT_IMPLEMENTED through the Engine property when no migration engine is
            // configured.
            case "migration.unfinished": return Engine.FindUnfinished();

            case "journal.open": return OpenJournal(payload);

            default:
                throw new UiCommandException(TransportErrorCodes.Unknown, "unknown command: " + command);
        }
    }

    // ---------------------------------------------------------------
    //  sides
    // ---------------------------------------------------------------

    private IProviderCatalog Providers => _options.Providers ?? throw NotWired("provider catalog");
    /// <summary>
    /// Each service property throws NOT_IMPLEMENTED on use when its option is null, so a partly
    /// configured router still answers the commands that don't need it.
    /// </summary>
    private IMailboxConnector Connector => _options.Connector ?? throw NotWired("mailbox connector");
    private IMailboxBrowser Browser => _options.Browser ?? throw NotWired("mailbox browser");
    private IFolderMapper Mapper => _options.Mapper ?? throw NotWired("folder mapper");
    private IMigrationEngine Engine => _options.Engine ?? throw NotWired("migration engine");

    private static UiCommandException NotWired(string what) =>
        new("NOT_IMPLEMENTED", what + " is not wired into this build");

    /// <summary>
    /// Any value other than Target selects the source side.
    /// </summary>
    private SideState Side(MailboxSide side) => side == MailboxSide.Target ? _target : _source;

    // ---------------------------------------------------------------
    //  app and settings
    // ---------------------------------------------------------------

    private static object Ping() => new
    {
        pong = true,
        product = ProductInfo.Name,
        version = ProductInfo.Version,
        serverTime = DateTimeOffset.Now.ToString("O"),
    };

    /// <summary>
    /// The language is reported as an empty string when none is saved; the journal folder is the
    /// configured journal root, or the app data folder, with "journal" appended.
    /// </summary>
    private object SettingsSnapshot() => new
    {
        language = _settings.Language ?? string.Empty,
        systemLanguage = System.Globalization.CultureInfo.CurrentUICulture.Name,
        trialLetterLimit = 25,
        journalDirectory = Path.Combine(
            _options.JournalRoot ?? AppPaths.DataDirectory, "journal"),
    };

    private object SetLanguage(UiPayload payload)
    {
        var language = payload.Str("language", "").Trim();
        // A blank language is stored as null, which makes StartRating and BuyUrlFor fall back to
        // the current UI culture's two-letter name.
        _settings.Language = language.Length == 0 ? null : language;
        SaveSettings();
        return new { };
    }

    private object OpenHelpUrl(UiPayload payload)
    {
        var url = payload.Str("url", "").Trim();
        // Only URLs accepted by IsAllowedHelpUrl are opened; anything else fails with BAD_REQUEST.
        if (!IsAllowedHelpUrl(url))
        {
            throw new UiCommandException("BAD_REQUEST", "url is not on the help allow-list: " + url);
        }

        _services.OpenUrl(url);
        return new { };
    }

    private bool IsAllowedHelpUrl(string url)
    {
        // Accepts only absolute https URLs, and then only by host: the path is never compared, so
        // any page on a provider's help host passes.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttps) return false;

        // A host qualifies when it equals, ignoring case, the host of any provider preset's
        // app-password help URL; presets whose help URL is empty or not absolute are skipped.
        foreach (ProviderPreset preset in Providers.All)
        {
            var helpUrl = preset.AppPasswordHelpUrl;
            if (!string.IsNullOrEmpty(helpUrl)
                && Uri.TryCreate(helpUrl, UriKind.Absolute, out Uri? helpUri)
                && string.Equals(helpUri.Host, uri.Host, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // The Microsoft sign-in host is allowed even when no preset points to it.
        return string.Equals(uri.Host, "login.microsoftonline.com", StringComparison.OrdinalIgnoreCase);
    }

    // ---------------------------------------------------------------
    //  mailbox
    // ---------------------------------------------------------------

    private async Task<object> CheckAsync(UiPayload payload, CancellationToken ct)
    {
        // Checking never writes the side's endpoint or password, so a check alone does not make a
        // side connected.
        var side = BridgePayloads.Side(payload);
        var endpoint = BridgePayloads.Endpoint(payload);
        var state = Side(side);
        // Logins are remembered before the check runs, so even a failed check's login is scrubbed
        // from later reports.
        RememberLogins(endpoint.UserName, payload.Str("email", ""));
        // For Microsoft accounts this can sign in and cache the sign-in on the side, which a later
        // connect for the same account reuses.
        var credentials = await CredentialsForAsync(state, endpoint, payload, ct).ConfigureAwait(false);
        var result = await Connector
            .CheckAsync(endpoint, credentials, new SyncProgress<CheckStageResult>(st => _services.PushEvent(
                "mailbox.checkStage",
                new
                {
                    side = BridgePayloads.Name(side),
                    stage = st.Stage,
                    status = st.Status,
                    errorCode = st.ErrorCode,
                    message = st.Message,
                    rawServerResponse = st.RawServerResponse,
                })),
                ct)
            .ConfigureAwait(false);
        if (result.Ok)
        {
            AppLog.Info(BridgePayloads.Name(side) + " mailbox check ok: "
                + endpoint.Host + ":" + endpoint.Port + " " + endpoint.Security);
        }
        else
        {
            // The log names the first stage with Error status; the code is taken from the result,
            // then from that stage, then "?".
            var failed = result.Stages.FirstOrDefault(st => st.Status == CheckStatus.Failed);
            // The raw server response is appended after " | ", the part of a line where
            // ScrubLogLine also replaces logins.
            AppLog.Warn(BridgePayloads.Name(side) + " mailbox check failed at "
                + (failed?.Stage.ToString() ?? "?") + ": " + (result.ErrorCode ?? failed?.ErrorCode ?? "?")
                + " | " + endpoint.Host + ":" + endpoint.Port + " " + endpoint.Security
                + (string.IsNullOrEmpty(failed?.RawServerResponse) ? string.Empty : " | " + failed.RawServerResponse));
        }
        // The whole result, including every stage, is returned to the UI; the stage events were
        // pushed while it ran.
        return result;
    }

    private async Task<object> ConnectAsync(UiPayload payload, CancellationToken ct)
    {
        var side = BridgePayloads.Side(payload);
        var endpoint = BridgePayloads.Endpoint(payload);
        var state = Side(side);
        RememberLogins(endpoint.UserName, payload.Str("email", ""));
        // Resolved before any state changes, so a rejected password or a failed sign-in leaves the
        // side as it was.
        var credentials = await CredentialsForAsync(state, endpoint, payload, ct).ConfigureAwait(false);

        var folders = await Browser.ListFoldersAsync(endpoint, credentials, ct).ConfigureAwait(false);
        // The side is updated only after folder listing succeeds, so a failed connect keeps the
        // previous connection's endpoint, credentials and folders.
        state.Endpoint = endpoint;
        state.Credentials = credentials;
        state.Folders = folders;
        // For Microsoft sign-in the account reported by the sign-in is shown and remembered;
        // otherwise the typed user name is.
        state.Account = state.SignIn is { } signIn && endpoint.Auth == AuthKind.MicrosoftOAuth
            ? signIn.Result.Account : endpoint.UserName;
        RememberLogins(state.Account);
        AppLog.Info(BridgePayloads.Name(side) + " mailbox connected: " + folders.Count + " folders");

        return new { side = BridgePayloads.Name(side), userName = state.Account, folders };
    }

    /// <summary>
    /// What a connect or a check should be logged in with. Microsoft uses the token the sign-in
    /// produced; anything else uses the password the user typed.
    /// </summary>
    private async Task<MailboxCredentials> CredentialsForAsync(
        SideState state,
        MailboxEndpoint endpoint,
        UiPayload payload,
        CancellationToken ct)
    {
        // Microsoft mailboxes authenticate with the token credentials from a sign-in, not with a
        // typed password.
        if (endpoint.Auth == AuthKind.MicrosoftOAuth)
        {
            // Reuse the token of the last sign-in, but only for the same account;
            // a different account signs in again.
            if (state.SignIn is { } cached
                && string.Equals(cached.LoginHint, endpoint.UserName, StringComparison.OrdinalIgnoreCase))
            {
                // Example: after signing in as one account, connecting with a different user name
                // misses here and signs in again, replacing the cached pair.
                return cached.Result.Credentials;
            }

            // NOT_IMPLEMENTED when no sign-in service is configured.
            IMicrosoftSignIn signIn = _options.MicrosoftSignIn
                ?? throw NotWired("Microsoft sign-in");
            MicrosoftSignInResult result = await signIn
                .SignInAsync(endpoint.UserName, ct)
                .ConfigureAwait(false);
            // Cached under the user name passed as login hint, not under the account the sign-in
            // returned.
            state.SignIn = (endpoint.UserName, result);
            RememberLogins(result.Account);
            return result.Credentials;
        }

        // The password is used exactly as typed, without trimming.
        var password = payload.Str("password", "");
        if (password.Length == 0)
        {
            // An empty password reuses the one already stored for the same host and user.
            if (state.Endpoint is { } existing && !string.IsNullOrEmpty(state.Credentials?.Password)
                && string.Equals(existing.Host, endpoint.Host, StringComparison.OrdinalIgnoreCase)
                && string.Equals(existing.UserName, endpoint.UserName, StringComparison.OrdinalIgnoreCase))
            {
                return state.Credentials!;
            }
            throw new UiCommandException("BAD_REQUEST", "password is empty");
        }

        // The returned credentials hold only the password; the user name travels in the endpoint.
        return new MailboxCredentials { Password = password };
    }

    private object Disconnect(UiPayload payload)
    {
        var side = BridgePayloads.Side(payload);
        // Clears the cached Microsoft sign-in too, so the next Microsoft connect for that side
        // always signs in again.
        Side(side).Forget();
        return new { };
    }

    private object ConsentInfo(UiPayload payload)
    {
        var clientId = _options.MicrosoftClientId ?? string.Empty;
        // NOT_IMPLEMENTED when no client id is configured or it is empty.
        if (clientId.Length == 0)
        {
            throw NotWired("Microsoft client id");
        }
        var address = payload.Str("address", "").Trim();
        // A blank address is passed as null rather than as an empty string.
        return AdminConsentInfo.Create(clientId, address.Length == 0 ? null : address);
    }

    private IReadOnlyList<FolderMapping> MapFolders()
    {
        // Requires a successful connect on both sides; the folder lists and provider kinds come
        // from those connects.
        if (_source.Endpoint is null || _target.Endpoint is null)
        {
            throw new UiCommandException("BAD_REQUEST", "both mailboxes must be connected");
        }

        return Mapper.Map(_source.Folders, _target.Folders, _source.Kind, _target.Kind);
    }

    // ---------------------------------------------------------------
    //  migration
    // ---------------------------------------------------------------

    private MigrationRequest BuildRequest(UiPayload payload)
    {
        // The endpoints come from the last successful connects, not from the payload; only the
        // folders and the filter are taken from the request.
        MailboxEndpoint source = _source.Endpoint
            ?? throw new UiCommandException("BAD_REQUEST", "source mailbox is not connected");
        MailboxEndpoint target = _target.Endpoint
            ?? throw new UiCommandException("BAD_REQUEST", "target mailbox is not connected");

        var folders = BridgePayloads.Folders(payload);
        // An empty folder selection fails with BAD_REQUEST before the engine is called.
        if (folders.Count == 0)
        {
            throw new UiCommandException("BAD_REQUEST", "no folders in the request");
        }

        return new MigrationRequest(source, target, folders, BridgePayloads.Filter(payload));
    }

    private async Task<object> PlanAsync(UiPayload payload, CancellationToken ct)
    {
        // Licence state is evaluated at planning time, so a plan can reflect limits that differ
        // from a later run's.
        MigrationRequest request = BuildRequest(payload);
        return await Engine
            .PlanAsync(request, Credentials(_source), Credentials(_target), Licensed(), ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Names the side in the error; normally set together with the endpoint by ConnectAsync.
    /// </summary>
    private MailboxCredentials Credentials(SideState state) =>
        state.Credentials
        ?? throw new UiCommandException("BAD_REQUEST", state.Name + " mailbox has no credentials");

    private object StartMigration(UiPayload payload)
    {
        // Only one migration at a time; a finished or faulted task counts as not running.
        if (IsMigrationRunning)
        {
            throw new UiCommandException("BAD_REQUEST", "migration is already running");
        }

        // Request, licence and both credentials are resolved before _run is touched, so a
        // BAD_REQUEST here leaves the previous run's state alone.
        MigrationRequest request = BuildRequest(payload);
        bool licensed = Licensed();
        MailboxCredentials sourceCredentials = Credentials(_source);
        MailboxCredentials targetCredentials = Credentials(_target);

        // The previous token source belongs to a completed task at this point, so disposing it
        // cannot disturb a live run.
        _run?.Dispose();
        var cts = new CancellationTokenSource();
        _run = cts;

        // Each progress report from the engine is pushed to the UI as a migration.progress event.
        var progress = new SyncProgress<MigrationProgress>(
            p => _services.PushEvent("migration.progress", p));

        // The command returns as soon as the task is queued; the outcome reaches the UI only as
        // one migration.finished event.
        _runTask = Task.Run(async () =>
        {
            try
            {
                // The captured cts, not the _run field, supplies the token, so a later replacement
                // of _run cannot reach this run.
                MigrationSummary summary = await Engine
                    .RunAsync(request, sourceCredentials, targetCredentials, licensed, progress, cts.Token)
                    .ConfigureAwait(false);
                _services.PushEvent("migration.finished", summary);
            }
            catch (OperationCanceledException)
            {
                // Cancellation, from StopMigration or Dispose, reports a Stopped summary with zero
                // totals.
                _services.PushEvent("migration.finished", Stopped(MigrationOutcome.Stopped));
            }
            catch (Exception ex)
            {
                // Any other failure is translated as HandleAsync would, logged with its code, and
                // reported as a Failed summary carrying that code.
                UiCommandException mapped = UiErrorMapper.Translate(ex);
                AppLog.Error("migration failed: " + mapped.Code, ex);
                _services.PushEvent("migration.finished", Stopped(
                    MigrationOutcome.Failed,
                    mapped.Code));
            }
        });

        return new { started = true };
    }

    /// <summary>
    /// Summary for a run that did not finish: all six totals and the count are zero, both strings
    /// empty, and the error code is null unless given.
    /// </summary>
    private static MigrationSummary Stopped(MigrationOutcome outcome, string? errorCode = null) =>
        new(
            outcome,
            new Totals(0, 0, 0, 0, 0, 0),
            0,
            string.Empty,
            string.Empty,
            errorCode);

    private object StopMigration()
    {
        if (!IsMigrationRunning)
        {
            throw new UiCommandException("BAD_REQUEST", "no migration is running");
        }

        // Only requests cancellation; the task ends on its own and sends the finished event
        // afterwards.
        _run?.Cancel();
        return new { stopping = true };
    }

    private object OpenJournal(UiPayload payload)
    {
        // Blank or whitespace-only paths fail with BAD_REQUEST before any path handling.
        var path = payload.Str("reportPath", "").Trim();
        if (path.Length == 0)
        {
            throw new UiCommandException("BAD_REQUEST", "reportPath is empty");
        }

        var root = _options.JournalRoot ?? AppPaths.DataDirectory;
        string full;
        try
        {
            // Resolves a relative path against the process's current directory and collapses ".."
            // segments, so the check below sees the real target.
            full = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new UiCommandException("BAD_REQUEST", "reportPath is not a path: " + path);
        }
        // The trailing separator stops near-miss prefixes: with root C:\Data the prefix is
        // C:\Data\, so C:\DataX\r.txt is rejected while C:\Data\journal\r.txt passes.
        string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;

        // Compared ignoring case; any file under the data folder passes, not only files in its
        // journal subfolder.
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new UiCommandException("BAD_REQUEST", "reportPath is outside the product data folder");
        }
        _services.OpenPath(full);
        return new { opened = true };
    }

    // ---------------------------------------------------------------
    //  licence
    // ---------------------------------------------------------------

    /// <summary>
    /// Whether the started migration can move everything. Saves the settings when
    /// evaluating the licence changed them.
    /// </summary>
    private bool Licensed()
    {
        (LicenseInfo info, bool dirty) = _license.Evaluate(_settings);
        // Evaluation can rewrite settings, for example trial bookkeeping, and reports that through
        // the dirty flag.
        if (dirty)
        {
            SaveSettings();
        }
        // Only an unlimited item limit counts as licensed; any finite limit, however large, makes
        // the run limited.
        return info.ItemLimit == int.MaxValue;
    }

    private async Task<object> LicenseStatusAsync(CancellationToken ct)
    {
        // Runs before the gate is taken; after the first call it returns at once.
        await TryInstallerHandoffAsync(ct).ConfigureAwait(false);

        // Evaluate can change _settings, so reading and saving stay inside the gate.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            (LicenseInfo info, bool dirty) = _license.Evaluate(_settings);
            if (dirty) SaveSettings();
            // The status object is built while the gate is held, straight from the same evaluation
            // that may have been saved.
            return Describe(info);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// limitLetters is 0 when the item limit is unlimited, so the UI reads 0 as no limit rather
    /// than as zero letters.
    /// </summary>
    private static object Describe(LicenseInfo info) => new
    {
        trial = info.IsTrial,
        limitLetters = info.ItemLimit == int.MaxValue ? 0 : info.ItemLimit,
        activated = info.IsLicensed,
        keyMasked = info.KeyMasked,
        extendedTrialDaysLeft = info.ExtendedTrialDaysLeft,
        buyUrl = "https://galtetra.com/order/?id=104",
        productName = "IMAP to IMAP Email Migration Tool",
        version = "3.2",
    };

    /// <summary>
    /// Runs once, on the first licence-status read: activates a key the installer left behind.
    ///
    /// Failures are logged and swallowed: an installer handoff problem must never keep the
    /// app from starting.
    /// </summary>
    private async Task TryInstallerHandoffAsync(CancellationToken ct)
    {
        // The flag is set before the attempt, so a failed handoff is not retried while this
        // instance lives.
        if (_handoffChecked) return;
        _handoffChecked = true;

        InstallerHandoff.HandoffKey? pending = InstallerHandoff.PendingActivation(
            _license, _settings, _options.InstallerRegistryKey);
        if (pending is not { } key) return;

        try
        {
            using HttpClient http = _options.ActivationHttpFactory?.Invoke() ?? new HttpClient();
            // The HTTP client comes from the optional factory, or is a new one, and is disposed
            // when the block ends.
            var client = new ActivationClient(http);
            ActivationServerResponse response = await client
                .SendAsync(
                    key.LicenseKey,
                    HardwareId.Get(),
                    key.Email,
                    "3.2",
                    ct)
                .ConfigureAwait(false);
            // Settings are saved only when the server's answer completes an activation; any other
            // result is just logged.
            ActivationResult result = _license.CompleteActivation(_settings, key.LicenseKey, key.Email, response);
            if (result == ActivationResult.Ok)
            {
                SaveSettings();
                AppLog.Info("Installer licence key activated on first run");
            }
            else
            {
                AppLog.Warn($"Installer licence key was not accepted: {result}");
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Installer licence key could not be activated", ex);
        }
    }

    private async Task<object> ActivateAsync(UiPayload p, CancellationToken ct)
    {
        // Key and email are trimmed before any shape check.
        var key = p.Str("key", "").Trim();
        var email = p.Str("email", "").Trim();
        // Checks run in order: empty key, trial-key shape, full-key shape, then email; each
        // failure returns a rejection object instead of throwing.
        if (key.Length == 0) return Rejected("invalidKey");

        // A trial-extension key is checked locally, without the activation server.
        if (LicenseKeyFormat.IsValidTrialKeyShape(key))
        {
            // A trial-shaped key that the licence module refuses is reported as invalidKey,
            // without trying it as a full key.
            if (!_license.ApplyExtendedTrialKey(_settings, key)) return Rejected("invalidKey");
            SaveSettings();
            return Accepted("extendedTrial");
        }

        if (!LicenseKeyFormat.IsValidKeyShape(key)) return Rejected("invalidKey");
        // Email is required only for full keys, not for trial extensions.
        if (email.Length == 0) return Rejected("noEmail");

        using HttpClient http = _options.ActivationHttpFactory?.Invoke() ?? new HttpClient();
        var client = new ActivationClient(http);
        // Network or server failures throw from here and are translated by HandleAsync, unlike the
        // rejections above.
        ActivationServerResponse response = await client
            .SendAsync(
                key,
                HardwareId.Get(),
                email,
                "3.2",
                ct)
            .ConfigureAwait(false);
        ActivationResult result = _license.CompleteActivation(_settings, key, email, response);
        if (result != ActivationResult.Ok)
        {
            // The result's name is sent in camel case, for example a value named "InvalidKey"
            // becomes "invalidKey".
            return Rejected(Camel(result.ToString()));
        }
        SaveSettings();
        return Accepted("ok");
    }

    private object Accepted(string result)
    {
        (LicenseInfo info, bool dirty) = _license.Evaluate(_settings);
        if (dirty) SaveSettings();
        return new
        {
            accepted = true,
            result,
            activated = info.IsLicensed,
            trial = info.IsTrial,
            limitLetters = info.ItemLimit == int.MaxValue ? 0 : info.ItemLimit,
            keyMasked = info.KeyMasked,
            extendedTrialDaysLeft = info.ExtendedTrialDaysLeft,
        };
    }

    /// <summary>
    /// Rejections always report not activated and an empty masked key, whatever the current licence
    /// is.
    /// </summary>
    private static object Rejected(string result) => new
    {
        accepted = false,
        result,
        activated = false,
        keyMasked = string.Empty,
    };

    /// <summary>
    /// Lowers only the first character; an empty string is returned unchanged.
    /// </summary>
    private static string Camel(string value) =>
        value.Length == 0 ? value : char.ToLowerInvariant(value[0]) + value[1..];

    // ---------------------------------------------------------------
    //  settings file
    // ---------------------------------------------------------------

    private void SaveSettings()
    {
        try
        {
            // Only I/O and access errors are caught and logged; any other exception propagates to
            // the caller.
            _settings.Save(_options.SettingsPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Could not save user settings", ex);
        }
    }

    // ---------------------------------------------------------------
    //  rating
    // ---------------------------------------------------------------

    /// <summary>
    /// Remembers the main window for the rating prompts and starts loading the rating
    /// configuration in the background.
    /// </summary>
    public void StartRating(Func<nint> mainWindow)
    {
        // Stored even when rating is disabled or the router is disposed, so the window callback is
        // current if rating starts later.
        _ratingWindow = mainWindow;

        if (_disposed || _options.RatingDisabled) return;

        // A saved language wins; otherwise the current UI culture's two-letter language name is
        // used.
        var locale = _settings.Language is { Length: > 0 } saved
            ? saved
            : System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        // First use of RatingModule, which builds the rating bridge here if no rating command has
        // done so yet.
        RatingModule.Service.StartBackgroundConfig(locale);
    }

    /// <summary>
    /// A configured installer key replaces both default registry keys through a record copy; an
    /// empty or null key keeps the defaults.
    /// </summary>
    private BuyLinkProduct BuyLinkProduct => _options.InstallerRegistryKey is { Length: > 0 } key
        ? BuyLinkInfo with { RegistryKeys = new[] { key } }
        : BuyLinkInfo;

    private string BuyUrlFor(string screen)
    {
        // Same locale choice as StartRating.
        var locale = _settings.Language is { Length: > 0 } saved
            ? saved
            : System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        return BuyLink.ForCopy(
            BuyLinkProduct,
            screen,
            RatingVersion(),
            locale,
            AppPaths.DataDirectory);
    }

    private Task<object?> HandleRatingAsync(string command, UiPayload payload)
    {
        // A disposed router or disabled rating answers with ok false and error "disabled" instead
        // of throwing.
        if (_disposed || _options.RatingDisabled)
        {
            return Task.FromResult<object?>(new Dictionary<string, object>
            {
                ["ok"] = false,
                ["error"] = "disabled",
            });
        }

        // Only an object payload is forwarded, as raw JSON text; any other payload becomes null.
        string? json = payload.IsObject ? payload.Raw.GetRawText() : null;
        return RatingModule.HandleAsync(command, json);
    }

    /// <summary>
    /// Created on first use and then reused for the router's lifetime.
    /// </summary>
    private RatingBridge RatingModule => _rating ??= CreateRating();

    private RatingBridge CreateRating()
    {
        // The delegates are read on every use, so licence state, key and known logins are current
        // when a report is built rather than when the bridge was created.
        var product = new RatingProduct
        {
            Pid = ProductLinks.ProductId,
            Version = RatingVersion(),
            Sku = "IMM",
            ProductName = ProductInfo.DisplayName,
            AffiliateId = BuyLink.AffiliateIdOf(BuyLinkProduct),
            DataDirectory = AppPaths.DataDirectory,
            LogPath = AppLog.FilePath,
            IsRegistered = () => _license.IsLicensed(_settings),
            HardwareId = ImapMigration.Core.License.HardwareId.Get,
            LicenseKey = () => _settings.LicenseKey,

            // Log lines sent with a report lose every mailbox login this process knows.
            ExtraScrub = line => ScrubLogLine(line, KnownLoginsSnapshot()),
            StoreBuildFlag = StoreBuildFlag,
        };

        // Logins of unfinished migrations are added so reports scrub them even before any mailbox
        // is checked in this session.
        try
        {
            // Logins of unfinished migrations are scrubbed too.
            if (_options.Engine is { } engine)
            {
                foreach (UnfinishedMigration migration in engine.FindUnfinished())
                {
                    RememberLogins(migration.Source?.UserName, migration.Target?.UserName);
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Failure to read unfinished migrations does not stop rating; only the exception type
            // is logged, not its message.
            AppLog.Warn("rating: known mailboxes are not read (" + ex.GetType().Name + ")");
        }

        var host = new RatingHost
        {
            MainWindow = () => _ratingWindow?.Invoke() ?? nint.Zero,
            OpenUrl = _services.OpenUrl,
            Log = line => AppLog.Info(line),
        };

        return new RatingBridge(new RatingService(product, host));
    }

    /// <summary>
    /// Product version as Major.Minor for rating, or 3.2 when the entry assembly has none.
    /// </summary>
    internal static string RatingVersion()
    {
        Version? version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        return version is { Major: > 0 } ? $"{version.Major}.{version.Minor}" : ProductInfo.Version;
    }

    /// <summary>
    /// Remembers mailbox logins so that log lines can be scrubbed of them. Logins whose
    /// local part is shorter than three characters are not kept.
    /// </summary>
    private void RememberLogins(params string?[] accounts)
    {
        // Called from command handlers and from CreateRating, so the set is only touched under the
        // lock.
        lock (_loginsLock)
        {
            foreach (var account in accounts)
            {
                if (string.IsNullOrWhiteSpace(account)) continue;

                var login = account.Trim();
                var at = login.IndexOf('@');
                // Length check on the local part: "ab@host" has at=2 and is skipped, "abc" with no
                // @ counts its full 3 and is kept, and "@abc" has at=0, so its full length 4
                // counts and it is kept.
                if ((at > 0 ? at : login.Length) >= 3)
                {
                    // The whole trimmed login is stored; ScrubLogLine cuts it to its local part
                    // itself.
                    _knownLogins.Add(login);
                }
            }
        }
    }

    private string[] KnownLoginsSnapshot()
    {
        // Returns a copy so scrubbing can iterate while other threads add logins.
        lock (_loginsLock) return _knownLogins.ToArray();
    }

    // ---------------------------------------------------------------
    //  log scrubbing
    // ---------------------------------------------------------------

    /// <summary>A folder name after "mailbox:", "folder:" or "label:".</summary>
    private static readonly Regex ServerFolderName = new(
        @"(?<word>\b(?:mailbox|folder|label)(?: doesn't exist| does not exist| not found)?\s*:\s*)(?<name>[^\r\n]+?)(?=\s+\(|\s*$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(2));

    /// <summary>A folder name between "mailbox" and "not found" or "does not exist".</summary>
    private static readonly Regex ServerFolderBeforeGone = new(
        @"(?<word>\b(?:mailbox|folder|label)\s+)(?!%[A-Za-z_]+%\s+(?:not found|doesn['’]t exist|does not exist)\b)(?<name>[^\r\n|:]+?)(?=\s+(?:not found|doesn['’]t exist|does not exist)\b)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(2));

    /// <summary>A folder name after "mailbox does not exist".</summary>
    private static readonly Regex ServerFolderAfterGone = new(
        @"(?<word>\b(?:mailbox|folder|label)\s+(?:does not exist|doesn['’]t exist)\s+)(?![(]|%[A-Za-z_]+%(?:\s*$|\s+\|))(?<name>[^\r\n|]+?)(?=\s+\||\s*$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(2));

    /// <summary>An unlabelled name after " | " or ": " that is followed by "does not exist".</summary>
    private static readonly Regex ServerBareNameGone = new(
        @"(?<word>\s\|\s|:\s)(?!%[A-Za-z_]+%\s+(?:not found|doesn['’]t exist|does not exist)\b)(?<name>[^\r\n|:]+?)(?<!\b(?:mailbox|folder|label|account|user)(?:\s+%[A-Za-z_]+%)?)(?=\s+(?:doesn['’]t exist|does not exist)\b)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(2));

    /// <summary>Whether the text between hit and end lies inside a %PLACEHOLDER% token.</summary>
    private static bool InsideScrubLabel(string line, int hit, int end)
    {
        // Scans outward over letters, digits and underscores from both ends of the hit; true only
        // when both scans stop on a '%'. Example: in "%USER%" a login "user" hits at 1, open stops
        // at 0 and close at 5, both '%', so it is inside.
        var open = hit - 1;
        while (open >= 0 && (char.IsLetterOrDigit(line[open]) || line[open] == '_')) open--;
        var close = end;
        while (close < line.Length && (char.IsLetterOrDigit(line[close]) || line[close] == '_')) close++;
        return open >= 0 && line[open] == '%'
            && close < line.Length && line[close] == '%';
    }

    /// <summary>
    /// Replaces folder names a server put into the message with %NAME%, and, after the first
    /// " | ", each standalone occurrence of a known login's local part with %USER%.
    /// </summary>
    internal static string ScrubLogLine(string line, params string[] accounts)
    {
        // Four regex passes run in this order, each with a two-second timeout whose
        // RegexMatchTimeoutException propagates. This one replaces the text after "mailbox:",
        // "folder:" or "label:" up to " (" or the end of the line: "Folder: Old Stuff (gone)"
        // becomes "Folder: %NAME% (gone)".
        line = ServerFolderName.Replace(
            line,
            m => m.Groups["word"].Value + LogScrubber.NameMark);
        // Replaces the name after "does not exist" up to " |" or the end, but skips a following
        // "(" or a lone placeholder, so text already scrubbed is left alone.
        line = ServerFolderAfterGone.Replace(
            line,
            m => m.Groups["word"].Value + LogScrubber.NameMark);
        // Replaces a name between the keyword and "not found" or "does not exist"; the name cannot
        // contain | or :, and a name that is already a placeholder is skipped.
        line = ServerFolderBeforeGone.Replace(
            line,
            m => m.Groups["word"].Value + LogScrubber.NameMark);
        // Replaces an unlabelled name after " | " or ": " that precedes "does not exist", unless
        // it ends with mailbox, folder, label, account or user, optionally followed by a
        // placeholder: "x | Sent Items does not exist" becomes "x | %NAME% does not exist".
        line = ServerBareNameGone.Replace(
            line,
            m => m.Groups["word"].Value + LogScrubber.NameMark);

        // Without a " | " the line keeps its logins; login scrubbing only covers text after the
        // first separator.
        var at = line.IndexOf(" | ", StringComparison.Ordinal);
        if (at < 0) return line;
        at += " | ".Length;

        foreach (var account in accounts)
        {
            if (string.IsNullOrWhiteSpace(account)) continue;
            var atSign = account.IndexOf('@');
            // The local part is the text before the first '@', or the whole account when there is
            // no '@' or it comes first, so the same three-character minimum as RememberLogins
            // applies.
            var login = (atSign > 0 ? account[..atSign] : account).Trim();
            if (login.Length < 3) continue;

            var index = at;
            while (index < line.Length)
            {
                // Case-insensitive search, restarted after each hit until the line is exhausted.
                var hit = line.IndexOf(login, index, StringComparison.OrdinalIgnoreCase);
                if (hit < 0) break;
                var end = hit + login.Length;

                // Only a standalone word is replaced, and never inside a placeholder token.
                var standalone = (hit == 0 || !char.IsLetterOrDigit(line[hit - 1]))
                    && (end >= line.Length || !char.IsLetterOrDigit(line[end]));
                // The boundary test alone would accept "user" inside "%USER%", because '%' is not
                // a letter; this check prevents a placeholder being scrubbed again.
                if (standalone && InsideScrubLabel(line, hit, end))
                {
                    standalone = false;
                }

                if (standalone)
                {
                    line = string.Concat(line.AsSpan(0, hit), LogScrubber.UserMark, line.AsSpan(end));
                    // Resumes after the inserted token, so the replacement text itself is never
                    // rescanned.
                    index = hit + LogScrubber.UserMark.Length;
                }
                else
                {
                    // A rejected hit advances past itself, so the loop always makes progress.
                    index = end;
                }
            }
        }
        return line;
    }

    public void Dispose()
    {
        // Repeated calls do nothing. A running migration is cancelled but not awaited; its task
        // finishes on its own.
        if (_disposed) return;
        _disposed = true;
        // ObjectDisposedException from an already disposed token source is ignored so the rest of
        // the cleanup still runs.
        try { _run?.Cancel(); } catch (ObjectDisposedException) { }
        _gate.Dispose();
        _source.Forget();
        _target.Forget();
    }

    /// <summary>
    /// One mailbox side and what its connection left behind.
    /// </summary>
    private sealed class SideState
    {
        /// <summary>
        /// Folders starts as an empty list rather than null, so mapping and responses never see
        /// null before a connect.
        /// </summary>
        public SideState(MailboxSide side)
        {
            Name = BridgePayloads.Name(side);
            Folders = Array.Empty<MailFolderInfo>();
        }

        public string Name { get; }
        public MailboxEndpoint? Endpoint { get; set; }
        public MailboxCredentials? Credentials { get; set; }
        public IReadOnlyList<MailFolderInfo> Folders { get; set; }
        public string? Account { get; set; }
        /// <summary>
        /// The user name the sign-in was requested for, paired with its result; CredentialsForAsync
        /// reuses it only for that same name.
        /// </summary>
        public (string LoginHint, MicrosoftSignInResult Result)? SignIn { get; set; }
        /// <summary>
        /// Generic until a connected endpoint supplies its provider.
        /// </summary>
        public ProviderKind Kind => Endpoint?.Provider ?? ProviderKind.Generic;

        /// <summary>
        /// Returns the side to its just-constructed state, except for the name.
        /// </summary>
        public void Forget()
        {
            Endpoint = null;
            Credentials = null;
            Folders = Array.Empty<MailFolderInfo>();
            Account = null;
            SignIn = null;
        }
    }
}
