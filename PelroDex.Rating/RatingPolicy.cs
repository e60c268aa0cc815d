using System.Text.Json;

namespace PelroDex.Rating;

/// <summary>
/// The server's rules for the prompt, as stored from the config answer. Missing values keep the
/// defaults; a store build takes the values of a "store" object over the common ones.
/// </summary>
public sealed record RatingPolicy
{
    public int Enabled { get; init; } = 1;
    public int MaxPerYear { get; init; } = 2;
    public int QuietAfterNagSec { get; init; } = 60;
    public int TrialAllowed { get; init; } = 1;
    public int MinSuccess { get; init; } = 3;
    public int MinDays { get; init; } = 7;
    public int CooldownRated { get; init; } = 180;
    public int CooldownLater { get; init; } = 30;

    /// <summary>The policy in a stored config body; the defaults when it is absent or not JSON.</summary>
    public static RatingPolicy Parse(string? json, bool store)
    {
        var policy = new RatingPolicy();
        if (string.IsNullOrWhiteSpace(json))
            return policy;

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return policy;
            policy = Apply(policy, document.RootElement);
            return store && document.RootElement.TryGetProperty("store", out JsonElement storeRules)
                   && storeRules.ValueKind == JsonValueKind.Object
                ? Apply(policy, storeRules)
                : policy;
        }
        catch (JsonException)
        {
            return policy;
        }
    }

    /// <summary>A config answer is kept only when it came with status 200 and is a JSON object.</summary>
    public static bool IsAcceptableResponse(string? body, int status)
    {
        if (status != 200 || string.IsNullOrWhiteSpace(body))
            return false;
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static RatingPolicy Apply(RatingPolicy p, JsonElement e) => p with
    {
        Enabled = Int(e, "enabled", p.Enabled),
        MaxPerYear = Int(e, "maxPerYear", p.MaxPerYear),
        QuietAfterNagSec = Int(e, "quietAfterNagSec", p.QuietAfterNagSec),
        TrialAllowed = Int(e, "trialAllowed", p.TrialAllowed),
        MinSuccess = Int(e, "minSuccess", p.MinSuccess),
        MinDays = Int(e, "minDays", p.MinDays),
        CooldownRated = Int(e, "cooldownRated", p.CooldownRated),
        CooldownLater = Int(e, "cooldownLater", p.CooldownLater),
    };

    private static int Int(JsonElement e, string name, int fallback) =>
        e.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out int number) ? number : fallback;
}
