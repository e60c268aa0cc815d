using System.Globalization;
using System.Text;

namespace PelroDex.Rating;

/// <summary>
/// The rating server's addresses and the identity fields they carry. <see cref="Server"/> is the
/// IMM_RATING_URL environment variable when set, otherwise the product's own server; a host may
/// point it elsewhere before the first request.
/// </summary>
public static class RatingUrls
{
    public const string ServerVariable = "IMM_RATING_URL";

    public static string Server { get; set; } =
        Environment.GetEnvironmentVariable(ServerVariable) is { Length: > 0 } fromEnvironment
            ? fromEnvironment
            : "https://www.pelrodex.example/socrm/";

    public static string RateUrl => Server + "api/rating.php";

    public static string UploadUrl => Server + "api/uploadlog.php";

    public static string ConfigUrl(RatingIdentity who) => Server + "api/config.php?" + Query(who);

    /// <summary>The review redirect for this install.</summary>
    public static string GoUrl(RatingIdentity who) => Server + "go.php?" + Query(who);

    /// <summary>The review redirect carrying the event number; unchanged when there is none.</summary>
    public static string WithEvent(string goBase, string eventId) =>
        eventId.Length == 0 ? goBase : goBase + "&event_id=" + Uri.EscapeDataString(eventId);

    /// <summary>Only the server's own review redirect may be opened.</summary>
    public static bool IsSafeGoUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
        && url!.StartsWith(Server + "go.php?", StringComparison.OrdinalIgnoreCase);

    public static string UserAgent(string version) => "PelroDexRating/" + version;

    public static string UploadUserAgent(string sku, string version) => sku + "/" + version;

    public static IEnumerable<KeyValuePair<string, string>> IdentityFields(RatingIdentity who) => new KeyValuePair<string, string>[]
    {
        new("pid", who.Pid), new("ver", who.Ver), new("lang", who.Lang), new("aid", who.Aid),
        new("hid", who.Hid), new("pkg", who.Pkg), new("pfn", who.Pfn), new("grt", Number(who.Grt)),
        new("store", Number(who.Store)), new("reg", Number(who.Reg)), new("days", Number(who.Days)),
        new("succ", Number(who.Successes)),
    };

    /// <summary>Letters, digits, dash and underscore, at most 64 of them.</summary>
    public static string CleanEventId(string value) => Keep(value, 64, c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>Printable characters only, trimmed, at most 80 of them.</summary>
    public static string CleanTitle(string value) => Keep(value, 80, c => !char.IsControl(c)).Trim();

    private static string Query(RatingIdentity who) =>
        string.Join("&", IdentityFields(who).Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value ?? string.Empty)));

    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    private static string Keep(string value, int max, Func<char, bool> allowed)
    {
        var kept = new StringBuilder();
        foreach (char c in value ?? string.Empty)
            if (kept.Length < max && allowed(c))
                kept.Append(c);
        return kept.ToString();
    }
}
