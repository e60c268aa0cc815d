/*
 * Decides, from one frozen snapshot, whether the rating prompt may show, and updates the yearly
 * show counters once it does. ShouldShow checks its clauses in a fixed order and returns false at
 * the first one that refuses. A caller that gets true should pass the same state object and the
 * same now to RecordShown, then save it. The timestamp helpers treat a stored time of zero, or one
 * later than now, as unset, so a clock set back never yields a negative span. MajorOf reduces a
 * version string to its leading integer, the kind of value ShouldShow compares with RatedVer.
 */
using System;

namespace PelroDex.Rating;

/// <summary>
/// An immutable point-in-time snapshot of every input the dialog-show decision reads. Taken once per
/// decision so the pure rule functions never observe a value that changed mid-call.
/// </summary>
public sealed record RatingSnapshot
{
    /// <summary>The policy in effect.</summary>
    public required RatingPolicy Policy { get; init; }

    /// <summary>The persisted per-product state.</summary>
    public required RatingStateData State { get; init; }

    /// <summary>Current time, Unix seconds.</summary>
    public required long Now { get; init; }

    /// <summary>Whether a license is already registered. Registered users skip the trial-only clauses.</summary>
    public bool Registered { get; init; }

    /// <summary>Whether the dialog already showed in this process run. Once per run, unconditional.</summary>
    public bool ShownThisRun { get; init; }

    /// <summary>Whether the prompt is currently open or waiting. No stacking.</summary>
    public bool PromptOpen { get; init; }

    /// <summary>Milliseconds since any nag this session, or <see langword="null"/> when none has been recorded.</summary>
    public long? MsSinceNag { get; init; }

    /// <summary>Major part of the running version.</summary>
    public int MajorVersion { get; init; }
}

/// <summary>
/// The pure show/no-show rule and the small helpers it leans on. No file, window, clock, or system
/// reads: every input arrives in a <see cref="RatingSnapshot"/> (or an explicit argument).
/// </summary>
public static class RatingRules
{
    /// <summary>Seconds per day.</summary>
    public const long Day = 86400L;

    /// <summary>A new major version must also be this old before the dialog re-opens.</summary>
    public const int MinDaysNewMajor = 30;

    /// <summary>Policy freshness window, seven days.</summary>
    public const long PolicyTtl = 7L * Day;

