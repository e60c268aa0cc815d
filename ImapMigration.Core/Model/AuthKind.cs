namespace ImapMigration.Core.Model;

/// <summary>how we sign in: a plain password, or Microsoft's modern OAuth sign-in.</summary>
public enum AuthKind
{
    Password,

    /// <summary>Outlook / Microsoft 365 mailboxes use OAuth 2.0 against a cloud app.</summary>
    MicrosoftOAuth
}
