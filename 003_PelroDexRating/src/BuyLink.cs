namespace PelroDex.Rating;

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
