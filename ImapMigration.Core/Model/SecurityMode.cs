namespace ImapMigration.Core.Model;

/// <summary>
/// The three ways to open a connection.
/// </summary>
public enum SecurityMode
{
    /// <summary>Encryption from the start, port 993.</summary>
    SslTls,

    /// <summary>Open in the clear, upgrade to encryption at once, port 143.</summary>
    StartTls,

    /// <summary>No encryption at all.</summary>
    None
}
