namespace PelroDex.Rating;

/// <summary>
/// Who is asking: the install's identity as sent with every config request, event and rating.
/// </summary>
public sealed record RatingIdentity
{
    public string Pid { get; init; } = string.Empty;
    public string Ver { get; init; } = string.Empty;
    public string Lang { get; init; } = string.Empty;
    public string Aid { get; init; } = string.Empty;
    public string Hid { get; init; } = string.Empty;
    public string Pkg { get; init; } = string.Empty;
    public string Pfn { get; init; } = string.Empty;
    public int Grt { get; init; }
    public int Store { get; init; }
    public int Reg { get; init; }
    public int Days { get; init; }
    public int Successes { get; init; }
}

/// <summary>What <see cref="RatingService.Begin()"/> decided.</summary>
public enum RatingBeginResult
{
    /// <summary>The prompt may not show now.</summary>
    No,

    /// <summary>The prompt may show, but the window is not ready: ask again later.</summary>
    Retry,

    /// <summary>The prompt is recorded as shown and should appear.</summary>
    Show
}
