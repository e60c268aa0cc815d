using System.Text.Json;
using ImapMigration.Core.Storage;

namespace ImapMigration.Core.Settings;

/// <summary>
/// What the product remembers between runs: the interface language and the licence it was
/// activated with. Kept as JSON in settings.json under the data directory unless a path is given.
/// </summary>
public sealed class UserSettings
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public string? Language { get; set; }

    public string? LicenseKey { get; set; }

    public string? Email { get; set; }

    /// <summary>The activation key the activation server granted for <see cref="LicenseKey"/>.</summary>
    public string? ActivationKey { get; set; }

    /// <summary>The hardware id of the machine the activation was granted for.</summary>
    public string? ActivationHardwareId { get; set; }

    public static string DefaultPath => Path.Combine(AppPaths.DataDirectory, "settings.json");

    /// <summary>Reads the settings; a missing or unreadable file gives the defaults.</summary>
    public static UserSettings Load(string? path)
    {
        try
        {
            return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(path ?? DefaultPath), Options) ?? new UserSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new UserSettings();
        }
    }

    public void Save(string? path) =>
        AppPaths.WriteAllTextAtomic(path ?? DefaultPath, JsonSerializer.Serialize(this, Options));
}
