/*
 * Turns a product's configured buy URL into an attributed checkout link. ForCopy gathers the
 * run-time context (store state, listing name, a partner code read from HKCU subkeys, and days
 * since first run from the rating state) and hands it to Build. Build cleans each input down to a
 * small character set and appends query parameters in a fixed order, each escaped by Append.
 * AffiliateId and UtmSource share CleanPartnerCode, so an empty or house-word code yields the
 * neutral id SO and the source program, while store copies get a WinStore- label and store. The
 * public entry points ForCopy and AffiliateIdOf catch exceptions and return the configured URL or
 * the neutral id.
 */
namespace PelroDex.Rating;

using System.Text;
using System.Globalization;
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;


/// <summary>One product's name and buy-URL metadata.</summary>
public sealed record BuyLinkProduct
{
    /// <summary>
    ///   The product's configured buy URL. When it carries no query string, an id= parameter
    ///   with the pid is added.
    /// </summary>
    public required string BuyUrl { get; init; }

    /// <summary>The product's pid.</summary>
    public required int Pid { get; init; }

    /// <summary>The short product code used in the utm_term segment.</summary>
    public required string Code { get; init; }

    /// <summary>The product's display name, and the fallback for the store affiliate label.</summary>
    public required string Name { get; init; }

    /// <summary>
    ///   Registry subkeys, in the caller's order, to look in for a preserved PartnerCode value
    ///   (see <see cref="BuyLink.ReadPartnerCode" />). Empty by default.
    /// </summary>
    public IReadOnlyList<string> RegistryKeys { get; init; } = System.Array.Empty<string>();

    /// <summary>Whether this build is flagged as a Microsoft Store build.</summary>
    public bool StoreBuildFlag { get; init; }
}

/// <summary>Run-time context threaded for one copy action.</summary>
public sealed record BuyLinkContext
{
    /// <summary>How the user reached checkout.</summary>
    public string Action { get; init; } = BuyLink.DefaultAction;

    /// <summary>The installed product version; blank or whitespace reports 0.</summary>
    public string Version { get; init; } = string.Empty;

    /// <summary>The product's interface language; blank assumes English.</summary>
    public string Language { get; init; } = string.Empty;

    /// <summary>Whole days since the product first reported in; negative values report 0.</summary>
    public int DaysSinceFirstRun { get; init; }

    /// <summary>Whether this copy runs as a Microsoft Store copy.</summary>
    public bool Store { get; init; }

    /// <summary>
    ///   The Store listing name used for the store affiliate label; when empty,
    ///   <see cref="BuyLink.StoreListingLabel" /> falls back to the product name.
    /// </summary>
    public string StoreListingName { get; init; } = string.Empty;

    /// <summary>The partner id recovered for this copy, if any.</summary>
    public string PartnerCode { get; init; } = string.Empty;
}


/// <summary>
///   Attribution for the buy URL a product opens: every buy action passes its copy through
///   <see cref="ForCopy" /> before launching. The URL gets the language, pid, affiliate id,
///   utm_source / utm_medium / utm_campaign labels, the utm_content segments (action, version,
///   language, days since first run) and the product code in utm_term. Any failure falls back
///   to the product's configured buy URL.
/// </summary>
public static class BuyLink
{
    /// <summary>The neutral affiliate id used when no partner id survives validation.</summary>
    public const string DefaultAffiliate = "SO";

    /// <summary>Prefix marking a copy launched as a Microsoft Store copy.</summary>
    public const string StoreAffiliatePrefix = "WinStore-";

    /// <summary>Action name used when the caller passes none.</summary>
    public const string DefaultAction = "buy";

    /// <summary>Width kept of the final store affiliate id, prefix included.</summary>
    public const int MaxAffiliateLength = 128;

    /// <summary>Longest partner code kept.</summary>
    public const int MaxPartnerCodeLength = 64;

    /// <summary>Action-name width kept.</summary>
    const int MaxActionLength = 32;

    /// <summary>Version digits-and-dots width kept.</summary>
    const int MaxVersionLength = 32;

    /// <summary>Language-code width kept.</summary>
    const int MaxLanguageLength = 16;

    /// <summary>Product-code width kept in utm_term.</summary>
    const int MaxCodeLength = 32;

    /// <summary>Brand word replaced in partner codes and store labels.</summary>
    const string Brand = "pelrodex";

    /// <summary>Replacement for the brand word.</summary>
    const string BrandReplacement = "galtetra";