    /// <summary>
    /// The whole show/no-show rule. Every clause is an
    /// early <see langword="return"/> of <see langword="false"/>.
    /// <list type="number">
    /// <item><description>Once per run: refuse when <see cref="RatingSnapshot.ShownThisRun"/> is already
    ///   set (unconditional) or the <see cref="RatingSnapshot.PromptOpen"/> gate is up.</description></item>
    /// <item><description>Hard stop: <c>Enabled == 0</c> or <c>MaxPerYear &lt;= 0</c> means never.</description></item>
    /// <item><description>Unreadable state: the counters cannot be trusted, so no prompt this run.</description></item>
    /// <item><description>Terminal: already rated, never again.</description></item>
    /// <item><description><see cref="RatingSnapshot.MsSinceNag"/> &lt; <c>QuietAfterNagSec</c> * 1000:
    ///   short quiet period after any nag.</description></item>
    /// <item><description>Trial only: <c>TrialAllowed == 0</c> refuses; <c>SuccessCount &lt; MinSuccess</c>
    ///   refuses; trial days since
    ///   <see cref="FirstSeenOrNow"/> (the stored <c>FirstSeen</c>, or <c>now</c> when
    ///   unset) must reach <c>MinDays</c>.</description></item>
    /// <item><description>Frequency cap: with an open window (<c>WindowStart &gt; 0</c>) and
    ///   <c>now - WindowStart &lt; 365 days</c>, <c>ShownCount &gt;= MaxPerYear</c> refuses.</description></item>
    /// <item><description>Per-state cooldown (gated on <c>LastShown &gt; 0</c>): RATED_BAD uses
    ///   <c>CooldownRated</c> days, any other state uses <c>CooldownLater</c>; the RATED_BAD escape lets
    ///   a newer-major build prompt once 30 days have passed.</description></item>
    /// </list>
    /// A true result means about to show, so the
    /// caller must perform <see cref="RecordShown"/> on the same state.
    /// </summary>
    /// <param name="s">The point-in-time snapshot. Not <see langword="null"/>.</param>
    /// <returns>Whether the dialog may show this launch.</returns>
    public static bool ShouldShow(RatingSnapshot s)
    {
        ArgumentNullException.ThrowIfNull(s);

        // This is checked before the policy or state are read, so a second call in the same run
        // refuses even if the policy is disabled or the state is unreadable.
        if (s.ShownThisRun || s.PromptOpen)
        {
            return false;
        }

        RatingPolicy p = s.Policy;
        if (p.Enabled == 0 || p.MaxPerYear <= 0)
        {
            return false;
        }

        RatingStateData st = s.State;
        if (st.Unreadable)
        {
            return false;
        }

        if (st.State == 2)
        {
            return false;
        }

        // A null MsSinceNag skips the quiet period entirely. For example, with QuietAfterNagSec
        // 60, a nag 45000 ms ago refuses and one 61000 ms ago passes.
        if (s.MsSinceNag is { } msSinceNag && msSinceNag < p.QuietAfterNagSec * 1000L)
        {
            return false;
        }

        long now = s.Now;
        if (!s.Registered)
        {
            if (p.TrialAllowed == 0)
            {
                return false;
            }

            if (st.SuccessCount < p.MinSuccess)
            {
                return false;
            }

            // With FirstSeen unset or in the future, the anchor is now and the span is 0. The
            // clause then refuses unless MinDays is 0 or less. With FirstSeen 10 days back and
            // MinDays 14, it refuses.
            if (now - FirstSeenOrNow(st.FirstSeen, now) < p.MinDays * Day)
            {
                return false;
            }
        }

        // The now >= WindowStart guard skips the cap when the window start lies in the future.
        // RecordShown then restarts such a window. For example, with the window opened 100 days
        // ago, ShownCount 2 and MaxPerYear 2, this refuses; at 365 days the window has lapsed and
        // the clause passes.
        if (st.WindowStart > 0 && now >= st.WindowStart && now - st.WindowStart < 365L * Day
            && st.ShownCount >= p.MaxPerYear)
        {
            return false;
        }

        // A LastShown later than now skips every cooldown, rather than measuring a negative span.
        if (st.LastShown > 0 && st.LastShown <= now)
        {
            long sinceShown = now - st.LastShown;
            if (st.State == 3)
            {
                bool newMajor = s.MajorVersion > st.RatedVer;
                // Only a newer major can shorten the CooldownRated wait, and never below 30 days.
                // With CooldownRated 180, a major of 9 against a RatedVer of 8 passes at 45 days
                // but refuses at 20. At the same major, it refuses until 180 days have passed.
                if (sinceShown < p.CooldownRated * Day && (!newMajor || sinceShown < MinDaysNewMajor * Day))
                {
                    return false;
                }
            }
            else if (sinceShown < p.CooldownLater * Day)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Records a show in <paramref name="st"/>: if <c>WindowStart &lt;= 0</c>, lies in the
    /// future, or the window has lapsed (<c>now - WindowStart &gt;= 365 days</c>), starts a fresh window with
    /// <c>ShownCount = 1</c>, otherwise increments it; always sets <c>LastShown = now</c>. Save is the
    /// caller's job.
    /// </summary>
    /// <param name="st">The state to mutate. Not <see langword="null"/>.</param>
    /// <param name="now">Current time, Unix seconds.</param>
    public static void RecordShown(RatingStateData st, long now)
    {
        ArgumentNullException.ThrowIfNull(st);

        // Any of three conditions opens a fresh window: a start of 0, a future start, or a window
        // 365 or more days old. For example, a WindowStart 400 days back resets ShownCount to 1;
        // one 100 days back with ShownCount 2 becomes 3.
        if (st.WindowStart <= 0 || st.WindowStart > now || now - st.WindowStart >= 365L * Day)
        {
            st.WindowStart = now;
            st.ShownCount = 1;
        }
        else
        {
            st.ShownCount++;
        }

        // LastShown is set on both branches, so the cooldowns in ShouldShow always measure from
        // this show.
        st.LastShown = now;
    }

    /// <summary>
    /// The effective anchor for the trial-days clause: the stored <c>FirstSeen</c> when set and not in
    /// the future, else <c>now</c>. Both
    /// <see cref="ShouldShow"/> and <see cref="DaysInstalled"/> resolve the anchor through this one
    /// rule so a ratings-backed gate cannot pass one launch and fail the next.
    /// </summary>
    /// <param name="firstSeen">The stored install anchor. <c>0</c> when never set.</param>
    /// <param name="now">Current time, Unix seconds.</param>
    /// <returns>The anchor to measure trial days from.</returns>
    public static long FirstSeenOrNow(long firstSeen, long now)
    {
        // For example, with now 1000, a firstSeen of 400 gives 400, while 0 or 1500 gives 1000.
        return firstSeen > 0 && firstSeen <= now ? firstSeen : now;
    }

    /// <summary>Whether a cached policy is fresh enough to trust: <c>0 &lt; fetched &lt;= now</c> and <c>now - fetched &lt; 7 days</c>.</summary>
    /// <param name="fetched">Unix time the policy was last stored. <c>0</c> when never.</param>
    /// <param name="now">Current time, Unix seconds.</param>
    /// <returns>Whether the policy is fresh.</returns>
    public static bool PolicyIsFresh(long fetched, long now)
    {
        // For example, a policy fetched 6 days ago is fresh, one fetched exactly 7 days ago is
        // stale, and a fetch time later than now is stale.
        return fetched > 0 && fetched <= now && now - fetched < PolicyTtl;
    }

    /// <summary>Days since the install anchor, floored, anchored on <see cref="FirstSeenOrNow"/> (the stored <c>FirstSeen</c> seconds, or <c>now</c> when unset).</summary>
    /// <param name="firstSeen">The stored install anchor. <c>0</c> when never set.</param>
    /// <param name="now">Current time, Unix seconds.</param>
    /// <returns>Whole days installed.</returns>
    public static int DaysInstalled(long firstSeen, long now)
    {
        // The anchor is never after now, so the span is non-negative and integer division floors
        // it. For example, 1.9 days of seconds gives 1.
        return (int)((now - FirstSeenOrNow(firstSeen, now)) / Day);
    }

    /// <summary>
    /// The canonical major-version parser: leading spaces via <see cref="char.IsWhiteSpace(char)"/>, then
    /// leading digits only, stopping at the first non-digit, with value-overflow cap at
    /// <see cref="int.MaxValue"/>. Empty or non-numeric returns <c>0</c>.
    /// </summary>
    /// <param name="version">Version string, e.g. <c>"7.41.2"</c>.</param>
    /// <returns>The major component, or <c>0</c>.</returns>
    public static int MajorOf(string? version)
    {
        if (string.IsNullOrEmpty(version))
        {
            return 0;
        }

        // Only leading whitespace is skipped, so a prefix such as "v8" stops at 'v' and yields 0.
        int i = 0;
        while (i < version.Length && char.IsWhiteSpace(version[i]))
        {
            i++;
        }

        long value = 0;
        while (i < version.Length && version[i] is >= '0' and <= '9')
        {
            value = (value * 10) + (version[i] - '0');
            // The value is checked after each digit. It can reach at most int.MaxValue * 10 + 9,
            // which fits in a long, so the cap fires before any long overflow.
            if (value > int.MaxValue)
            {
                return int.MaxValue;
            }

            i++;
        }

        // Parsing stops at the first non-digit. For example, "  12.3" gives 12, and a string of
        // spaces gives 0.
        return (int)value;
    }
}
