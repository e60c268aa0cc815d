namespace PelroDex.Rating;

/// <summary>
/// The result of a rate attempt. <see cref="Current"/> tells whether this install is already the latest;
/// <see cref="ReviewTitle"/> is <see langword="null"/> when the run failed.
/// </summary>
/// <param name="Current">Whether the install is already current.</param>
/// <param name="ReviewTitle">The review dialog title, or <see langword="null"/> when the run failed.</param>
public sealed record RatingRateResult(bool Current, string? ReviewTitle);
