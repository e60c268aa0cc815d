/*
 * Maps Microsoft account kinds to wire names and to per-minute and per-day sending limits, and
 * derives the kind from a sign-in tenant identifier. Kinds other than Personal, Unknown included,
 * get the higher limits.
 */
namespace ImapMigration.Transport.Common;

/// <summary>
/// Wire names and sending thresholds of the account kinds, kept in one place
/// so every caller uses the same values.
/// </summary>
public static class AccountKinds
{
    /// <summary>Microsoft personal accounts (Outlook.com, Hotmail, Live) all have
    /// this tenant identifier; work and school accounts never do, whatever issued them.</summary>
    public const string MicrosoftAccountTenantId = "9188040d-6c67-4c5b-b112-36a304b66dad";

    /// <summary>The stable wire name used by the status message and the logs.</summary>
    public static string ToWire(this AccountKind kind) => kind switch
    {
        AccountKind.Work => "work",
        AccountKind.Personal => "personal",
        _ => "unknown",
    };

    /// <summary>Derive the kind from the tenant identifier: the personal-account
    /// tenant means personal, any other tenant work, none unknown.</summary>
    public static AccountKind FromTenantId(string? tenantId)
    {
        // Null, empty or whitespace-only input gives Unknown, which then gets the limits of 30
        // messages per minute and 10 000 recipients per day.
        if (string.IsNullOrWhiteSpace(tenantId))
            return AccountKind.Unknown;
        // Surrounding spaces and letter case are ignored when comparing against the
        // personal-account tenant.
        return string.Equals(tenantId.Trim(), MicrosoftAccountTenantId, StringComparison.OrdinalIgnoreCase)
            ? AccountKind.Personal
            : AccountKind.Work;
    }

    /// <summary>Messages per minute: 10 for personal accounts, 30 for all others.</summary>
    public static int MessagesPerMinuteCap(this AccountKind kind) =>
        kind == AccountKind.Personal
            ? TransportLimits.PersonalAccountMessagesPerMinute
            : TransportLimits.MessagesPerMinuteHardCap;

    /// <summary>Recipients per day: 300 for personal accounts, 10 000 for all others.</summary>
    public static int DailyRecipientCap(this AccountKind kind) =>
        kind == AccountKind.Personal
            ? TransportLimits.PersonalAccountDailyRecipientLimit
            : TransportLimits.DailyRecipientLimit;
}
