namespace ImapMigration.Transport.Bridge;

/// <summary>What the window hosting the UI does for the router.</summary>
public interface IUiHostServices
{
    /// <summary>Sends an event with its payload to the UI.</summary>
    void PushEvent(string name, object? payload);

    void OpenUrl(string url);

    void OpenPath(string path);

    /// <summary>Closes the application.</summary>
    void Exit();
}

/// <summary>Signs a user in to a Microsoft account for IMAP.</summary>
public interface IMicrosoftSignIn
{
    Task<MicrosoftSignInResult> SignInAsync(string? loginHint, CancellationToken ct);
}
