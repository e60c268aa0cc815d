/*
 * Holds connection presets for four named providers and one generic entry, and picks a preset from
 * the domain of an e-mail address. Detect gets a lowercased domain from DomainOf and then checks
 * it in a fixed order: the Gmail and iCloud exact sets, then the Microsoft rules (exact set,
 * tenant suffix or brand-first variant), then the Yahoo rules. An unrecognised domain yields null
 * rather than Other. ForKind maps a kind straight to a preset, and All lists the five presets in a
 * fixed order.
 */
using System.Globalization;
using ImapMigration.Core.Model;
using ImapMigration.Transport.Common;
using ImapMigration.Transport.Contracts;

namespace ImapMigration.Transport.Providers;

/// <summary>
/// Built-in provider connection presets and detection by address domain.
/// </summary>
public sealed class ProviderCatalog : IProviderCatalog
{
    /// <summary>
    /// Short ids, each passed into the matching preset below.
    /// </summary>
    public const string GmailId = "gmail";
    public const string MicrosoftId = "microsoft";
    public const string YahooId = "yahoo";
    public const string ICloudId = "icloud";
    public const string OtherId = "other";

    public const string GmailAppPasswordUrl = "https://support.google.com/accounts/answer/185833";
    public const string YahooAppPasswordUrl = "https://help.yahoo.com/kb/SLN15241.html";
    public const string ICloudAppPasswordUrl = "https://support.apple.com/en-us/102654";

    /// <summary>
    /// Gmail: IMAP must be enabled in Gmail settings; with 2-Step Verification a dedicated
    /// app password is usually required instead of the account password.
    /// </summary>
    public static readonly ProviderPreset Gmail = new(
        ProviderKind.Gmail, GmailId, "Gmail", "imap.gmail.com", 993,
        SecurityMode.SslTls, AuthKind.Password,
        GmailAppPasswordUrl, ProviderNoteKeys.GmailWorkspace);

    /// <summary>
    /// Microsoft 365 / Outlook.com: interactive sign-in (MSAL) is used to obtain an
    /// OAuth2 token, which then authenticates IMAP XOAUTH2.
    /// </summary>
    public static readonly ProviderPreset Microsoft = new(
        ProviderKind.Microsoft, MicrosoftId, "Microsoft 365 / Outlook.com",
        "outlook.office365.com", 993, SecurityMode.SslTls, AuthKind.MicrosoftOAuth,
        null, ProviderNoteKeys.MicrosoftSignIn);

    /// <summary>
    /// Yahoo: a third-party app password (16 characters) is required instead of the account password.
    /// </summary>
    public static readonly ProviderPreset Yahoo = new(
        ProviderKind.Yahoo, YahooId, "Yahoo Mail",
        "imap.mail.yahoo.com", 993, SecurityMode.SslTls, AuthKind.Password,
        YahooAppPasswordUrl, ProviderNoteKeys.YahooAppPassword);

    /// <summary>
    /// iCloud: with two-factor authentication an app-specific password is required.
    /// </summary>
    public static readonly ProviderPreset ICloud = new(
        ProviderKind.ICloud, ICloudId, "iCloud Mail",
        "imap.mail.me.com", 993, SecurityMode.SslTls, AuthKind.Password,
        ICloudAppPasswordUrl, ProviderNoteKeys.ICloudAppPassword);

    /// <summary>
    /// Any other server: host, port and secure mode are filled in by the user.
    /// </summary>
    public static readonly ProviderPreset Other = new(
        ProviderKind.Generic, OtherId, "Other IMAP server", string.Empty, 993,
        SecurityMode.SslTls, AuthKind.Password, null, null);

    /// <summary>
    /// These sets compare case-insensitively, although DomainOf has already lowercased the domain
    /// they are checked against.
    /// </summary>
    private static readonly HashSet<string> GmailDomains = new(StringComparer.OrdinalIgnoreCase)
    { "gmail.com", "googlemail.com" };

    private static readonly HashSet<string> ICloudDomains = new(StringComparer.OrdinalIgnoreCase)
    { "icloud.com", "me.com", "mac.com" };

    /// <summary>
    /// These domains do not start with "yahoo", so IsNationalVariant cannot catch them and they
    /// need an exact match.
    /// </summary>
    private static readonly HashSet<string> YahooExactDomains = new(StringComparer.OrdinalIgnoreCase)
    { "ymail.com", "rocketmail.com" };

    // Exact-match only.
    private static readonly HashSet<string> MicrosoftExactDomains = new(StringComparer.OrdinalIgnoreCase)
    { "msn.com", "passport.com", "windowslive.com" };

