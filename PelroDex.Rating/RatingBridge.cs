/*
 * Turns a rating.* command and its optional JSON payload into one call on the wrapped service, and
 * the result into a dictionary for the UI. HandleAsync parses the payload once, cuts off the
 * prefix to choose a case, and reads fields through helpers that give null, zero or false instead
 * of throwing. Answer builds every reply with "ok" first, then the named fields. Payload text that
 * is not JSON throws from the parse.
 */
using System.Text.Json;

namespace PelroDex.Rating;

/// <summary>
/// The rating.* commands a UI sends, each mapped onto one of <see cref="RatingService"/>'s public
/// methods. Every answer is an object with "ok"; an unknown rating command answers ok false.
/// </summary>
public sealed class RatingBridge
{
    public const string Prefix = "rating.";

    public RatingBridge(RatingService service)
    {
        Service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public RatingService Service { get; }

    public static bool Handles(string command) => command.StartsWith(Prefix, StringComparison.Ordinal);

    /// <param name="command">A rating.* command.</param>
    /// <param name="json">The payload object as JSON text, or null.</param>
    public async Task<object?> HandleAsync(string command, string? json)
    {
        using JsonDocument payload = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        JsonElement p = payload.RootElement;
        // The prefix is removed by length alone, without checking it, so callers should test
        // Handles first; a command shorter than the prefix throws here.
        switch (command[Prefix.Length..])
        {
            case "begin":
                RatingBeginResult begin = Service.Begin();
                return Answer(("result", begin.ToString().ToLowerInvariant()), ("title", Service.ReviewTitle));
            case "star":
                // A missing "stars" reaches SelectStar as 0; a negative generation is answered ok
                // false but is still returned.
                int generation = Service.SelectStar(Int(p, "stars"));
                return Answer(generation >= 0, ("generation", generation));
            case "rate":
                int stars = Int(p, "stars");
                // Only the presence of "generation" is tested, so a non-numeric value is passed to
                // RateAsync as 0 instead of using the overload without it.
                RatingRateResult rated = p.TryGetProperty("generation", out _)
                    ? await Service.RateAsync(stars, Int(p, "generation")).ConfigureAwait(false)
                    : await Service.RateAsync(stars).ConfigureAwait(false);
                return Answer(rated.Current, ("reviewTitle", rated.ReviewTitle));
            case "openReview":
                return Answer(Service.OpenReview());
            case "feedback":
                string result = await Service.SendFeedbackAsync(Str(p, "text"), Str(p, "email"), Bool(p, "attachLog")).ConfigureAwait(false);
                // An empty string from SendFeedbackAsync means success; any other text goes back
                // as "result" with ok false.
                return Answer(result.Length == 0, ("result", result));
            case "later":
                Service.OnLater();
                return Answer(true);
            case "never":
                Service.OnNever();
                return Answer(true);
            case "closed":
                return Answer(true, ("noStar", Service.MarkClosed()));
            case "success":
                return Answer(true, ("show", Service.OnSuccess()));
            case "registered":
                return Answer(true, ("show", Service.OnRegistered()));
            case "nagShown":
                Service.OnNagShown();
                return Answer(true);
            case "info":
                return Answer(("productName", Service.ProductName), ("hasLog", Service.HasLog), ("isStore", Service.IsStore), ("title", Service.ReviewTitle));
            default:
                return Answer(false, ("error", "unknown"));
        }
    }

    /// <summary>
    /// The overload without a flag answers ok true, so "begin" and "info" never report failure.
    /// </summary>
    private static Dictionary<string, object?> Answer(params (string Name, object? Value)[] fields) => Answer(true, fields);

    private static Dictionary<string, object?> Answer(bool ok, params (string Name, object? Value)[] fields)
    {
        var answer = new Dictionary<string, object?> { ["ok"] = ok };
        foreach (var (name, value) in fields)
            answer[name] = value;
        return answer;
    }

    private static string? Str(JsonElement p, string name) =>
        p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A missing, non-numeric or out-of-range value gives 0; for example {"stars": 4.5} fails
    /// TryGetInt32 and reads as 0.
    /// </summary>
    private static int Int(JsonElement p, string name) =>
        p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : 0;

    /// <summary>
    /// Only a JSON true counts; the string "true" or the number 1 reads as false.
    /// </summary>
    private static bool Bool(JsonElement p, string name) =>
        p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.True;
}
