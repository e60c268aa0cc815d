namespace ImapMigration.Core.License;

public enum LicenseState
{
    /// <summary>
    /// Trial use.
    /// </summary>
    Trial,

    /// <summary>
    /// Trial use continued after the regular trial.
    /// </summary>
    ExtendedTrial,

    Licensed
}
