namespace ImapMigration.Core.Model;

/// <summary>
/// Pre-migration test items: DNS -> connection -> TLS -> capabilities -> login -> folder listing.
/// </summary>
public enum CheckStage
{
    Dns,
    Connect,
    Tls,
    Capability,
    Login,
    ListFolders
}

public enum CheckStatus
{
    Ok,
    Failed,

    /// <summary>A later stage whose prerequisite failed (e.g. after a DNS error).</summary>
    Skipped
}
