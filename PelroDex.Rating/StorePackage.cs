using System.Diagnostics;

namespace PelroDex.Rating;

/// <summary>
/// The Microsoft Store package this copy runs from. This build is never installed from the
/// Store, so it has no package identity and the family name is empty.
/// </summary>
public static class StorePackage
{
    public static string FamilyName => string.Empty;

    /// <summary>The package name of a family name: the part before the publisher id.</summary>
    public static string NameOf(string familyName)
    {
        int underscore = familyName.IndexOf('_');
        return underscore < 0 ? familyName : familyName[..underscore];
    }
}

/// <summary>How the Store's own review dialog ended.</summary>
public enum StoreReviewOutcome
{
    Done,
    Cancelled,
    Unavailable
}

/// <summary>
/// Runs the Store review helper shipped beside a Store copy. Only a copy with a package family
/// name reaches it.
/// </summary>
public static class StoreReview
{
    public const string HelperName = "StoreReviewHelper.exe";

    public static string? FindHelper(string? processPath, string? directory)
    {
        string? folder = directory ?? Path.GetDirectoryName(processPath);
        string? helper = folder is null ? null : Path.Combine(folder, HelperName);
        return helper is not null && File.Exists(helper) ? helper : null;
    }

    /// <summary>Exit code 0 is a review given, 1 a cancelled one, anything else unavailable.</summary>
    public static StoreReviewOutcome Run(string helper, IntPtr owner)
    {
        using Process process = Process.Start(new ProcessStartInfo(helper, owner.ToString()) { UseShellExecute = false })!;
        process.WaitForExit();
        return process.ExitCode switch { 0 => StoreReviewOutcome.Done, 1 => StoreReviewOutcome.Cancelled, _ => StoreReviewOutcome.Unavailable };
    }
}

/// <summary>Whether the product's window can carry the prompt now.</summary>
public static class WindowProbe
{
    /// <summary>
    /// A window host must name its window; where there is no window system (a console host),
    /// the host itself is the prompt's surface and is ready.
    /// </summary>
    public static bool IsReady(IntPtr window) => window != IntPtr.Zero || !OperatingSystem.IsWindows();
}
