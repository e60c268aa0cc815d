/*
 * Five string keys share the provider.note. prefix and name notes for app passwords, Gmail
 * Workspace, Yahoo, iCloud and Microsoft sign-in.
 */
namespace ImapMigration.Transport.Providers;

// Stable keys of the per-provider notes.
public static class ProviderNoteKeys
{
    /// <summary>
    /// This is the generic key; Yahoo and iCloud have their own app-password keys beside it.
    /// </summary>
    public const string AppPassword = "provider.note.appPassword";
    public const string GmailWorkspace = "provider.note.gmailWorkspace";
    public const string YahooAppPassword = "provider.note.yahooAppPassword";
    public const string ICloudAppPassword = "provider.note.icloudAppPassword";
    public const string MicrosoftSignIn = "provider.note.microsoftSignIn";
}
