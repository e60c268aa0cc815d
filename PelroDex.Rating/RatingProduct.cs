using System;

namespace PelroDex.Rating;

/// <summary>
/// The per-product integration.
/// </summary>
/// Required members use C# 11's <c>required</c>/<c>init</c> so every literal site fails to compile if
/// it misses a field. <see cref="AffiliateId"/> defaults to <see cref="string.Empty"/>.
public sealed record RatingProduct
{
    /// <summary>Numeric product id.</summary>
    public required int Pid { get; init; }

    /// <summary>Full version string, e.g. <c>"8.96.0"</c>.</summary>
    public required string Version { get; init; }

    /// <summary>Product SKU, e.g. <c>"pst"</c>.</summary>
    public required string Sku { get; init; }

    /// <summary>Product name used in the prompt.</summary>
    public required string ProductName { get; init; }

    /// <summary>
    /// Affiliate account. May be empty.
    /// </summary>
    public string AffiliateId { get; init; } = string.Empty;

    /// <summary>Writable data directory.</summary>
    public required string DataDirectory { get; init; }

    /// <summary>
    /// Optional path for one-line rate-attempt diagnostics, or <see langword="null"/> for none.
    /// </summary>
    public string? LogPath { get; init; }

    /// <summary>Whether a license is already present.</summary>
    public required Func<bool> IsRegistered { get; init; }

    /// <summary>Hardware id.</summary>
    public required Func<string> HardwareId { get; init; }

    /// <summary>Optional. Returns the stored license key, or <see langword="null"/> if none.</summary>
    public Func<string?>? LicenseKey { init; get; }

    /// <summary>
    /// Optional early scrub of the policy body before parse. Leave <see langword="null"/> for none.
    /// </summary>
    public Func<string, string>? PreScrub { init; get; }

    /// <summary>
    /// Optional per-product cleanup of the raw policy body before parsing. Leave <see langword="null"/> for none.
    /// </summary>
    public Func<string, string>? ExtraScrub { init; get; }

    /// <summary>
    /// Optional store-build flag. Default <see langword="false"/>.
    /// </summary>
    public bool StoreBuildFlag { init; get; }
}
