namespace ImapMigration.Core.License;

/// <summary>
/// The parsed JSON body returned by the activation server.
/// </summary>
public sealed class ActivationServerResponse
{
    /// <summary>The server decision.</summary>
    public ActivationResult Result { get; init; }

    /// <summary>The provisioned opaque activation key when activation was granted.</summary>
    public string? ActivationKey { get; init; }
}
