/*
 * Produces log text for bridge requests in which the value of any property whose name is in the
 * secret list is replaced by a quoted mask. Describe and Redact take a UiPayload and RedactJson
 * takes raw text; all of them end in a recursive writer that rebuilds the JSON compactly. That
 * writer carries a secret flag downward, so everything nested under a secret property is masked
 * too. Empty or unparsable input produces a fixed placeholder instead of throwing.
 */
using System.Text;
using System.Text.Json;

namespace ImapMigration.Transport.Bridge;

/// <summary>Turns bridge traffic into a loggable line with secrets blanked.</summary>
public static class BridgeLog
{
    /// <summary>What every secret is replaced with.</summary>
    public const string Mask = "***";

    /// <summary>Property names whose values are blanked wherever they appear.</summary>
    private static readonly HashSet<string> Secrets = new(StringComparer.OrdinalIgnoreCase)
    {
        "password", "passwd", "pwd", "pass", "token", "accessToken", "refreshToken", "idToken",
        "secret", "clientSecret", "key",
    };

    /// <summary>The log line for a request — the command and its redacted payload.</summary>
    /// <param name="command">The UI's command name.</param>
    /// <param name="payload">The raw payload.</param>
    /// <returns>The line.</returns>
    public static string Describe(string command, UiPayload payload) =>
        "ui: " + command + " " + Redact(payload);

    /// <summary>Renders a payload as JSON with secret values blanked.</summary>
    /// <param name="payload">A payload.</param>
    /// <returns>The redacted JSON.</returns>
    public static string Redact(UiPayload payload) => Redact(payload.Raw);

    /// <summary>Renders a JSON text with secret values blanked.</summary>
    /// <param name="json">JSON text.</param>
    /// <returns>The redacted JSON.</returns>
    public static string RedactJson(string json)
    {
        // Blank text gives "{}", matching what Redact produces for an absent payload.
        if (string.IsNullOrWhiteSpace(json))
        {
            return "{}";
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            // The text is built before the using statement disposes the document, so the element
            // is still readable here.
            return Redact(document.RootElement);
        }
        catch (JsonException)
        {
            // Malformed JSON is replaced by a placeholder rather than copied, so none of its
            // content reaches the log.
            return "<unparsed>";
        }
    }

    /// <summary>Walks a JSON value, blanking the secret properties.</summary>
    /// <param name="element">The value.</param>
    /// <returns>The redacted JSON text.</returns>
    private static string Redact(JsonElement element)
    {
        // A default JsonElement, as held by UiPayload.Empty, has kind Undefined and would make
        // GetRawText throw, so it is rendered as an empty object.
        if (element.ValueKind == JsonValueKind.Undefined)
        {
            return "{}";
        }
        var text = new StringBuilder(128);
        Write(element, text, secret: false);
        return text.ToString();
    }

    /// <summary>Writes one JSON value; a secret property's scalar becomes <see cref="Mask"/>.</summary>
    /// <param name="element">The value.</param>
    /// <param name="text">The text built so far.</param>
    /// <param name="secret">Whether the enclosing property is a secret.</param>
    private static void Write(JsonElement element, StringBuilder text, bool secret)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                text.Append('{');
                bool first = true;
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    // A comma goes before every property except the first, which keeps the output
                    // valid JSON.
                    if (!first) text.Append(',');
                    first = false;
                    // Names are serialized again so that quotes and control characters in them
                    // stay escaped.
                    text.Append(JsonSerializer.Serialize(property.Name)).Append(':');
                    // Once a property matches, the flag stays set for its whole subtree:
                    // {"token":{"a":1,"b":[2]}} is written as {"token":{"a":"***","b":["***"]}}.
                    // Matching ignores case, so "Password" also matches.
                    Write(property.Value, text, secret || Secrets.Contains(property.Name));
                }
                text.Append('}');
                break;
            case JsonValueKind.Array:
                text.Append('[');
                bool firstItem = true;
                foreach (JsonElement item in element.EnumerateArray())
                {
                    if (!firstItem) text.Append(',');
                    firstItem = false;
                    Write(item, text, secret);
                }
                text.Append(']');
                break;
            // Null is written as null even under a secret property, so the log shows that no value
            // was given.
            case JsonValueKind.Null:
                text.Append("null");
                break;
            default:
                // Strings, numbers and booleans under a secret property become the quoted mask;
                // elsewhere their raw text is copied unchanged.
                text.Append(secret ? JsonSerializer.Serialize(Mask) : element.GetRawText());
                break;
        }
    }
}
