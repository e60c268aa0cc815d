/*
 * Simulates a mailbox migration without network access: planning and running both build per-folder
 * plans from the selected folder mappings and the message counts MockWorld gives for the source
 * endpoint. RunAsync walks the folders in order on a fixed 250 ms tick. Each tick it moves that
 * folder's Counters forward through Advance and pushes a full snapshot through Report. Advance and
 * Report share the _recent buffer: Advance appends item rows, and Report passes at most the newest
 * 50 to the progress sink and then empties it. At the end a plain-text report is written and its
 * path is returned in the summary.
 */
using ImapMigration.Core.Model;
using ImapMigration.Core.Storage;
using ImapMigration.Transport.Common;
using ImapMigration.Transport.Contracts;

namespace ImapMigration.Transport.Bridge.Mocks;

/// <summary>
/// A migration run with no network. It lets the UI be built and tried without
/// touching a real mailbox.
///
/// A whole run takes about <see cref="WholeRunSeconds"/> seconds: it climbs, it
/// reconnects once, it logs a too-large message, it finishes.
/// </summary>
public sealed class MockMigrationEngine : IMigrationEngine
{
    /// <summary>Simulate a run that did not finish - the starting screen then offers resume.</summary>
    public const string UnfinishedSwitch = "IMM_MOCK_UNFINISHED";

    private const int TickMs = 250;
    private const double WholeRunSeconds = 26;
    /// <summary>
    /// The rate derived from the plan is clamped to 20..900 messages per second, so the 26-second
    /// target holds only between 520 and 23,400 planned messages; smaller runs finish sooner and
    /// larger ones take longer.
    /// </summary>
    private const int MinPerSecond = 20;
    private const int MaxPerSecond = 900;

    private readonly string? _reportDirectory;
    private readonly bool _unfinished;
    /// <summary>
    /// Item rows produced by Advance since the last Report; it is instance state, filled and
    /// drained within a run.
    /// </summary>
    private readonly List<MigrationItem> _recent = new();

    public MockMigrationEngine(string? reportDirectory = null, bool? simulateUnfinished = null)
    {
        _reportDirectory = reportDirectory;
        // An explicit argument wins, even false; only when it is null does the environment
        // variable decide, and it must equal exactly "1".
        _unfinished = simulateUnfinished
                      ?? Environment.GetEnvironmentVariable(UnfinishedSwitch) == "1";
    }

    public Task<MigrationPlan> PlanAsync(MigrationRequest request, MailboxCredentials source,
                                         MailboxCredentials target, bool licensed, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The credentials and token are not used; counts come from MockWorld for the request's
        // source endpoint.
        var plans = Selected(request).Select(f => PlanFolder(request, f, licensed)).ToList();

        return Task.FromResult(new MigrationPlan(plans,
            plans.Sum(f => f.Planned), plans.Sum(f => f.TrialWithheld), licensed));
    }

