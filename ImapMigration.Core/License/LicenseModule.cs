using ImapMigration.Core.Settings;

namespace ImapMigration.Core.License;

/// <summary>
/// The licence as the settings hold it. A copy is licensed only by an activation the activation
/// server granted for its key on this machine; anything else runs as a trial of
/// <see cref="TrialItemLimit"/> letters per folder.
/// </summary>
public sealed class LicenseModule
{
    public const int TrialItemLimit = 25;

    /// <summary>
    /// The licence now. An activation granted on another machine is dropped from the settings,
    /// which the second value reports so the caller saves them.
    /// </summary>
    public (LicenseInfo Info, bool Dirty) Evaluate(UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (IsLicensed(settings))
        {
            return (new LicenseInfo(LicenseState.Licensed, int.MaxValue, LicenseKeyFormat.Mask(settings.LicenseKey!), 0), false);
        }

        bool dirty = settings.ActivationKey is not null || settings.ActivationHardwareId is not null;
        settings.ActivationKey = null;
        settings.ActivationHardwareId = null;
        return (new LicenseInfo(LicenseState.Trial, TrialItemLimit, string.Empty, 0), dirty);
    }

    public bool IsLicensed(UserSettings settings) =>
        LicenseKeyFormat.IsValidKeyShape(settings.LicenseKey)
        && !string.IsNullOrEmpty(settings.ActivationKey)
        && string.Equals(settings.ActivationHardwareId, HardwareId.Get(), StringComparison.Ordinal);

    /// <summary>
    /// Stores what the activation server granted. Anything but a granted activation with its key
    /// leaves the settings as they were and is returned as the server's refusal.
    /// </summary>
    public ActivationResult CompleteActivation(UserSettings settings, string key, string email, ActivationServerResponse response)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(response);
        if (response.Result != ActivationResult.Ok)
        {
            return response.Result;
        }

        if (string.IsNullOrWhiteSpace(response.ActivationKey))
        {
            return ActivationResult.ServerError;
        }

        settings.LicenseKey = key;
        settings.Email = email;
        settings.ActivationKey = response.ActivationKey;
        settings.ActivationHardwareId = HardwareId.Get();
        return ActivationResult.Ok;
    }

    /// <summary>
    /// Trial-extension keys are issued against a check that this build does not hold, so no such
    /// key can be verified here and every one is refused.
    /// </summary>
    public bool ApplyExtendedTrialKey(UserSettings settings, string key) => false;
}

/// <summary>The licence state as the UI shows it.</summary>
public sealed record LicenseInfo(LicenseState State, int ItemLimit, string KeyMasked, int ExtendedTrialDaysLeft)
{
    public bool IsTrial => State != LicenseState.Licensed;

    public bool IsLicensed => State == LicenseState.Licensed;
}