    // Microsoft's consumer personal-account footprint is not just the English .com set — it lives on
    // per-locale TLDs under all three consumer brands (hotmail.de, outlook.it, live.fr, outlook.co.uk,
    // hotmail.se …). These first labels, followed by a national/generic second label and optionally a
    // generic third label, cover that family WITHOUT hard-coding any TLD.
    private static readonly string[] MicrosoftFirstLabels = ["outlook", "hotmail", "live"];
    /// <summary>
    /// A single label, so Yahoo variants match the same rule as Microsoft ones, for example
    /// "yahoo.co.uk".
    /// </summary>
    private static readonly string[] YahooFirstLabels = ["yahoo"];

    /// <summary>
    /// The order is Gmail, Microsoft, Yahoo, iCloud, Other, with the generic entry last.
    /// </summary>
    private static readonly IReadOnlyList<ProviderPreset> AllPresets =
        [Gmail, Microsoft, Yahoo, ICloud, Other];

    public IReadOnlyList<ProviderPreset> All => AllPresets;

    /// <summary>
    /// Returns null both for a malformed address and for an unknown domain. It never returns Other.
    /// </summary>
    public ProviderPreset? Detect(string emailAddress)
    {
        var domain = DomainOf(emailAddress);
        // A null domain means DomainOf rejected the address.
        if (domain is null) return null;

        // Gmail/iCloud use a fixed set of consumer domains — an exact match there is
        // unambiguous. Microsoft/Yahoo are sold per country under the same root, so they also match
        // locale variants rather than matching the root exactly.
        if (GmailDomains.Contains(domain)) return Gmail;
        if (ICloudDomains.Contains(domain)) return ICloud;
        // For example, "tenant.onmicrosoft.com" matches the suffix, "msn.com" matches the exact
        // set, and "hotmail.de" splits into ["hotmail","de"], two labels with a listed first
        // label, so it matches the variant rule.
        if (MicrosoftExactDomains.Contains(domain) ||
            domain.EndsWith(".onmicrosoft.com", StringComparison.OrdinalIgnoreCase) ||
            IsNationalVariant(domain, MicrosoftFirstLabels)) return Microsoft;
        // If every earlier check fails, the domain is tried against the Yahoo rules, which is the
        // last rule before null.
        if (YahooExactDomains.Contains(domain) || IsNationalVariant(domain, YahooFirstLabels)) return Yahoo;
        return null;
    }

    // matches outlook.de, outlook.co.uk, live.com.au, hotmail.es, yahoo.co.uk …
    // (a brand-first domain followed by a national/generic TLD), without hard-coding any TLD.
    private static bool IsNationalVariant(string domain, string[] firstLabels)
    {
        // For example, "outlook.co.uk" gives ["outlook","co","uk"]: three labels whose middle one
        // is "co", so it matches. "live.example.org" fails because its middle label is "example",
        // and any domain with four or more labels fails.
        var labels = domain.Split('.');
        // Only the first label is compared case-insensitively. The middle-label test below is
        // exact, which works because Detect passes a lowercased domain.
        if (labels.Length < 2 || !firstLabels.Contains(labels[0], StringComparer.OrdinalIgnoreCase))
            return false;
        return labels.Length == 2 || (labels.Length == 3 && labels[1] is "co" or "com" or "ne" or "or");
    }

    /// <summary>
    /// Other and any kind not listed here give null, not the Other preset.
    /// </summary>
    public static ProviderPreset? ForKind(ProviderKind kind) => kind switch
    {
        ProviderKind.Gmail => Gmail,
        ProviderKind.Microsoft => Microsoft,
        ProviderKind.Yahoo => Yahoo,
        ProviderKind.ICloud => ICloud,
        _ => null,
    };

    /// <summary>
    /// Returns null when LooksLikeAddress rejects the input. Otherwise it returns the text after
    /// the first '@' of the normalized address, with trailing dots removed and lowercased.
    /// </summary>
    internal static string? DomainOf(string emailAddress)
    {
        if (!MailAddressUtil.LooksLikeAddress(emailAddress)) return null;
        // A fully-qualified domain may end in a dot, which is stripped.
        var normalized = MailAddressUtil.Normalize(emailAddress);
        var domain = normalized[(normalized.IndexOf('@') + 1)..];
        // For example, a domain part "Mail.Example.COM." becomes "mail.example.com". TrimEnd
        // removes every trailing dot, not just one.
        return domain.TrimEnd('.').ToLower(CultureInfo.InvariantCulture);
    }
}