    /// <summary>Installer PartnerCode values that mean "no partner" and fall back to the neutral id.</summary>
    static readonly string[] HousePartnerCodes = { "WinStore", "GalteTra", "PelroDex", "SO", "Setup" };

    /// <summary>
    ///   Full attributed URL for a copy action, built from the product, the given action,
    ///   version and language, the days since first run read from the data directory, the
    ///   store state and the preserved partner code. Returns the configured URL on any failure.
    /// </summary>
    public static string ForCopy(
        BuyLinkProduct product, string? action, string version, string language,
        string dataDirectory)
    {
        // The context lookups below read the registry, the package identity and the state file, so
        // all of them sit inside this one catch.
        try
        {
            var context = new BuyLinkContext
            {
                Action = action ?? DefaultAction,
                Version = version ?? string.Empty,
                Language = language ?? string.Empty,
                DaysSinceFirstRun = DaysSinceFirstRun(dataDirectory),
                Store = IsStoreCopy(product.StoreBuildFlag),
                StoreListingName = StoreListingName,
                PartnerCode = ReadPartnerCode(product.RegistryKeys),
            };
            return Build(product, context);
        }
        catch (Exception)
        {
            // The money moment must never break over a label; hand back the configured URL.
            return product.BuyUrl;
        }
    }

    /// <summary>
    ///   The affiliate id a copy of this product carries, resolved the same way as in
    ///   <see cref="Build" />; the neutral id on any failure.
    /// </summary>
    public static string AffiliateIdOf(BuyLinkProduct product)
    {
        try
        {
            // Reads the same store, listing and partner sources as ForCopy but builds no URL, so
            // callers get the a_aid value alone.
            return AffiliateId(
                IsStoreCopy(product.StoreBuildFlag), StoreListingName,
                ReadPartnerCode(product.RegistryKeys), product.Name);
        }
        catch (Exception)
        {
            return DefaultAffiliate;
        }
    }

    /// <summary>
    ///   Pure attribution step: the configured URL plus id (when it has no query string),
    ///   language, pid, affiliate id, tracking labels, utm_content segments and utm_term.
    /// </summary>
    public static string Build(BuyLinkProduct product, BuyLinkContext context)
    {
        // A null context gives all defaults: action buy, version 0, language en, days 0, no store
        // and no partner, so a_aid becomes SO and utm_source becomes program.
        context ??= new BuyLinkContext();
        // Only ASCII letters, digits, underscore and hyphen survive, up to 16 kept characters;
        // "pt-BR" stays as is, "en US" becomes "enUS", and text with none of these characters
        // becomes empty and falls back to en.
        string language = Filter(context.Language, MaxLanguageLength, allowHyphen: true);
        if (language.Length == 0)
        {
            language = "en";
        }

        // The version keeps only digits and dots, so "v1.2-beta" gives "1.2" and a blank one gives
        // "0"; the action drops hyphens and falls back to buy.
        string version = CleanVersion(context.Version);
        string action = CleanAction(context.Action);
        int days = context.DaysSinceFirstRun;
        // A caller-built context may carry a negative count; it is clamped so utm_content never
        // shows a minus sign.
        if (days < 0)
        {
            days = 0;
        }

        var pid = product.Pid.ToString(CultureInfo.InvariantCulture);
        // Invariant formatting keeps the day count culture-neutral; action buy, version 1.2,
        // language en and 5 days give "action-buy,v-1.2,lang-en,days-5", whose commas Append later
        // escapes as %2C.
        var content = string.Create(CultureInfo.InvariantCulture,
            $"action-{action},v-{version},lang-{language},days-{days}");

        // A null buy URL is treated as empty; 320 is only the builder's initial capacity, not a
        // limit.
        var result = product.BuyUrl ?? string.Empty;
        var url = new StringBuilder(result, 320);
        // Only a URL without a query gets "?id=" plus the pid, which opens the query so every
        // later parameter can start with '&'; "/buy" with pid 42 becomes
        // "/buy?id=42&lang=en&pid=42" and so on. A URL that already has '?' keeps its own query
        // and the new parameters follow it.
        if (!result.Contains('?'))
        {
            url.Append("?id=").Append(pid);
        }

        Append(url, "lang", language);
        Append(url, "pid", pid);
        // Store state wins over any partner code: a store copy gets WinStore- plus the listing
        // label even when the registry holds a partner id.
        Append(
            url,
            "a_aid",
            AffiliateId(context.Store, context.StoreListingName, context.PartnerCode, product.Name));
        Append(url, "noAI", "no");
        Append(url, "utm_nooverride", "1");
        // Uses the same cleaned partner code as a_aid, so a partner copy shows its id in both
        // parameters.
        Append(url, "utm_source", UtmSource(context.Store, context.PartnerCode));
        Append(url, "utm_medium", "program");
        Append(url, "utm_campaign", "none");
        Append(url, "utm_content", content);
        // The product code is filtered like the language but with a 32-character width; a null
        // code leaves utm_term empty.
        Append(url, "utm_term", Filter(product.Code, MaxCodeLength, allowHyphen: true));
        return url.ToString();
    }

