/*
 * Counts and copies the selected folders of a source mailbox into a target mailbox over IMAP, and
 * records each letter's outcome in a journal so letters already journaled are not copied again.
 * PlanAsync connects only the source and reports, per folder, how many letters the date filter and
 * the trial window leave and how many of those the journal already holds. RunAsync opens the
 * journal, sizes every folder, then runs CopyFolderAsync for each folder inside
 * WithReconnectAsync, which reconnects after transient failures and repeats the pass. State that
 * must outlive a dropped connection lives in one FolderRun per folder. A duplicate ledger seeded
 * from an index of the target decides which letters already exist there, and a letter whose
 * delivery was cut off is checked on the next pass before it is sent again. The run ends by
 * writing the outcome to the journal and rebuilding a report from the journal file.
 */
using System.Diagnostics;
using System.Globalization;
using ImapMigration.Core.Journal;
using ImapMigration.Core.Model;
using ImapMigration.Core.Storage;
using ImapMigration.Transport.Common;
using ImapMigration.Transport.Contracts;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;

namespace ImapMigration.Transport.Migration;

/// <summary>
/// Keeps no per-run state in fields: each PlanAsync or RunAsync call builds its own session,
/// journal, tracker and FolderRun objects, so only the connector and the options are shared between
/// calls.
/// </summary>
public sealed class MigrationEngine : IMigrationEngine
{
    private readonly IMailboxConnector _connector;
    private readonly MigrationOptions _options;

    public MigrationEngine(IMailboxConnector connector, MigrationOptions? options = null)
    {
        _connector = connector ?? throw new ArgumentNullException(nameof(connector));
        // A null options argument becomes a default MigrationOptions, so later reads of _options
        // need no null checks.
        _options = options ?? new MigrationOptions();
    }

    /// <summary>
    /// The journal directory from the options wins, with the journal's default directory as the
    /// fallback; FindUnfinished, PlanAsync and RunAsync all resolve it through this property.
    /// </summary>
    private string JournalDirectory => _options.JournalDirectory ?? MigrationJournal.DefaultDirectory;

    public IReadOnlyList<UnfinishedMigration> FindUnfinished() =>
        MigrationJournal.FindUnfinished(JournalDirectory);

