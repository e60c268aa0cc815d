/*
 * Decides whether a server response asks the client to slow down, by a case-insensitive substring
 * search for a fixed set of codes and phrases. ClassifyFailure relies on it to mark a refusal as
 * THROTTLED and retryable.
 */
namespace ImapMigration.Transport.Migration;

/// <summary>
/// The provider's hint that you should slow down: response codes such as <c>[THROTTLED]</c>, the RFC 5530 codes
/// and similar overload notification texts. </summary>
public static class ThrottleHint {
    private static readonly string[] Marks = [
        "[THROTTLED]",   // slow down
        "[LIMIT]",       // RFC 5530: the provider's limit is hit, stop
        "[OVERQUOTA]",   // RFC 5530: quota exhausted
        "[INUSE]",       // RFC 5530: the folder is in use, retry it after a pause
        "too many",      // a typical provider notification
        "rate limit",
        "rate-limit",
        "try again later",
        "slow down",
    ];

    /// <summary> Whether the notification asks to slow down. The check is case-insensitive. </summary>
    /// <param name="response">The exact notification text as it arrived from the provider.</param>
    /// <returns>Yes – the provider asks to slow down.</returns>
    public static bool Matches(string response) {
        if (string.IsNullOrEmpty(response)) {
            return false;
        }
        // Besides the marks, " rate " with spaces on both sides plus "limit" anywhere in the text
        // also matches, for example "sending rate exceeded, limit reached". The spaces keep words
        // such as "separate" from matching.
        return Marks.Any(mark => response.Contains(mark, StringComparison.OrdinalIgnoreCase))
            || (response.Contains(" rate ", StringComparison.OrdinalIgnoreCase) && response.Contains("limit", StringComparison.OrdinalIgnoreCase));
    }
}