    /// <summary>
    ///   The affiliate id: for store copies <see cref="StoreAffiliatePrefix" /> plus the
    ///   <see cref="StoreListingLabel" />; otherwise the cleaned partner id, or the neutral id
    ///   when none survives validation.
    /// </summary>
    public static string AffiliateId(bool store, string? storeListingName, string partnerCode, string productName)
    {
        if (store)
        {
            return StoreAffiliatePrefix + StoreListingLabel(storeListingName, productName);
        }

        // House words in any casing, such as "setup", clean to empty here, so the copy falls back
        // to SO.
        var partner = CleanPartnerCode(partnerCode);
        return partner.Length > 0 ? partner : DefaultAffiliate;
    }

    /// <summary>
    ///   The utm_source label: "store" for store copies; otherwise the cleaned partner id,
    ///   or "program" when none survives validation.
    /// </summary>
    public static string UtmSource(bool store, string partnerCode)
    {
        if (store)
        {
            return "store";
        }

        var partner = CleanPartnerCode(partnerCode);
        return partner.Length > 0 ? partner : "program";
    }

    /// <summary>
    ///   The store affiliate label: the part of the package name after its last dot, filtered
    ///   and scrubbed and truncated so the prefixed id stays within
    ///   <see cref="MaxAffiliateLength" />; falls back to the product name, then to "App".
    /// </summary>
    public static string StoreListingLabel(string? packageName, string productName)
    {
        // Nine is the length of StoreAffiliatePrefix, leaving 119 characters for the filtered
        // label.
        const int maxName = MaxAffiliateLength - 9; // Prefixed label stays <= 128.
        var label = (packageName ?? string.Empty).Trim();

        // Only the segment after the last dot is kept: "Pkg.PelroDexRating" gives "PelroDexRating",
        // which the scrub turns into "galtetraRating"; a name ending in a dot leaves nothing and
        // falls through to the product name.
        var dot = label.LastIndexOf('.');
        if (dot >= 0)
        {
            label = label[(dot + 1)..];
        }

        var result = ScrubBrand(Filter(label, maxName, allowHyphen: true));
        if (result.Length > 0)
        {
            return result;
        }

        // A product name "Calve To" filters to "PelroDex" and scrubs to "galtetra"; if it too
        // filters to nothing the label is "App".
        result = ScrubBrand(Filter(productName, maxName, allowHyphen: true));
        return result.Length > 0 ? result : "App";
    }