    /// <summary>
    /// Counts without copying. For each selected folder, Planned is the eligible letters minus
    /// those the journal records as copied. Example: 120 letters pass the filter, the trial window
    /// keeps 100 and withholds 20, and 30 of the 100 are journaled, so the folder plans 70 with 30
    /// journaled and 20 withheld.
    /// </summary>
    public async Task<MigrationPlan> PlanAsync(MigrationRequest request, MailboxCredentials source, MailboxCredentials target,
        bool licensed, CancellationToken ct)
    {
        Validate(request, source, target);
        // The journal is read once before connecting, and the index it yields is then looked up by
        // folder name, UIDVALIDITY and UID for each eligible letter.
        var copied = MigrationJournal.BuildCopiedIndex(MigrationJournal.ReadPair(request.Source, request.Target, JournalDirectory));
        var session = new ImapSession(_connector, request.Source, source, request.Target, target);
        try
        {
            await session.ConnectSourceAsync(ct).ConfigureAwait(false);
            var folders = new List<FolderPlan>();
            foreach (var mapping in request.Folders.Where(f => f.Selected))
            {
                var selection = await SelectAsync(session.Source, mapping.Source, request.Filter, licensed, ct).ConfigureAwait(false);
                var journaled = selection.Eligible.Count(uid => copied.Contains(mapping.Source, selection.UidValidity, uid));
                folders.Add(new FolderPlan(mapping.Source, mapping.Target, selection.InFilter,
                    selection.Eligible.Count - journaled, selection.Withheld, journaled));
            }
            return new MigrationPlan(folders, folders.Sum(f => f.Planned), folders.Sum(f => f.TrialWithheld), licensed);
        }
        catch (FolderNotFoundException ex)
        {
            // A missing source folder aborts the whole plan here, whereas RunAsync fails only that
            // folder.
            throw new TransportException(TransportErrorCodes.Unknown, $"Source folder not found: {ex.FolderName}", ex);
        }
        catch (Exception ex) when (ImapSession.IsTransient(ex, ct) && ex is not TransportException)
        {
            // There is no reconnect while planning, so any transient failure becomes
            // CONNECTION_LOST. A TransportException is kept out of this filter and passes through
            // with its own code.
            throw new TransportException(TransportErrorCodes.ConnectionLost, "Connection lost while counting letters.", ex);
        }
        finally
        {
            // The source connection is disposed on every path, including the wrapped failures
            // above.
            await session.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Once validation passes, failures of the journal, the connection or the transport, and a stop
    /// requested during the copy, are returned as the outcome and error code of a MigrationSummary
    /// rather than thrown.
    /// </summary>
    public async Task<MigrationSummary> RunAsync(MigrationRequest request, MailboxCredentials source, MailboxCredentials target,
        bool licensed, IProgress<MigrationProgress>? progress, CancellationToken ct)
    {
        Validate(request, source, target);

        var directory = JournalDirectory;
        var key = MigrationJournal.PairKeyOf(request.Source, request.Target);
        var journalPath = MigrationJournal.JournalPathFor(directory, key);
        var reportPath = MigrationJournal.ReportPathFor(directory, key);

        var tracker = new ProgressTracker(progress, _options.Clock, _options.ProgressInterval);
        CopiedIndex copied;
        MigrationJournal? journal = null;
        try
        {
            // The copied index is built from the existing journal file before Open appends to it.
            // Letters recorded by earlier interrupted runs of the same pair key are therefore
            // skipped.
            copied = MigrationJournal.BuildCopiedIndex(MigrationJournal.Read(journalPath));
            journal = MigrationJournal.Open(key, directory);
            journal.WriteSessionStart(request.Source, request.Target, request.Filter, request.Folders, licensed);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the journal cannot be read, opened or started, nothing is connected: the run
            // fails at once with zero withheld letters, and the summary still carries both file
            // paths. A journal opened before the failure is closed again.
            journal?.Dispose();
            AppLog.Write(LogLevel.Error, $"Migration journal cannot be written: {journalPath}", ex);
            tracker.LastErrorCode = TransportErrorCodes.JournalWriteFailed;
            tracker.SetPhase(MigrationPhase.Done, folder: null);
            return new MigrationSummary(MigrationOutcome.Failed, tracker.Totals, 0, journalPath, reportPath,
                TransportErrorCodes.JournalWriteFailed);
        }

        var selected = request.Folders.Where(f => f.Selected).ToList();
        // Labels number the selected folders in order, for example 2/5 for the second of five.
        // Each tracker entry is added with 0, and Planned is filled in by the sizing pass below.
        var runs = selected.Select((f, i) => new FolderRun(f, tracker.Add(f.Source, f.Target, 0), $"{i + 1}/{selected.Count}")).ToList();
        AppLog.Info($"Migration start: {request.Source.Host} -> {request.Target.Host}, folders {runs.Count}, licensed {licensed}, journaled already {copied.Count}.");

        // The outcome starts as Completed and is only ever changed to Failed or Stopped below.
        var outcome = MigrationOutcome.Completed;
        // The error keeps the first folder failure's code because it is set with ??=. A run-ending
        // exception caught below overwrites it.
        string? error = null;
        try
        {
            await using var session = new ImapSession(_connector, request.Source, source, request.Target, target);
            // The pace is created with no per-minute rate and int.MaxValue as the daily limit. In
            // this class its other use is ApplyServerBackoff when the target throttles an APPEND.
            using var pacer = new PaceRegulator(new SendPace { MessagesPerMinute = null, DailyRecipientLimit = int.MaxValue }, _options.Clock);
            // One RunContext carries the session, journal, copied index, tracker, pacer and pulse
            // shared by every pass and every folder of this run.
            var context = new RunContext(request, licensed, session, journal, copied, tracker, pacer,
                new RunPulse(_options.Clock, _options.PulseInterval), ct);
            try
            {
                tracker.SetPhase(MigrationPhase.Connecting, folder: null);
                // ConnectAllAsync runs outside WithReconnectAsync, so a transient failure on the
                // first connect is not retried; it ends the run as CONNECTION_LOST through the
                // handlers below.
                await session.ConnectAllAsync(ct).ConfigureAwait(false);

                // In the sizing pass, every folder's Planned and TrialWithheld are set before any
                // copying, so the totals cover the whole run from the start. After a reconnect the
                // whole loop runs again and simply overwrites the counts.
                await WithReconnectAsync(context, async () =>
                {
                    foreach (var run in runs)
                    {
                        try
                        {
                            var selection = await SelectAsync(session.Source, run.Map.Source, request.Filter, licensed, ct).ConfigureAwait(false);
                            run.Counters.Planned = selection.Eligible.Count;
                            run.Counters.TrialWithheld = selection.Withheld;
                        }
                        catch (FolderNotFoundException)
                        {
                            // A missing source folder fails when its turn to be copied comes.
                        }
                    }
                }).ConfigureAwait(false);

                // Folders are copied one after another. A FolderFailureException fails only that
                // folder, while any other exception that escapes WithReconnectAsync leaves this
                // loop and ends the run.
                foreach (var run in runs)
                {
                    // Cancellation is checked between folders here, and between letters inside
                    // CopyFolderAsync.
                    ct.ThrowIfCancellationRequested();
                    run.Counters.State = FolderState.Running;
                    try
                    {
                        await WithReconnectAsync(context, () => CopyFolderAsync(context, run)).ConfigureAwait(false);
                        run.Counters.State = FolderState.Done;
                    }
                    catch (FolderFailureException ex)
                    {
                        AppLog.Write(LogLevel.Warn, $"Folder {run.Label} failed: {ex.Code}", ex.InnerException);
                        run.Counters.State = FolderState.Failed;
                        tracker.LastErrorCode = ex.Code;
                        error ??= ex.Code;
                        outcome = MigrationOutcome.Failed;
                    }
                    // A folder-done record is written for failed folders too, and its skipped
                    // figure adds existing and oversized letters together. Example: 40 copied, 5
                    // existing and 2 too large are written as 40 copied and 7 skipped.
                    journal.WriteFolderDone(run.Map.Source, run.Map.Target, run.Counters.Copied,
                        run.Counters.SkippedExisting + run.Counters.SkippedTooLarge, run.Counters.Errors,
                        run.Counters.TrialWithheld);
                    tracker.Report(force: true);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancellation the caller requested counts as Stopped. An
                // OperationCanceledException raised while the token is not cancelled falls through
                // to the later handlers.
                outcome = MigrationOutcome.Stopped;
                tracker.SetPhase(MigrationPhase.Stopping, folder: null);
            }
            catch (JournalWriteException ex)
            {
                AppLog.Write(LogLevel.Error, "Migration journal write failed, run stopped.", ex);
                outcome = MigrationOutcome.Failed;
                error = TransportErrorCodes.JournalWriteFailed;
            }
            catch (TransportException ex)
            {
                // This includes the CONNECTION_LOST that WithReconnectAsync raises once its
                // reconnect delays are used up.
                outcome = MigrationOutcome.Failed;
                error = ex.Code;
            }
            catch (Exception ex) when (ImapSession.IsTransient(ex, ct))
            {
                outcome = MigrationOutcome.Failed;
                error = TransportErrorCodes.ConnectionLost;
            }
            catch (Exception ex)
            {
                AppLog.Write(LogLevel.Error, "Migration failed unexpectedly.", ex);
                outcome = MigrationOutcome.Failed;
                error = TransportErrorCodes.Unknown;
            }

            // A folder still marked Running was cut off by a run-ending exception. It returns to
            // Pending when the run was stopped and becomes Failed otherwise.
            foreach (var run in runs.Where(r => r.Counters.State == FolderState.Running))
                run.Counters.State = outcome == MigrationOutcome.Stopped ? FolderState.Pending : FolderState.Failed;
            try
            {
                // The session-end record carries completed, stopped or failed plus the error code.
                // If it cannot be written, the run is reported as Failed even when every folder
                // succeeded.
                journal.WriteSessionEnd(outcome switch
                {
                    MigrationOutcome.Completed => JournalOutcomes.Completed,
                    MigrationOutcome.Stopped => JournalOutcomes.Stopped,
                    _ => JournalOutcomes.Failed
                }, error);
            }
            catch (JournalWriteException ex)
            {
                AppLog.Write(LogLevel.Error, "Migration journal could not be closed.", ex);
                outcome = MigrationOutcome.Failed;
                error ??= TransportErrorCodes.JournalWriteFailed;
            }
        }
        finally
        {
            // The session and the pacer are created inside the try above, so the journal is
            // disposed even when creating either of them throws.
            journal.Dispose();
        }

        try
        {
            // The report is regenerated from the journal file after the journal is closed. A file
            // error here only logs a warning and leaves the outcome unchanged.
            MigrationReport.Rebuild(journalPath, reportPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Write(LogLevel.Warn, $"Migration report could not be written: {reportPath}", ex);
        }

        // A run-level error code replaces the tracker's last code. Without one, the last
        // per-letter code, such as THROTTLED, remains.
        tracker.LastErrorCode = error ?? tracker.LastErrorCode;
        tracker.SetPhase(MigrationPhase.Done, folder: null);
        // Withheld letters are summed from the folder counters, which the sizing pass and each
        // folder attempt set.
        return new MigrationSummary(outcome, tracker.Totals, runs.Sum(r => r.Counters.TrialWithheld),
            journalPath, reportPath, error);
    }

    /// <summary>
    /// Runs one pass over a folder and may be called several times for the same FolderRun when
    /// WithReconnectAsync repeats the work. The first pass indexes the target and fetches every
    /// source header. Later passes keep the ledger, summaries and Processed set, fetch only newly
    /// eligible UIDs, and first settle the letter that was in flight when the connection dropped.
    /// </summary>
    private async Task CopyFolderAsync(RunContext context, FolderRun run)
    {
        var ct = context.Ct;
        var session = context.Session;
        var tracker = context.Tracker;
        var counters = run.Counters;

        tracker.SetPhase(MigrationPhase.Indexing, run.Map.Source);
        await session.EnsureClientsFreshAsync(ct).ConfigureAwait(false);
        // The target folder, with any missing parents, is ensured first so that index building and
        // APPEND have a mailbox to work on.
        var targetFolder = await EnsureTargetFolderAsync(session.Target, run.Map.Target, ct).ConfigureAwait(false);

        // Attempts counts passes and appears only in the log.
        run.Attempts++;
        AppLog.Info($"Folder {run.Label}: attempt {run.Attempts}, {(run.Ledger is null ? "full index" : "resume without reindex")}.");

        // The target is indexed only when no ledger survives from an earlier pass. A null index
        // marks a resumed pass, and only then is the in-flight check below run.
        TargetIndex? index = run.Ledger is null ? await BuildIndexAsync(run, targetFolder, ct).ConfigureAwait(false) : null;

        // Clients are refreshed again between the possibly long target indexing and the source
        // select, as they are after every index rebuild below.
        await session.EnsureClientsFreshAsync(ct).ConfigureAwait(false);
        var selection = await SelectSourceAsync(context, run).ConfigureAwait(false);
        // A UIDVALIDITY that differs from the last pass means the old UIDs no longer name the same
        // letters. Processed, the prepared state and the ledger are dropped, the target is
        // reindexed and the source is selected again. On the first pass UidValidity is null and
        // this step is skipped.
        if (run.UidValidity is { } was && was != selection.UidValidity)
        {
            AppLog.Warn($"Folder {run.Label}: UIDVALIDITY changed {was} -> {selection.UidValidity}, starting the folder over.");
            run.Processed.Clear();
            counters.Processed = 0;
            run.ResetPrepared();
            index = await BuildIndexAsync(run, targetFolder, ct).ConfigureAwait(false);
            await session.EnsureClientsFreshAsync(ct).ConfigureAwait(false);
            selection = await SelectSourceAsync(context, run).ConfigureAwait(false);
        }
        run.UidValidity = selection.UidValidity;
        counters.Planned = selection.Eligible.Count;
        counters.TrialWithheld = selection.Withheld;

        // The folder-start record is written once per FolderRun, on its first pass, and is not
        // repeated after a reconnect or a UIDVALIDITY change.
        if (!run.StartWritten)
        {
            context.Journal.WriteFolderStart(run.Map.Source, targetFolder.FullName, selection.UidValidity);
            run.StartWritten = true;
        }

        // Summaries are null on the first pass and after a UIDVALIDITY change. In that case every
        // source header is fetched and a duplicate key is computed for each UID.
        if (run.Summaries is null)
        {
            var watch = Stopwatch.StartNew();
            run.Summaries = await FetchAllAsync(selection.Folder, ct).ConfigureAwait(false);
            run.Keys = run.Summaries.ToDictionary(p => p.Key, p => MessageKeys.KeyOf(p.Value));
            AppLog.Info($"Folder {run.Label}: source headers {run.Summaries.Count} in {watch.Elapsed.TotalSeconds:F1}s, eligible {selection.Eligible.Count}.");
        }
        else
        {
            // Otherwise only UIDs that became eligible since the last pass are fetched.
            await FetchArrivedAsync(run, selection, ct).ConfigureAwait(false);
        }

        // InFlight can be set only on a resumed pass. If ResolveInFlightAsync drops the ledger,
        // the pass falls back to a full target index, selects the source again and tops up the
        // summaries, as a first pass would.
        if (index is null && run.InFlight is { } suspect)
        {
            await ResolveInFlightAsync(context, run, selection, targetFolder, suspect).ConfigureAwait(false);
            if (run.Ledger is null)
            {
                index = await BuildIndexAsync(run, targetFolder, ct).ConfigureAwait(false);
                await session.EnsureClientsFreshAsync(ct).ConfigureAwait(false);
                selection = await SelectSourceAsync(context, run).ConfigureAwait(false);
                await FetchArrivedAsync(run, selection, ct).ConfigureAwait(false);
            }
        }

        if (index is not null)
        {
            // A fresh ledger starts from the target index's per-key counts, and the cached Visits
            // answers from any older ledger are cleared. Each UID that the journal records as
            // copied is reported to the ledger through Journaled before any Visit call.
            run.Ledger = new DuplicateLedger(index.Counts);
            run.Visits.Clear();
            foreach (var (uid, key) in run.Keys!)
                if (context.Copied.Contains(run.Map.Source, selection.UidValidity, uid))
                    run.Ledger.Journaled(key);
        }
        var ledger = run.Ledger!;
        var summaries = run.Summaries!;
        var keys = run.Keys!;

        tracker.SetPhase(MigrationPhase.Copying, run.Map.Source);
        tracker.Report(force: false);

        // Read once per pass. A null or zero limit turns off the size check in CopyMessageAsync.
        var appendLimit = session.Target.AppendLimit;

        foreach (var uid in selection.Eligible)
        {
            // Journaled UIDs count as processed, but they are never visited in the ledger.
            if (context.Copied.Contains(run.Map.Source, selection.UidValidity, uid))
            {
                MarkProcessed(run, uid);
                continue;
            }
            // A UID that has no fetched summary is marked processed without being copied,
            // journaled or counted.
            if (!summaries.TryGetValue(uid, out var summary))
            {
                MarkProcessed(run, uid);
                continue;
            }

            var key = keys[uid];
            // Visits caches the ledger's answer per UID, so a pass repeated after a reconnect asks
            // the ledger at most once for each UID while that ledger lives. This check runs before
            // the Processed check, so a new ledger is also visited for UIDs finished on an earlier
            // pass.
            if (!run.Visits.TryGetValue(uid, out var exists))
            {
                exists = ledger.Visit(key);
                run.Visits[uid] = exists;
            }

            if (run.Processed.Contains(uid))
                continue; // the connection dropped after this message was written down; its outcome stands
            ct.ThrowIfCancellationRequested();

            // Drops is filled only by ResolveInFlightAsync, so a UID's count grows by one for each
            // pass that finds it still in flight and not on the target.
            if (run.Drops.TryGetValue(uid, out var drops) && drops >= _options.MaxDropsPerMessage)
            {
                // A recurring drop at the same place is the message's fault, not the network's. One bad
                // letter must not leave its whole folder unmigrated.
                GiveUpOnMessage(context, run, selection.UidValidity, summary, drops);
                MarkProcessed(run, uid);
                continue;
            }

            // InFlight names the UID only while an APPEND may be under way. If CopyMessageAsync
            // throws, the reset to null is skipped and the next pass finds the UID there. A letter
            // that already exists sends no APPEND and never sets it.
            run.InFlight = exists ? null : uid;
            await CopyMessageAsync(context, run, selection, targetFolder.FullName, ledger, key, exists, summary, appendLimit)
                .ConfigureAwait(false);
            run.InFlight = null;
            MarkProcessed(run, uid);
            // The pulse is ticked only after a letter finishes, so a single letter that hangs
            // produces no pulse line until it ends.
            context.Pulse.Tick(context, run);
            tracker.Report(force: false);
        }

        tracker.Report(force: true);
        AppLog.Info($"Folder {run.Label}: done, copied {counters.Copied}, existing {counters.SkippedExisting}, too large {counters.SkippedTooLarge}, errors {counters.Errors}.");
    }

    private async Task<TargetIndex> BuildIndexAsync(FolderRun run, IMailFolder targetFolder, CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        var index = await TargetIndex.BuildAsync(targetFolder, _options.IndexBatchSize, ct).ConfigureAwait(false);
        AppLog.Info($"Folder {run.Label}: target index {index.Total} letters in {watch.Elapsed.TotalSeconds:F1}s.");
        return index;
    }

    /// <summary>
    /// Wraps SelectAsync so that a source folder which has vanished between passes fails only this
    /// folder, through FolderFailureException, instead of ending the run.
    /// </summary>
    private async Task<FolderSelection> SelectSourceAsync(RunContext context, FolderRun run)
    {
        try
        {
            return await SelectAsync(context.Session.Source, run.Map.Source, context.Request.Filter,
                context.Licensed, context.Ct).ConfigureAwait(false);
        }
        catch (FolderNotFoundException ex)
        {
            throw new FolderFailureException(TransportErrorCodes.Unknown, "Source folder not found.", ex);
        }
    }

    // Mail keeps arriving while an attempt runs; once a connection has died (or the ledger could not be
    // trusted) the old summaries no longer cover the folder. Only the new UIDs are fetched - the rest
    // stay as they are, and the walker picks them up.
    private async Task FetchArrivedAsync(FolderRun run, FolderSelection selection, CancellationToken ct)
    {
        // Eligible UIDs missing from Summaries are fetched by UID under the current UIDVALIDITY.
        // Keys is extended as well, so a ledger built later in the same pass covers the new
        // letters.
        var arrived = selection.Eligible.Where(uid => !run.Summaries!.ContainsKey(uid)).Select(uid => new UniqueId(selection.UidValidity, uid)).ToList();
        if (arrived.Count == 0)
            return;

        foreach (var summary in await selection.Folder.FetchAsync(arrived, MessageKeys.SourceRequest, ct).ConfigureAwait(false))
        {
            run.Summaries![summary.UniqueId.Id] = summary;
            run.Keys![summary.UniqueId.Id] = MessageKeys.KeyOf(summary);
        }
        AppLog.Info($"Folder {run.Label}: {arrived.Count} letters arrived in the source since the last attempt.");
    }

    // The connection died while this message was being delivered; did the target keep it? With a
    // Message-ID the target is asked, and the copies found there are compared with those the ledger
    // already knew of. Without one there is nothing to ask it about, so the ledger is dropped and the
    // target index is rebuilt on the next pass.
    private async Task ResolveInFlightAsync(RunContext context, FolderRun run, FolderSelection selection, IMailFolder targetFolder, uint uid)
    {
        var ct = context.Ct;
        // A UID without a summary is cleared from InFlight without counting a drop.
        if (!run.Summaries!.TryGetValue(uid, out var summary))
        {
            run.InFlight = null;
            return;
        }

        var key = run.Keys![uid];
        // The drop count is computed up front but stored only when delivery is not confirmed. A
        // confirmed delivery removes the UID's entry instead.
        var drops = run.Drops.GetValueOrDefault(uid) + 1;
        if (key.StartsWith("fp:", StringComparison.Ordinal))
        {
            AppLog.Warn($"Folder {run.Label}: drop #{drops} on uid {uid} ({summary.Size ?? 0} bytes), no Message-ID - rebuilding the target index.");
            run.Drops[uid] = drops;
            run.InFlight = null;
            // With the ledger reset, CopyFolderAsync rebuilds the target index in this same pass,
            // and that fresh index then decides whether the letter exists.
            run.ResetLedger();
            return;
        }

        bool delivered;
        try
        {
            await targetFolder.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);
            // The server search matches the bracket-trimmed key as a header substring. The matches
            // are therefore keyed again with MessageKeys.KeyOf, and only exact key matches are
            // counted.
            var found = await targetFolder.SearchAsync(SearchQuery.HeaderContains("Message-ID", key.Trim('<', '>')), ct).ConfigureAwait(false);
            var copies = 0;
            if (found.Count > 0)
                foreach (var match in await targetFolder.FetchAsync(found, MessageKeys.IndexRequest, ct).ConfigureAwait(false))
                    if (MessageKeys.KeyOf(match) == key)
                        copies++;
            // Delivery counts as confirmed when the target holds more copies than the ledger
            // records as present. Example: the ledger knew of 1 copy and the search finds 2 with
            // the same key, so the interrupted APPEND landed.
            delivered = copies > run.Ledger!.Present(key);
        }
        catch (ImapCommandException ex)
        {
            // A target that refuses the SEARCH gives no answer; the target index is rebuilt instead.
            AppLog.Warn($"Folder {run.Label}: target refused SEARCH for uid {uid} ({ex.ResponseText}) - rebuilding the target index.");
            run.Drops[uid] = drops;
            run.InFlight = null;
            run.ResetLedger();
            return;
        }

        run.InFlight = null;
        if (delivered)
        {
            run.Drops.Remove(uid);
            // This mirrors the success path of CopyMessageAsync, but the target UID is null and no
            // bytes are added to the tracker or the pulse.
            context.Journal.WriteCopied(run.Map.Source, selection.UidValidity, uid, null, MessageKeys.MessageIdOf(summary));
            context.Copied.Add(run.Map.Source, selection.UidValidity, uid);
            run.Ledger.Copied(key);
            run.Counters.Copied++;
            context.Tracker.Item(new MigrationItem(run.Map.Source, uid, MessageKeys.SubjectOf(summary), summary.Size ?? 0, ItemResult.Copied, null, null));
            MarkProcessed(run, uid);
            AppLog.Info($"Folder {run.Label}: uid {uid} reached the target before the drop - journaled.");
            return;
        }

        // The letter was not found on the target, so the drop is counted. The walk sends it again
        // in this pass unless the count has reached MaxDropsPerMessage.
        run.Drops[uid] = drops;
        AppLog.Warn($"Folder {run.Label}: drop #{drops} of {_options.MaxDropsPerMessage} on uid {uid} ({summary.Size ?? 0} bytes).");
    }

    /// <summary>
    /// Journals the abandoned letter as skipped with REJECTED and the drop count in the reason,
    /// counts it as an error and reports it as CONNECTION_LOST. The caller then marks it processed.
    /// </summary>
    private void GiveUpOnMessage(RunContext context, FolderRun run, uint validity, IMessageSummary summary, int drops)
    {
        var uid = summary.UniqueId.Id;
        var reason = string.Create(CultureInfo.InvariantCulture, $"connection dropped {drops} times on this letter");
        context.Journal.WriteSkipped(run.Map.Source, validity, uid, JournalSkipReasons.Rejected, reason);
        run.Counters.Errors++;
        context.Tracker.LastErrorCode = TransportErrorCodes.ConnectionLost;
        context.Tracker.Item(new MigrationItem(run.Map.Source, uid, MessageKeys.SubjectOf(summary), summary.Size ?? 0,
            ItemResult.Failed, TransportErrorCodes.ConnectionLost, reason));
        AppLog.Warn($"Folder {run.Label}: gave up on uid {uid} ({summary.Size ?? 0} bytes) after {drops} drops, moving on.");
    }

    /// <summary>
    /// Fetches by sequence index in batches and keys the result by UID. Example: 2500 letters with
    /// a batch of 1000 fetch indexes 0-999, 1000-1999 and 2000-2499. A batch size of 0 or less is
    /// treated as 1.
    /// </summary>
    private async Task<Dictionary<uint, IMessageSummary>> FetchAllAsync(IMailFolder folder, CancellationToken ct)
    {
        var result = new Dictionary<uint, IMessageSummary>(folder.Count);
        var batch = Math.Max(1, _options.IndexBatchSize);
        for (var start = 0; start < folder.Count; start += batch)
        {
            var end = Math.Min(folder.Count, start + batch) - 1;
            foreach (var summary in await folder.FetchAsync(start, end, MessageKeys.SourceRequest, ct).ConfigureAwait(false))
                result[summary.UniqueId.Id] = summary;
        }
        return result;
    }

    /// <summary>
    /// The set guards the counter, so a UID marked again on a later pass, or by
    /// ResolveInFlightAsync and then by the walk, is counted once.
    /// </summary>
    private static void MarkProcessed(FolderRun run, uint uid)
    {
        if (run.Processed.Add(uid))
            run.Counters.Processed++;
    }

    /// <summary>
    /// Settles one letter: already present, too large for the target's APPENDLIMIT, refused by the
    /// source, appended (with throttling retries) or rejected. Each of these writes one journal
    /// record and one tracker item. A letter that vanished from the source writes neither, and a
    /// broken APPEND throws after the raw channel is dropped.
    /// </summary>
    private async Task CopyMessageAsync(RunContext context, FolderRun run, FolderSelection selection, string targetName,
        DuplicateLedger ledger, string key, bool exists, IMessageSummary summary, uint? appendLimit)
    {
        var ct = context.Ct;
        var counters = run.Counters;
        var tracker = context.Tracker;
        var journal = context.Journal;
        var uid = summary.UniqueId.Id;
        var sourceName = run.Map.Source;
        var validity = selection.UidValidity;
        var size = summary.Size ?? 0u;
        var subject = MessageKeys.SubjectOf(summary);

        void Item(ItemResult result, long bytes, string? code, string? detail) =>
            tracker.Item(new MigrationItem(sourceName, uid, subject, bytes, result, code, detail));

        if (exists)
        {
            journal.WriteSkipped(sourceName, validity, uid, JournalSkipReasons.Exists, null);
            counters.SkippedExisting++;
            Item(ItemResult.Exists, size, null, null);
            return;
        }

        // Example: with APPENDLIMIT 10000000, a 12000000-byte letter is skipped without being
        // fetched. A null or zero limit, or an unknown size counted as 0, never skips here.
        if (appendLimit is > 0 && size > appendLimit.Value)
        {
            journal.WriteSkipped(sourceName, validity, uid, JournalSkipReasons.TooLarge,
                string.Create(CultureInfo.InvariantCulture, $"{size} bytes > APPENDLIMIT {appendLimit.Value}"));
            counters.SkippedTooLarge++;
            tracker.LastErrorCode = TransportErrorCodes.MessageTooLarge;
            Item(ItemResult.TooLarge, size, TransportErrorCodes.MessageTooLarge, null);
            return;
        }

        var flags = MessageKeys.FlagsOf(summary.Flags);
        var throttleRetries = 0;
        var fetchTime = TimeSpan.Zero;
        // The loop repeats only for throttling: every other result returns. A throttled letter is
        // retried up to MaxThrottleRetriesPerMessage times and is fetched again from the source
        // each time.
        while (true)
        {
            RawAppendResult result;
            // The pace slot is held across the FETCH and the APPEND and is released before the
            // result is handled.
            using (await context.Pace.AcquireAsync(ct).ConfigureAwait(false))
            {
                // The phase leaves Throttled as soon as the pacer lets a retry through.
                if (tracker.Phase == MigrationPhase.Throttled)
                    tracker.SetPhase(MigrationPhase.Copying, sourceName);
                await context.Session.EnsureRawFreshAsync(ct).ConfigureAwait(false);

                var watch = Stopwatch.StartNew();
                Stream stream;
                try
                {
                    stream = await selection.Folder.GetStreamAsync(summary.UniqueId, ct).ConfigureAwait(false);
                    fetchTime = watch.Elapsed;
                }
                catch (MessageNotFoundException)
                {
                    // The source no longer has the letter. Nothing is journaled or counted, and
                    // the caller still marks the UID processed.
                    return;
                }
                catch (ImapCommandException ex)
                {
                    journal.WriteSkipped(sourceName, validity, uid, JournalSkipReasons.Rejected, "FETCH: " + ex.ResponseText);
                    AppLog.Warn($"Source refused FETCH of uid {uid} ({size} bytes): {ex.ResponseText}");
                    counters.Errors++;
                    tracker.LastErrorCode = TransportErrorCodes.AppendRejected;
                    Item(ItemResult.Failed, size, TransportErrorCodes.AppendRejected, ex.ResponseText);
                    return;
                }

                // A stalled APPEND may never see its socket closed, so every APPEND carries a deadline derived
                // from its own size (AppendTimeout, AppendMinBytesPerSecond). When the APPEND breaks, the raw
                // channel is dropped - the only reliable way to unblock a stuck read.
                await using (stream.ConfigureAwait(false))
                {
                    // A seekable stream gives the exact remaining length; otherwise the summary's
                    // size is announced as the length.
                    var length = stream.CanSeek ? stream.Length - stream.Position : size;
                    using var appendCts = new CancellationTokenSource(AppendTimeoutFor(length));
                    // The caller's token is not passed to the APPEND. A stop request cancels the
                    // APPEND only after StopGrace, which gives a running APPEND time to finish.
                    // CancelAfterQuietly ignores a token source that has already been disposed.
                    await using var stopRegistration = ct.Register(() => CancelAfterQuietly(appendCts, _options.StopGrace)).ConfigureAwait(false);
                    try
                    {
                        // The optional hook runs before each APPEND and receives the caller's
                        // token. An exception from it goes through the catch below, which drops
                        // the raw channel as well.
                        if (_options.BeforeAppend is { } beforeAppend)
                            await beforeAppend(uid, ct).ConfigureAwait(false);
                        // A letter without an internal date is stored with the current local time.
                        result = await RawAppendCommand.ExecuteAsync(context.Session.Raw, targetName, flags, summary.InternalDate ?? DateTimeOffset.Now, stream, length,
                                _options.AppendChunkSize, _options.ComputeAppendHash, appendCts.Token)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Warn(string.Create(CultureInfo.InvariantCulture, $"APPEND of uid {uid} ({length} bytes) broke after {watch.Elapsed.TotalSeconds:F1}s (FETCH {fetchTime.TotalSeconds:F1}s): {ex.GetType().Name}: {ex.Message}"));
                        // The exception is rethrown after the raw channel is dropped.
                        // WithReconnectAsync retries transient failures, and InFlight stays set
                        // for the next pass.
                        await context.Session.DropRawAsync().ConfigureAwait(false);
                        throw;
                    }
                }

                // APPEND time is logged as the total elapsed time minus the FETCH time.
                if (watch.Elapsed > _options.SlowMessageThreshold)
                    AppLog.Info(string.Create(CultureInfo.InvariantCulture, $"Slow letter uid {uid}: {size} bytes, FETCH {fetchTime.TotalSeconds:F1}s, APPEND {(watch.Elapsed - fetchTime).TotalSeconds:F1}s."));
            }
            // Reached only after a completed exchange, because a broken APPEND rethrows before
            // this line.
            context.Session.MarkRawUsed();

            if (result.Ok)
            {
                tracker.Bytes(result.BytesWritten);
                context.Pulse.Bytes += result.BytesWritten;
                // The hook runs after a successful APPEND and before the journal entry. This is
                // the window in which the target holds a letter the journal does not yet record.
                if (_options.AfterAppendBeforeJournal is { } afterAppend)
                {
                    await afterAppend(new AppendedMessage(sourceName, validity, uid, targetName, result.Uid, result.BytesWritten,
                        tracker.Totals.Copied), ct).ConfigureAwait(false);
                }
                journal.WriteCopied(sourceName, validity, uid, result.Uid, MessageKeys.MessageIdOf(summary));
                context.Copied.Add(sourceName, validity, uid);
                ledger.Copied(key);
                counters.Copied++;
                Item(ItemResult.Copied, result.BytesWritten, null, null);
                return;
            }

            if (result.Throttled && throttleRetries < _options.MaxThrottleRetriesPerMessage)
            {
                throttleRetries++;
                // The pause doubles with each retry, up to ThrottleMaxPause. Example: with a 5 s
                // minimum and a 60 s maximum the pauses are 5, 10, 20, 40 and then 60 s.
                var pause = TimeSpan.FromTicks((long)Math.Min(_options.ThrottleMaxPause.Ticks, _options.ThrottleMinPause.Ticks * Math.Pow(2, throttleRetries - 1)));
                AppLog.Write(LogLevel.Warn, $"Target throttled APPEND, pausing {pause.TotalSeconds:F0}s: {result.TaggedResponse}");
                tracker.LastErrorCode = TransportErrorCodes.Throttled;
                tracker.SetPhase(MigrationPhase.Throttled, sourceName);
                context.Pace.ApplyServerBackoff(pause);
                continue;
            }

            // Once its retries are used up, a throttled result falls through to here and is
            // journaled like any other failure.
            if (result.ErrorCode == TransportErrorCodes.MessageTooLarge)
            {
                journal.WriteSkipped(sourceName, validity, uid, JournalSkipReasons.TooLarge, result.TaggedResponse);
                AppLog.Warn($"Target refused uid {uid} as too large ({size} bytes): {result.TaggedResponse}");
                counters.SkippedTooLarge++;
                tracker.LastErrorCode = TransportErrorCodes.MessageTooLarge;
                Item(ItemResult.TooLarge, size, TransportErrorCodes.MessageTooLarge, result.TaggedResponse);
                return;
            }

            journal.WriteSkipped(sourceName, validity, uid, JournalSkipReasons.Rejected, result.TaggedResponse);
            AppLog.Warn($"Target rejected uid {uid} ({size} bytes): {result.TaggedResponse}");
            counters.Errors++;
            // A failure without its own error code is reported as APPEND_REJECTED.
            tracker.LastErrorCode = result.ErrorCode ?? TransportErrorCodes.AppendRejected;
            Item(ItemResult.Rejected, size, tracker.LastErrorCode, result.TaggedResponse);
            return;
        }
    }

    private static void Validate(MigrationRequest request, MailboxCredentials source, MailboxCredentials target)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(request.Source);
        ArgumentNullException.ThrowIfNull(request.Target);
        ArgumentNullException.ThrowIfNull(request.Folders);
    }

    // The deadline grows with the message size, but never falls below AppendTimeout.
    private TimeSpan AppendTimeoutFor(long size)
    {
        // Example: 50000000 bytes at AppendMinBytesPerSecond 100000 gives 500 s, which is used
        // whenever AppendTimeout is shorter. A minimum rate of 0 or less is treated as 1 byte per
        // second.
        var byRate = TimeSpan.FromSeconds((double)size / Math.Max(1, _options.AppendMinBytesPerSecond));
        return byRate > _options.AppendTimeout ? byRate : _options.AppendTimeout;
    }

    private static void CancelAfterQuietly(CancellationTokenSource source, TimeSpan delay)
    {
        try { source.CancelAfter(delay); }
        catch (ObjectDisposedException) { }
    }

    // A connection that dies between two requests shows up on the next request, which is rarely the one
    // in progress. The work is simply repeated after a reconnect.
    private async Task WithReconnectAsync(RunContext context, Func<Task> work)
    {
        var ct = context.Ct;
        var tracker = context.Tracker;
        var delays = _options.ReconnectDelays;
        // Attempt counts consecutive reconnects without progress and is kept across repeated
        // failures of the work.
        var attempt = 0;
        while (true)
        {
            var mark = tracker.Totals.Processed;
            try
            {
                await work().ConfigureAwait(false);
                // ReconnectAttempt is cleared only when a whole run of the work completes.
                if (tracker.ReconnectAttempt != 0)
                    tracker.ReconnectAttempt = 0;
                return;
            }
            catch (Exception ex) when (ImapSession.IsTransient(ex, ct))
            {
                // A pass that got somewhere resets the counter; the final threshold applies to the stretch
                // with no progress at all, not to a large migration that keeps losing its connection.
                if (tracker.Totals.Processed > mark)
                    attempt = 0;
                AppLog.Write(LogLevel.Warn, $"Connection problem during migration (phase {tracker.Phase}, attempt {attempt + 1} of {delays.Count}), reconnecting.", ex);
                Exception last = ex;
                while (true)
                {
                    // Example with three delays: the first failure waits delays[0], a failed
                    // reconnect waits delays[1] and then delays[2], and the fourth increment
                    // throws CONNECTION_LOST. With no delays configured, the first transient
                    // failure throws at once.
                    attempt++;
                    if (attempt > delays.Count)
                    {
                        tracker.LastErrorCode = TransportErrorCodes.ConnectionLost;
                        throw new TransportException(TransportErrorCodes.ConnectionLost, $"Connection lost after {delays.Count} reconnect attempts.", last);
                    }
                    tracker.ReconnectAttempt = attempt;
                    tracker.SetPhase(MigrationPhase.Reconnecting, folder: null);
                    await _options.Clock.DelayAsync(delays[attempt - 1], ct).ConfigureAwait(false);
                    try
                    {
                        // After a successful reconnect the inner loop breaks, and the outer loop
                        // runs the work again from its start.
                        await context.Session.ReconnectAsync(ct).ConfigureAwait(false);
                        break;
                    }
                    catch (Exception reconnect) when (ImapSession.IsTransient(reconnect, ct))
                    {
                        last = reconnect;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Opens the folder read-only and returns the UIDs that match the date filter, split by the
    /// trial window when the run is unlicensed and the folder holds more letters than
    /// TrialLetterLimit. The trial check uses the folder's total count, and the window is chosen
    /// from every letter's UID and internal date, not only from the filtered ones.
    /// </summary>
    private async Task<FolderSelection> SelectAsync(ImapClient client, string folderName, DateFilter? filter, bool licensed, CancellationToken ct)
    {
        var folder = await client.GetFolderAsync(folderName, ct).ConfigureAwait(false);
        await folder.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);
        var validity = folder.UidValidity;
        // An empty folder returns at once, without a SEARCH.
        if (folder.Count == 0)
            return new FolderSelection(folder, validity, 0, new List<uint>(), 0);

        var results = await folder.SearchAsync(QueryOf(filter), ct).ConfigureAwait(false);
        var inFilter = results.Select(u => u.Id).ToList();

        HashSet<uint>? trial = null;
        if (!licensed && folder.Count > _options.TrialLetterLimit)
        {
            var summaries = await folder.FetchAsync(0, -1, MessageKeys.TrialRequest, ct).ConfigureAwait(false);
            trial = TrialWindow.Select(summaries.Select(d => (uid: d.UniqueId.Id, date: d.InternalDate)),
                _options.TrialLetterLimit);
        }

        var (eligible, withheld) = TrialWindow.Apply(inFilter, trial);
        return new FolderSelection(folder, validity, inFilter.Count, eligible, withheld);
    }

    /// <summary>
    /// Combines ALL with delivered-after and delivered-before terms set to midnight of each date. A
    /// null filter, or a missing bound, leaves that term out.
    /// </summary>
    internal static SearchQuery QueryOf(DateFilter? filter)
    {
        var query = SearchQuery.All;
        if (filter?.Since is { } since)
            query = query.And(SearchQuery.DeliveredAfter(since.ToDateTime(TimeOnly.MinValue)));
        if (filter?.Before is { } before)
            query = query.And(SearchQuery.DeliveredBefore(before.ToDateTime(TimeOnly.MinValue)));
        return query;
    }

    /// <summary>
    /// Gets the folder, or creates it together with its missing parents. Example: for
    /// Projects/Alpha/Notes with '/' as separator and Projects existing, Projects/Alpha is ensured
    /// first, and then Notes is created under it.
    /// </summary>
    private static async Task<IMailFolder> EnsureTargetFolderAsync(ImapClient client, string fullName, CancellationToken ct)
    {
        try
        {
            return await client.GetFolderAsync(fullName, ct).ConfigureAwait(false);
        }
        catch (FolderNotFoundException)
        {
            // The folder does not exist yet; it is created below.
        }

        // Without a personal namespace, '/' and an empty prefix are assumed.
        var ns = client.PersonalNamespaces.Count > 0 ? client.PersonalNamespaces[0] : new FolderNamespace('/', string.Empty);
        var parent = ImapMailboxName.Parent(fullName, ns.DirectorySeparator);
        // Missing parents are created first through recursion, and a top-level name is created
        // under the namespace root.
        IMailFolder parentFolder = parent is null
            ? client.GetFolder(ns)
            : await EnsureTargetFolderAsync(client, parent, ct).ConfigureAwait(false);
        var name = ImapMailboxName.LastSegment(fullName, ns.DirectorySeparator);
        try
        {
            var created = await parentFolder.CreateAsync(name, isMessageFolder: true, ct).ConfigureAwait(false)
                          ?? await client.GetFolderAsync(fullName, ct).ConfigureAwait(false);
            // Subscribing is best effort; a refused SUBSCRIBE still returns the created folder.
            try { await created.SubscribeAsync(ct).ConfigureAwait(false); } catch (ImapCommandException) { }
            return created;
        }
        catch (ImapCommandException ex)
        {
            // Another session created it between the check and the create.
            try { return await client.GetFolderAsync(fullName, ct).ConfigureAwait(false); } catch (FolderNotFoundException) { }
            throw new FolderFailureException(TransportErrorCodes.FolderCreateFailed, $"The target server refused to create the folder: {ex.ResponseText}", ex);
        }
    }

    /// <summary>
    /// InFilter counts the letters that match the date filter, Eligible lists the UIDs left by the
    /// trial window, and Withheld counts those the window held back.
    /// </summary>
    private sealed record FolderSelection(IMailFolder Folder, uint UidValidity, int InFilter, List<uint> Eligible, int Withheld);

    // Everything about one folder that survives a lost connection, so the next pass can carry it on.
    // The summaries and the duplicate ledger are both tied to one UIDVALIDITY; when it changes they are
    // discarded and the folder starts over on its own.
    private sealed class FolderRun
    {
        public FolderRun(FolderMapping map, FolderCounters counters, string label)
        {
            Map = map;
            Counters = counters;
            Processed = [];
            Label = label;
        }

        public FolderMapping Map { get; }
        public FolderCounters Counters { get; }
        /// <summary>
        /// UIDs settled in this folder across all passes; they are cleared only when UIDVALIDITY
        /// changes.
        /// </summary>
        public HashSet<uint> Processed { get; }
        /// <summary>
        /// The UIDVALIDITY seen on the last pass, or null before the first pass.
        /// </summary>
        public uint? UidValidity { get; set; }
        /// <summary>
        /// Set once the folder-start record is written; it stays set after a UIDVALIDITY change.
        /// </summary>
        public bool StartWritten { get; set; }
        public string Label { get; }
        public int Attempts { get; set; }
        public Dictionary<uint, IMessageSummary>? Summaries { get; set; }
        public Dictionary<uint, string>? Keys { get; set; }
        public DuplicateLedger? Ledger { get; set; }
        /// <summary>
        /// The ledger's answer per UID, reused by a repeated pass instead of visiting again; it is
        /// cleared together with the ledger.
        /// </summary>
        public Dictionary<uint, bool> Visits { get; } = [];

        // The message that was being delivered when the connection last went. The target may or may not
        // have kept it.
        public uint? InFlight { get; set; }

        // Messages whose delivery has dropped the connection, and how often. One that keeps failing
        // where it fails is given up on; without this the next pass would retry it exactly the same way.
        public Dictionary<uint, int> Drops { get; } = [];

        // What the ledger established can no longer be trusted; the target index is rebuilt.
        public void ResetLedger()
        {
            Ledger = null;
            Visits.Clear();
        }

        // The UIDVALIDITY changed: everything read from the source under the old one is discarded.
        public void ResetPrepared()
        {
            // Processed and counters.Processed are cleared by CopyFolderAsync rather than here.
            // Drops is cleared too, because its counts belong to the old UIDs.
            Summaries = null;
            Keys = null;
            InFlight = null;
            Drops.Clear();
            ResetLedger();
        }
    }

    /// <summary>
    /// One instance per RunAsync call, passed unchanged to every pass and every folder.
    /// </summary>
    private sealed record RunContext(
        MigrationRequest Request,
        bool Licensed,
        ImapSession Session,
        MigrationJournal Journal,
        CopiedIndex Copied,
        ProgressTracker Tracker,
        PaceRegulator Pace,
        RunPulse Pulse,
        CancellationToken Ct);

    // Writes the aggregate numbers to the log once per interval, so a log shows the speed and a
    // stalled folder.
    private sealed class RunPulse
    {
        private ITransportClock _clock;
        private TimeSpan _interval;
        private DateTimeOffset _since;
        /// <summary>
        /// The totals at the last pulse line; each pulse reports the difference from them.
        /// </summary>
        private int _copied;
        private int _processed;
        private long _bytes;

        public RunPulse(ITransportClock clock, TimeSpan interval)
        {
            _clock = clock;
            _interval = interval;
            _since = _clock.UtcNow;
        }

        /// <summary>
        /// CopyMessageAsync adds to this after each successful APPEND.
        /// </summary>
        public long Bytes { get; set; }

        public void Tick(RunContext context, FolderRun run)
        {
            var now = _clock.UtcNow;
            var span = now - _since;
            if (span < _interval)
                return;
            var totals = context.Tracker.Totals;
            // The span is floored at a tiny positive value so the rate never divides by zero. With
            // a zero interval, a pulse is logged after every letter.
            var minutes = Math.Max(span.TotalMinutes, 0.000001);
            // Example: 30 letters copied over a 2-minute span show as 15.0 letters/min. KB is
            // whole kilobytes, from integer division.
            AppLog.Info(string.Create(CultureInfo.InvariantCulture,
                $"Pulse: folder {run.Label}, processed {totals.Processed}/{totals.Planned}, last {span.TotalSeconds:F0}s: copied {totals.Copied - _copied}, processed {totals.Processed - _processed}, {(Bytes - _bytes) / 1024} KB ({(totals.Copied - _copied) / minutes:F1} letters/min), errors total {totals.Errors}."));
            _since = now;
            _copied = totals.Copied;
            _processed = totals.Processed;
            _bytes = Bytes;
        }
    }
}
