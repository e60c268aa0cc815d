/*
 * Wraps one JSON value and reads named properties from it with lenient type coercion, so bridge
 * code does not throw on missing or mistyped fields. Every reader goes through TryGet, which
 * treats a non-object payload, an absent property and an explicit null the same way, and then
 * returns the caller's fallback, an empty list or, for Ints, null. Str renders numbers and
 * booleans as text, and Int accepts numeric strings, so "993" gives 993 while 993.5 gives the
 * fallback. Parse clones the root so that the payload outlives its JsonDocument.
 */
using System.Text.Json;

namespace ImapMigration.Transport.Bridge;

/// <summary>Read-only JSON payload with conservative coercion for the UI bridge.</summary>
public readonly struct UiPayload
{
    /// <summary>Empty payload.</summary>
    public static UiPayload Empty { get; } = new(default);

    /// <summary>
    /// A default element has kind Undefined, which is the state of Empty and of any payload built
    /// from default.
    /// </summary>
    private readonly JsonElement _element;

    /// <summary>
    /// Creates a payload.
    /// </summary>
    /// <param name="element">Payload JSON element.</param>
    public UiPayload(JsonElement element)
    {
        _element = element;
    }

    /// <summary>Parses JSON text.</summary>
    /// <param name="json">Serialized JSON value.</param>
    /// <returns>Parsed payload; malformed or whitespace input becomes <see cref="Empty"/>.</returns>
    public static UiPayload Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Empty;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            // Clone detaches the root from the document, which is disposed when this block exits;
            // without it, the returned element could no longer be read.
            return new UiPayload(document.RootElement.Clone());
        }
        catch (JsonException)
        {
            // Malformed JSON is not reported, so callers receive the same Empty as for blank input
            // and then get fallbacks from every reader.
            return Empty;
        }
    }

    /// <summary>Raw element; default struct for missing payload.</summary>
    public JsonElement Raw => _element;

    /// <summary><c>true</c> for JSON object payloads.</summary>
    public bool IsObject => _element.ValueKind == JsonValueKind.Object;

    /// <param name="name">Property name.</param>
    /// <returns>Nested payload.</returns>
    public UiPayload Object(string name) =>
        TryGet(name, out JsonElement value) && value.ValueKind == JsonValueKind.Object
            ? new UiPayload(value)
            : Empty;

    /// <param name="name">Property name.</param>
    /// <param name="fallback">Value when property is absent or <c>null</c>.</param>
    /// <returns>Primitive JSON value coerced to string.</returns>
    public string Str(string name, string fallback = "") =>
        TryGet(name, out JsonElement value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString() ?? fallback,
                JsonValueKind.Number => value.ToString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => fallback,
            }
            : fallback;

    /// <param name="name">Property name.</param>
    /// <param name="fallback">Value when absent or invalid.</param>
    /// <returns>Integer coerced from number or numeric string; inexact numbers use fallback.</returns>
    public int Int(string name, int fallback = 0) =>
        TryGet(name, out JsonElement value) &&
        ((value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number)) ||
         (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out number)))
            ? number
            : fallback;

    /// <param name="name">Property name.</param>
    /// <param name="fallback">Value when absent or non-boolean.</param>
    /// <returns>Boolean JSON value.</returns>
    public bool Bool(string name, bool fallback = false) =>
        TryGet(name, out JsonElement value)
            ? value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => fallback,
            }
            : fallback;

    /// <param name="name">Array property name.</param>
    /// <returns>String elements only; empty when absent or not an array.</returns>
    public IReadOnlyList<string> Strings(string name)
    {
        // A missing, null or non-array property gives an empty list rather than null.
        if (!TryGet(name, out JsonElement value) || value.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }
        // The capacity is the full array length, even though items that are not strings are
        // skipped below.
        var values = new List<string>(value.GetArrayLength());
        foreach (JsonElement element in value.EnumerateArray())
        {
            // Items of other kinds are dropped without notice, so ["a", 1, null, "b"] yields ["a",
            // "b"].
            if (element.ValueKind == JsonValueKind.String && element.GetString() is string text)
            {
                values.Add(text);
            }
        }
        return values;
    }

    /// <param name="name">Array property name.</param>
    /// <returns>Integer elements only; <c>null</c> when absent or not an array.</returns>
    public IReadOnlyList<int>? Ints(string name)
    {
        // Unlike Strings and Objects, an absent or non-array property returns null here, so a
        // caller can tell a missing list from an empty one.
        if (!TryGet(name, out JsonElement value) || value.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        var values = new List<int>(value.GetArrayLength());
        foreach (JsonElement element in value.EnumerateArray())
        {
            // Only numbers that fit an Int32 exactly are kept: [1, 2.5, "3", 4000000000] yields
            // [1].
            if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out int number))
            {
                values.Add(number);
            }
        }
        return values;
    }

    /// <param name="name">Array property name.</param>
    /// <returns>Object elements only; empty when absent or not an array.</returns>
    public IReadOnlyList<UiPayload> Objects(string name)
    {
        if (!TryGet(name, out JsonElement value) || value.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<UiPayload>();
        }
        var values = new List<UiPayload>(value.GetArrayLength());
        foreach (JsonElement element in value.EnumerateArray())
        {
            // Items that are not objects are skipped, and each kept item is wrapped directly as a
            // nested payload.
            if (element.ValueKind == JsonValueKind.Object)
            {
                values.Add(new UiPayload(element));
            }
        }
        return values;
    }

    private bool TryGet(string name, out JsonElement value)
    {
        // The out value is assigned first because TryGetProperty is never reached for a non-object
        // payload.
        value = default;
        // A property that is present with JSON null counts as absent, so {"host": null} reads
        // exactly like {}.
        return _element.ValueKind == JsonValueKind.Object &&
               _element.TryGetProperty(name, out value) &&
               value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined);
    }
}