    /// <summary>
    ///   The partner id going forward: cleaned, and a house word
    ///   (<see cref="HousePartnerCodes" />, compared case-insensitively) maps to empty.
    /// </summary>
    public static string CleanPartnerCode(string? partnerCode)
    {
        // Filtering runs before the house-word check, so " So " or "S.O" both reduce to "SO" and
        // count as no partner.
        var code = Filter((partnerCode ?? string.Empty).Trim(), MaxPartnerCodeLength, allowHyphen: true);
        foreach (var house in HousePartnerCodes)
        {
            if (code.Equals(house, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
        }

        // The brand scrub runs only on codes that passed the house check, so "PelroDex" itself is
        // dropped while "PelroDexPartner" becomes "galtetraPartner".
        return ScrubBrand(code);
    }

    /// <summary>Cleans an action name: letters, digits and underscore kept, 32-character width.</summary>
    public static string CleanAction(string? action)
    {
        // Hyphens are dropped here, unlike in other labels: "quick-buy" becomes "quickbuy", and
        // input with no allowed characters becomes buy.
        var cleaned = Filter((action ?? string.Empty).Trim(), MaxActionLength, allowHyphen: false);
        return cleaned.Length > 0 ? cleaned : DefaultAction;
    }

    /// <summary>First non-empty cleaned partnerCode value among the given registry subkeys (HKCU).</summary>
    public static string ReadPartnerCode(IEnumerable<string>? registrySubKeys)
    {
        if (registrySubKeys is null)
        {
            return string.Empty;
        }

        // Subkeys are tried in the given order and the first usable code wins; blank names,
        // missing keys, non-string values, house words and read errors all move on to the next.
        foreach (var subKey in registrySubKeys)
        {
            if (string.IsNullOrWhiteSpace(subKey))
            {
                continue;
            }

            try
            {
                // OpenSubKey returns null for a missing key and opens it read-only; the using
                // declaration closes each handle before the next subkey is tried.
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey);
                var value = CleanPartnerCode(key?.GetValue("partnerCode") as string);
                if (value.Length > 0)
                {
                    return value;
                }
            }
            catch (Exception)
            {
                // Registry unreadable: try the next subkey.
            }
        }

        return string.Empty;
    }

    /// <summary>Whether this copy is a Microsoft Store one: the build flag, or a package family name present.</summary>
    public static bool IsStoreCopy(bool storeBuildFlag)
    {
        // Either signal alone marks a store copy; a non-empty package family name counts even when
        // the build flag is off.
        return storeBuildFlag || StorePackage.FamilyName.Length > 0;
    }

    /// <summary>The Store listing name derived from the package family name.</summary>
    public static string StoreListingName
    {
        // Evaluated afresh on each access from the current package family name; nothing is cached
        // here.
        get { return StorePackage.NameOf(StorePackage.FamilyName); }
    }

    /// <summary>
    ///   Whole days since this product first reported in, from the state kept under the given
    ///   data directory; 0 on a blank directory or any read problem.
    /// </summary>
    public static int DaysSinceFirstRun(string dataDirectory)
    {
        if (string.IsNullOrWhiteSpace(dataDirectory))
        {
            return 0;
        }

        try
        {
            // Any failure while constructing the store, reading it or computing the count lands in
            // the catch and yields 0, so a state read problem never blocks the link.
            var firstSeen = new RatingStateStore(dataDirectory).Read().FirstSeen;
            var now = DateTimeOffset.UtcNow;
            // DaysInstalled receives the stored FirstSeen and the current UTC time in Unix
            // seconds.
            return RatingRules.DaysInstalled(firstSeen, now.ToUnixTimeSeconds());
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>Keeps only digits and dots of a version, 32-character width; "0" when nothing survives.</summary>
    static string CleanVersion(string? version)
    {
        var cleaned = new StringBuilder();
        foreach (var ch in version ?? string.Empty)
        {
            // The width counts kept characters only, so skipped letters do not use it up: a string
            // of 40 digits keeps the first 32.
            if (cleaned.Length >= MaxVersionLength)
            {
                break;
            }

            if ((ch >= '0' && ch <= '9') || ch == '.')
            {
                cleaned.Append(ch);
            }
        }

        return cleaned.Length > 0 ? cleaned.ToString() : "0";
    }

    /// <summary>ASCII letters, digits and underscore always survive; hyphen only when allowed; width is capped.</summary>
    static string Filter(string? value, int maxLength, bool allowHyphen)
    {
        // A null or empty value, or a non-positive width, returns empty before any allocation.
        if (string.IsNullOrEmpty(value) || maxLength <= 0)
        {
            return string.Empty;
        }

        var cleaned = new StringBuilder(Math.Min(value.Length, maxLength));
        foreach (var raw in value)
        {
            if (cleaned.Length >= maxLength)
            {
                break;
            }

            // IsAsciiLetterOrDigit rejects accented and other non-ASCII letters, so "Español"
            // becomes "Espaol".
            if (char.IsAsciiLetterOrDigit(raw) || raw == '_' || (allowHyphen && raw == '-'))
            {
                cleaned.Append(raw);
            }
        }

        return cleaned.ToString();
    }

    /// <summary>Replaces the brand word, case-insensitively, with its replacement.</summary>
    static string ScrubBrand(string value)
    {
        // Ordinal case-insensitive matching replaces every occurrence, so "PELRODEXpelrodex" becomes
        // "galtetragaltetra".
        return value.Replace(Brand, BrandReplacement, StringComparison.OrdinalIgnoreCase);
    }

    static void Append(StringBuilder url, string name, string value)
    {
        // EscapeDataString percent-encodes each value, so commas in utm_content become %2C while
        // letters, digits, hyphen and underscore pass unchanged.
        url.Append('&').Append(name).Append('=').Append(Uri.EscapeDataString(value));
    }
}
