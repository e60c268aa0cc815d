using System.Text.RegularExpressions;

namespace ImapMigration.Core.License;

/// <summary>
/// The shapes of the keys a user can type: a licence key of five groups of five letters and
/// digits, and a trial-extension key of TRIAL and three groups of four. The shape says nothing
/// of whether a key is genuine; only the activation server decides that.
/// </summary>
public static class LicenseKeyFormat
{
    private static readonly Regex KeyShape = new(@"^(?=[A-Z\-]*[0-9])[A-Z0-9]{5}(?:-[A-Z0-9]{5}){4}$", RegexOptions.CultureInvariant);
    private static readonly Regex TrialKeyShape = new(@"^TRIAL(?:-[A-Z0-9]{4}){3}$", RegexOptions.CultureInvariant);

    public static bool IsValidKeyShape(string? key) => key is not null && KeyShape.IsMatch(key.Trim().ToUpperInvariant());

    public static bool IsValidTrialKeyShape(string? key) => key is not null && TrialKeyShape.IsMatch(key.Trim().ToUpperInvariant());

    /// <summary>The first and last groups of a key, the rest hidden.</summary>
    public static string Mask(string key)
    {
        string[] groups = key.Trim().ToUpperInvariant().Split('-');
        return string.Join("-", groups.Select((g, i) => i == 0 || i == groups.Length - 1 ? g : new string('*', g.Length)));
    }
}
