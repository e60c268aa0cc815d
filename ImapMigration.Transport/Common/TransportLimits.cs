/*
 * Fixed caps on sending pace, daily recipients and parallel sends, with smaller figures for
 * personal accounts, and three account kinds.
 */
namespace ImapMigration.Transport.Common;

public static class TransportLimits
{
    /// <summary>
    /// The default of 20 per minute sits below this cap of 30.
    /// </summary>
    public const int MessagesPerMinuteHardCap = 30;
    public const int DefaultMessagesPerMinute = 20;
    public const int DailyRecipientLimit = 10_000;
    public const int MaxParallelSends = 4;
    public const int PersonalAccountMessagesPerMinute = 10;
    public const int PersonalAccountDailyRecipientLimit = 300;
}

public enum AccountKind
{
    Unknown,
    Work,
    Personal
}