    public async Task<MigrationSummary> RunAsync(MigrationRequest request, MailboxCredentials source,
                                                 MailboxCredentials target, bool licensed,
                                                 IProgress<MigrationProgress> progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(progress);

        var plans = Selected(request).Select(f => PlanFolder(request, f, licensed)).ToList();
        // Keyed by source folder name, so ToDictionary throws if two selected mappings share a
        // source.
        var states = plans.ToDictionary(p => p.Source, _ => new Counters());
        var totalPlanned = plans.Sum(p => p.Planned);
        var trialWithheld = plans.Sum(p => p.TrialWithheld);

        // Example: 2600 planned gives 100 per second and 25 per tick; 100 planned gives 3.8 per
        // second, clamped up to 20, so 5 per tick.
        var rate = Math.Clamp(totalPlanned / WholeRunSeconds, MinPerSecond, MaxPerSecond);
        // Rounding can reach zero only below 2 per second, which the clamp rules out; Max(1) keeps
        // every tick moving anyway.
        var perTick = Math.Max(1, (int)Math.Round(rate * TickMs / 1000.0));

        var outcome = MigrationOutcome.Completed;
        string? lastErrorCode = null;
        var reconnectShown = false;
        var started = DateTimeOffset.Now;

        Report(progress, plans, states, MigrationPhase.Connecting, null, null, 0, null);
        // Fixed pauses use CancellationToken.None, so cancellation is noticed only at the explicit
        // checks and during the tick delay.
        await Task.Delay(600, CancellationToken.None).ConfigureAwait(false);

        foreach (var folder in plans)
        {
            if (ct.IsCancellationRequested) { outcome = MigrationOutcome.Stopped; break; }
            var state = states[folder.Source];
            state.State = FolderState.Running;
            Report(progress, plans, states, MigrationPhase.Indexing, folder.Source, null, 0, lastErrorCode);
            await Task.Delay(400, CancellationToken.None).ConfigureAwait(false);

            while (state.Processed < folder.Planned)
            {
                // Breaking here leaves the folder Running, not Done; the outer loop sees the
                // Cancelled outcome and stops too.
                if (ct.IsCancellationRequested) { outcome = MigrationOutcome.Stopped; break; }
                try { await Task.Delay(TickMs, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { outcome = MigrationOutcome.Stopped; break; }

                // The step is capped at what remains, so Processed lands exactly on Planned and
                // the while loop ends.
                var step = Math.Min(perTick, folder.Planned - state.Processed);
                Advance(folder, state, step, ref lastErrorCode);

                var totalProcessed = states.Values.Sum(s => s.Processed);
                // Fires once per run and only for plans above 40 messages, after more than a fifth
                // (integer division) is processed: with 2600 planned, that is past 520.
                if (!reconnectShown && totalPlanned > 40 && totalProcessed > totalPlanned / 5)
                {
                    reconnectShown = true;
                    lastErrorCode = TransportErrorCodes.ConnectionLost;
                    Report(progress, plans, states, MigrationPhase.Reconnecting, folder.Source,
                        Eta(started, totalProcessed, totalPlanned), 1, lastErrorCode);
                    // The error code is cleared after the pause, so only the Reconnecting snapshot
                    // carries it.
                    await Task.Delay(1200, CancellationToken.None).ConfigureAwait(false);
                    lastErrorCode = null;
                }

                Report(progress, plans, states, MigrationPhase.Copying, folder.Source,
                    Eta(started, states.Values.Sum(s => s.Processed), totalPlanned), 0, lastErrorCode);
            }

            if (outcome == MigrationOutcome.Stopped) break;
            state.State = FolderState.Done;
            Report(progress, plans, states, MigrationPhase.Copying, folder.Source, null, 0, lastErrorCode);
        }

        if (outcome == MigrationOutcome.Stopped)
        {
            Report(progress, plans, states, MigrationPhase.Stopping, null, null, 0, lastErrorCode);
            await Task.Delay(400, CancellationToken.None).ConfigureAwait(false);
        }

        var totals = Sum(plans, states);
        // Sent after a cancellation as well, and always with a zero ETA.
        Report(progress, plans, states, MigrationPhase.Done, null, TimeSpan.Zero, 0, lastErrorCode);
        var report = WriteReport(request, plans, states, totals, outcome, started);

        // The journal path is the report path with its extension swapped to .jsonl; an error code
        // is passed only for a Failed outcome.
        return new MigrationSummary(outcome, totals, trialWithheld, Path.ChangeExtension(report, ".jsonl"),
            report, outcome == MigrationOutcome.Failed ? lastErrorCode : null);
    }

    public IReadOnlyList<UnfinishedMigration> FindUnfinished()
    {
        // With the switch off, the list is always empty.
        if (!_unfinished) return Array.Empty<UnfinishedMigration>();

        var source = new MailboxEndpoint("imap.gmail.com", 993, SecurityMode.SslTls,
                                         "demo.sender@gmail.com", AuthKind.Password, ProviderKind.Gmail);
        var target = new MailboxEndpoint("outlook.office365.com", 993, SecurityMode.SslTls,
                                         "demo.receiver@demo-studio.example", AuthKind.MicrosoftOAuth, ProviderKind.Microsoft);

        // A single fixed record stamped three hours before the call, with 2140 copied, five folder
        // mappings, and no date limits.
        return new[]
        {
            new UnfinishedMigration(
                "9f2c41ab77de0031", source, target,
                DateTimeOffset.Now.AddHours(-3),
                Copied: 2140,
                Folders: new[]
                {
                    new FolderMapping("INBOX", "INBOX", true, true),
                    new FolderMapping("[Gmail]/Sent Mail", "Sent Items", true, true),
                    new FolderMapping("[Gmail]/Drafts", "Drafts", true, true),
                    new FolderMapping("Работа/Проекты", "Работа/Проекты", false, true, FolderNoteCodes.WillBeCreated),
                    new FolderMapping("Путешествия", "Путешествия", false, true, FolderNoteCodes.WillBeCreated),
                },
                new DateFilter(null, null))
        };
    }

    // --- planning ------------------------------------------------------------

    private static readonly string[] Subjects =
    {
        "Счёт №1482 за сентябрь", "Re: Встреча в четверг", "Договор поставки - правки",
        "Fwd: Билеты Москва - Казань", "Отчёт за квартал", "Re: Re: Макет главной страницы",
        "Напоминание об оплате", "Фото с объекта", "Invoice INV-2026-0931",
        "Приглашение на вебинар", "Re: Смета на ремонт", "Акт сверки"
    };

    /// <summary>
    /// Only mappings flagged as selected take part in planning or running, in their request order.
    /// </summary>
    private static IEnumerable<FolderMapping> Selected(MigrationRequest request)
        => request.Folders.Where(f => f.Selected);

    private static FolderPlan PlanFolder(MigrationRequest request, FolderMapping mapping, bool licensed)
    {
        // An unknown folder counts as 0 messages and yields an empty plan.
        var available = Count(request.Source, mapping.Source);

        // Narrowing the period shrinks the plan - visibly, which is the point of
        // having the period controls at all.
        var after = request.Filter is { Since: not null } or { Before: not null }
            ? (int)(available * 0.66) : available;

        var planned = after;
        // Unlicensed runs are capped at 25 per folder; the rest of the planned count is recorded
        // as trial-withheld.
        var trial = licensed ? planned : Math.Min(planned, 25);

        return new FolderPlan(mapping.Source, mapping.Target, planned, trial, planned - trial, 0);
    }

    private static int Count(MailboxEndpoint endpoint, string folder)
        => MockWorld.Folders(endpoint).FirstOrDefault(f => string.Equals(f.FullName, folder, StringComparison.Ordinal))
                   ?.MessageCount ?? 0;

    // --- running -------------------------------------------------------------

    private void Advance(FolderPlan folder, Counters state, int step, ref string? lastErrorCode)
    {
        // Processed advances for every message, so per folder it always equals Copied plus
        // SkippedExisting plus SkippedTooLarge.
        for (var i = 0; i < step; i++)
        {
            state.Processed++;
            // Derived ids and sizes are deterministic: Processed 3 gives id 1021. For size, %
            // binds to the product first, so Processed 1 gives 11919 and Processed 200 gives 4000
            // plus 683800.
            var id = 1000u + (uint)state.Processed * 7;
            // Folder name length offsets the subject cycle: INBOX at Processed 1 picks index 6 of
            // 12.
            var subject = Subjects[(state.Processed + folder.Source.Length) % Subjects.Length];
            var size = 4000L + state.Processed * 7919L % 900000L;

            var sent = folder.Source.Contains("Sent", StringComparison.OrdinalIgnoreCase);
            var inbox = folder.Source.Equals("INBOX", StringComparison.OrdinalIgnoreCase);

            // At most two too-large rows per sent folder, against the 35 MB limit.
            if (sent && state.Errors < 2 && state.Processed > folder.Planned * 0.6)
            {
                state.Errors++;
                state.SkippedTooLarge++;
                lastErrorCode = TransportErrorCodes.MessageTooLarge;
                _recent.Add(new MigrationItem(folder.Source, id, "Re: Смета на ремонт",
                    40_265_318, ItemResult.TooLarge, TransportErrorCodes.MessageTooLarge,
                    "552 5.3.4 Message size exceeds fixed limit (35 MB)"));
                continue;
            }

            // Every third message in INBOX (3, 6, 9 and so on) is reported as already present on
            // the target and not counted as copied.
            if (inbox && state.Processed % 3 == 0)
            {
                state.SkippedExisting++;
                _recent.Add(new MigrationItem(folder.Source, id, subject, size, ItemResult.Exists));
                continue;
            }

            state.Copied++;
            _recent.Add(new MigrationItem(folder.Source, id, subject, size, ItemResult.Copied));
        }
    }

    private static TimeSpan? Eta(DateTimeOffset started, int processed, int total)
    {
        // Returns null before anything is processed and once the run is complete.
        if (processed <= 0 || total <= processed) return null;
        var seconds = (DateTimeOffset.Now - started).TotalSeconds;
        // Rate against time in the run.
        var perSecond = processed / Math.Max(0.5, seconds);
        // Example: 520 processed after 6.5 s gives 80 per second, so 2080 remaining yields 26 s;
        // the 0.5 s and 1 per second floors keep an early reading from dividing by near zero.
        return TimeSpan.FromSeconds((total - processed) / Math.Max(1, perSecond));
    }

    private void Report(IProgress<MigrationProgress> progress, List<FolderPlan> plans,
                        Dictionary<string, Counters> states, MigrationPhase phase, string? current,
                        TimeSpan? eta, int reconnect, string? lastErrorCode)
    {
        var folderProgress = plans.Select(p =>
        {
            var s = states[p.Source];
            return new FolderProgress(p.Source, p.Target, s.State, s.ToTotals(p.Planned));
        }).ToList();

        // When more than 50 rows piled up between reports, the older ones are dropped, not
        // deferred.
        var recent = _recent.Count > 50 ? _recent.TakeLast(50).ToList() : _recent.ToList();
        _recent.Clear();

        progress.Report(new MigrationProgress(phase, current, folderProgress,
            Sum(plans, states), eta, reconnect, lastErrorCode, recent));
    }

    /// <summary>
    /// Planned comes from the plans, while every other total is summed from the live counters.
    /// </summary>
    private static Totals Sum(List<FolderPlan> plans, Dictionary<string, Counters> states)
        => new(plans.Sum(p => p.Planned),
               states.Values.Sum(s => s.Processed),
               states.Values.Sum(s => s.Copied),
               states.Values.Sum(s => s.SkippedExisting),
               states.Values.Sum(s => s.SkippedTooLarge),
               states.Values.Sum(s => s.Errors));

    private string WriteReport(MigrationRequest request, List<FolderPlan> plans,
                               Dictionary<string, Counters> states, Totals totals,
                               MigrationOutcome outcome, DateTimeOffset started)
    {
        var body = new System.Text.StringBuilder();
        body.AppendLine("IMAP to IMAP Email Migration Tool 3.2 - mock transfer report");
        body.AppendLine($"started  {started:yyyy-MM-dd HH:mm:ss}");
        body.AppendLine($"finished {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss}  ({outcome})");
        body.AppendLine($"from {request.Source.UserName} ({request.Source.Host})");
        body.AppendLine($"to   {request.Target.UserName} ({request.Target.Host})");
        body.AppendLine();
        body.AppendLine("folder | planned | copied | existed | too large | errors");
        foreach (var f in plans)
        {
            var s = states[f.Source];
            body.AppendLine($"{f.Source} -> {f.Target} | {f.Planned} | {s.Copied} | {s.SkippedExisting} | {s.SkippedTooLarge} | {s.Errors}");
        }
        body.AppendLine();
        body.AppendLine($"total planned {totals.Planned}, copied {totals.Copied}, existed {totals.SkippedExisting}, " +
                        $"too large {totals.SkippedTooLarge}, errors {totals.Errors}");
        body.AppendLine("no passwords, no tokens and no message bodies are written here (contract, section 5)");

        // The file name is fixed, so each run overwrites the previous report in the same
        // directory.
        var path = Path.Combine(AppPaths.EnsureDirectory(_reportDirectory ?? Path.Combine(AppPaths.DataDirectory, "journal")),
                                "mock-report.txt");
        try
        {
            // Write failures of other exception types propagate out of RunAsync.
            AppPaths.WriteAllTextAtomic(path, body.ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // an unwritable report is logged, not fatal
            AppLog.Warn("mock report could not be written", ex);
        }
        // The path is returned even when writing failed, so the caller cannot assume the file
        // exists.
        return path;
    }

    /// <summary>
    /// Mutable per-folder tally; in this engine Errors rises only alongside SkippedTooLarge.
    /// </summary>
    private sealed class Counters
    {
        public FolderState State { get; set; }
        public int Processed { get; set; }
        public int Copied { get; set; }
        public int SkippedExisting { get; set; }
        public int SkippedTooLarge { get; set; }
        public int Errors { get; set; }

        public Totals ToTotals(int planned) => new(planned, Processed, Copied, SkippedExisting, SkippedTooLarge, Errors);
    }
}
