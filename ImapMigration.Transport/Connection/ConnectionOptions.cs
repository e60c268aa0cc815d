/*
 * Settings for one connection check: trusted certificate thumbprints, an optional Microsoft client
 * ID, per-operation timeouts and the host resolver. NewCertificateObservation gives each check a
 * fresh observation that carries the same thumbprint list.
 */
using System.Net;

namespace ImapMigration.Transport.Connection;

/// <summary>Timeouts for one check, each covering a single network operation rather than the whole run.</summary>
public sealed class ConnectionOptions
{
    internal IReadOnlyCollection<string> TrustedThumbprints { get; init; } = [];

    public string? MicrosoftClientId { get; init; }

    /// <summary>
    /// A new instance per call keeps one handshake's recorded state out of the next check.
    /// </summary>
    internal CertificateObservation NewCertificateObservation() => new() { TrustedThumbprints = TrustedThumbprints };

    public TimeSpan DnsTimeout { get; init; } = TimeSpan.FromSeconds(10);

    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(15);

    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(15);

    public TimeSpan CommandTimeout { get; init; } = TimeSpan.FromSeconds(45);

    /// <summary>Deliberately above <see cref="CommandTimeout"/>.</summary>
    public TimeSpan EngineClientTimeout { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>Injectable so tests never touch the network; defaults to <see cref="Dns.GetHostAddressesAsync(string, CancellationToken)"/>.</summary>
    public Func<string, CancellationToken, Task<IPAddress[]>> Resolve { get; init; } = (host, ct) => Dns.GetHostAddressesAsync(host, ct);
}
