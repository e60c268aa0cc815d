using ImapMigration.Core.Settings;

namespace ImapMigration.Core.License;

/// <summary>
/// A licence key the installer left in the user's registry (values LicenseKey and Email under the
/// given HKCU key), to be activated on the first run. Where there is no registry, or the copy is
/// already licensed, there is nothing pending.
/// </summary>
public static class InstallerHandoff
{
    public readonly record struct HandoffKey(string LicenseKey, string Email);

    public static HandoffKey? PendingActivation(LicenseModule license, UserSettings settings, string? registryKey)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(registryKey) || license.IsLicensed(settings))
        {
            return null;
        }

        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryKey);
        string licenseKey = (key?.GetValue("LicenseKey") as string)?.Trim() ?? string.Empty;
        string email = (key?.GetValue("Email") as string)?.Trim() ?? string.Empty;
        return LicenseKeyFormat.IsValidKeyShape(licenseKey) && email.Length > 0 ? new HandoffKey(licenseKey, email) : null;
    }
}
