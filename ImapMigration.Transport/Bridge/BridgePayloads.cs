/*
 * Converts parsed UI payloads into core model values: which mailbox side a command targets, the
 * endpoint's connection settings, the folder mapping rows and the date filter. Each reader pulls
 * fields through UiPayload's lenient getters, so a missing or wrongly typed field yields an empty
 * string, zero or false rather than an exception. Only the endpoint reader rejects input, with
 * BAD_REQUEST codes, and unrecognised enum names fall back to defaults through the shared Enum
 * helper.
 */
using System.Globalization;
using ImapMigration.Core.Model;

namespace ImapMigration.Transport.Bridge;

/// <summary>Turns UI payloads into the core types.</summary>
public static class BridgePayloads
{
    /// <param name="payload">A command payload.</param>
    /// <returns>Which mailbox it concerns; anything but <c>"target"</c> is the source.</returns>
    public static MailboxSide Side(UiPayload payload) =>
        string.Equals(payload.Str("side"), "target", StringComparison.OrdinalIgnoreCase)
            ? MailboxSide.Target
            : MailboxSide.Source;

    /// <summary>The UI's name for a side.</summary>
    /// <param name="side">The side.</param>
    /// <returns><c>"target"</c> for the target side, <c>"source"</c> otherwise.</returns>
    public static string Name(MailboxSide side) =>
        side == MailboxSide.Target ? "target" : "source";

    /// <summary>Reads a mailbox endpoint — flat, or nested under <c>endpoint</c>.</summary>
    /// <exception cref="UiCommandException"><c>BAD_REQUEST</c> — no host, or a port out of 1..65535.</exception>
    public static MailboxEndpoint Endpoint(UiPayload payload)
    {
        // Only an object payload is searched for a nested endpoint; otherwise the default payload
        // is kept, whose IsObject is false, so the fields are read from the payload itself.
        UiPayload nested = payload.IsObject ? payload.Object("endpoint") : default;
        UiPayload source = nested.IsObject ? nested : payload;
        string host = source.Str("host").Trim();
        if (host.Length == 0)
        {
            throw new UiCommandException("BAD_REQUEST", "endpoint.host is empty");
        }
        // A missing, non-numeric or fractional port reads as 0 and is then rejected by the range
        // check, while a numeric string such as "993" passes as 993.
        int port = source.Int("port");
        if (port is < 1 or > 65535)
        {
            throw new UiCommandException("BAD_REQUEST", $"endpoint.port is {port}");
        }
        // Security, auth and provider default to SslTls, Password and Generic when absent or not a
        // recognised name, and the user name is trimmed like the host.
        return new MailboxEndpoint(
            host,
            port,
            Enum(source.Str("security"), SecurityMode.SslTls),
            source.Str("userName").Trim(),
            Enum(source.Str("auth"), AuthKind.Password),
            Enum(source.Str("provider"), ProviderKind.Generic));
    }

    /// <summary>Reads the folder map list; rows without a source are skipped.</summary>
    public static IReadOnlyList<FolderMapping> Folders(UiPayload payload)
    {
        var mappings = new List<FolderMapping>();
        foreach (UiPayload row in payload.Objects("folders"))
        {
            // Rows with a blank source are dropped, but a blank target is kept as an empty string.
            string from = row.Str("source").Trim();
            if (from.Length == 0)
            {
                continue;
            }
            // An absent or empty noteCode becomes null, so only a real code is carried into the
            // mapping.
            mappings.Add(new FolderMapping(
                from,
                row.Str("target").Trim(),
                row.Bool("targetExists"),
                row.Bool("selected"),
                row.Str("noteCode") is { Length: > 0 } code ? code : null));
        }
        return mappings;
    }

    /// <summary>Reads the date filter — nested under <c>filter</c> or flat.</summary>
    public static DateFilter Filter(UiPayload payload)
    {
        // No IsObject check is needed here, because Object already returns Empty for a non-object
        // payload.
        UiPayload nested = payload.Object("filter");
        UiPayload source = nested.IsObject ? nested : payload;
        return new DateFilter(Date(source.Str("since")), Date(source.Str("before")));
    }

    /// <summary>
    /// An absent or unparsable date becomes null, which leaves that side of the filter open; the
    /// invariant culture makes parsing independent of the machine's regional settings.
    /// </summary>
    private static DateOnly? Date(string value) =>
        DateOnly.TryParse(value, CultureInfo.InvariantCulture, out DateOnly date) ? date : null;

    /// <summary>
    /// The parse ignores case, and any value TryParse rejects, including a missing field, yields
    /// the fallback.
    /// </summary>
    private static T Enum<T>(string value, T fallback)
        where T : struct =>
        System.Enum.TryParse(value, ignoreCase: true, out T result) ? result : fallback;
}
