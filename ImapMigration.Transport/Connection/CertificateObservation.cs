/*
 * Records the certificate and validation outcome of one TLS handshake and decides whether to
 * accept it. Validate has the shape of a remote certificate validation callback and stores what it
 * saw in the properties. Describe later turns those properties into one line for an error message.
 * A certificate whose thumbprint is in TrustedThumbprints is accepted whatever the policy errors.
 */
using System.Globalization;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace ImapMigration.Transport.Connection;

/// <summary>
/// Remembers what the server's certificate looked like and why it was rejected.
/// </summary>
public sealed class CertificateObservation
{
    /// <summary>
    /// Chain statuses that only describe the validation being unable to reach a revocation service.
    /// </summary>
    private const X509ChainStatusFlags RevocationOnly = X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation;

    /// <summary>
    /// Set by Validate; stays false when no certificate check took place, which both Describe and
    /// Classify test.
    /// </summary>
    public bool Called { get; private set; }

    public bool Accepted { get; private set; }

    public SslPolicyErrors Errors { get; private set; }

    public X509ChainStatusFlags ChainStatus { get; private set; }

    public string? Subject { get; private set; }

    public string? Issuer { get; private set; }

    public DateTime? NotAfter { get; private set; }

    public string? DnsNames { get; private set; }

    /// <summary>
    /// Thumbprints compared case-insensitively against the presented certificate; ConnectionOptions
    /// fills this when it creates the observation.
    /// </summary>
    internal IReadOnlyCollection<string> TrustedThumbprints { get; init; } = [];

    public bool Validate(object? sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        Called = true;
        Errors = errors;

        if (certificate is not null)
        {
            // The copy is disposed when this block ends, so every value needed later is read into
            // plain properties first.
            using var certificate2 = new X509Certificate2(certificate);
            Subject = certificate2.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            Issuer = certificate2.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
            NotAfter = certificate2.NotAfter;
            // Null when the certificate lacks this extension; Format renders the extension as a
            // single line.
            DnsNames = certificate2.Extensions["2.5.29.17"]?.Format(multiLine: false);

            // A matching thumbprint returns at once, so ChainStatus is not recorded for this call.
            if (TrustedThumbprints.Contains(certificate2.Thumbprint, StringComparer.OrdinalIgnoreCase))
            {
                return Accepted = true;
            }
        }

        var status = X509ChainStatusFlags.NoError;
        if (chain is not null)
        {
            foreach (var chainStatus in chain.ChainStatus)
            {
                status |= chainStatus.Status;
            }
        }
        ChainStatus = status;

        // Besides a clean result, a chain whose only faults are revocation-lookup flags is
        // accepted. RevocationStatusUnknown alone passes, while UntrustedRoot|OfflineRevocation
        // fails because UntrustedRoot remains after masking. Any name mismatch or
        // missing-certificate error rejects the certificate.
        Accepted = errors == SslPolicyErrors.None
            || (errors == SslPolicyErrors.RemoteCertificateChainErrors
                && status != X509ChainStatusFlags.NoError
                && (status & ~RevocationOnly) == 0);
        return Accepted;
    }

    public string Describe()
    {
        if (!Called)
        {
            return "no certificate received";
        }

        var parts = new List<string>();
        if (Subject is not null) parts.Add("CN=" + Subject);
        if (!string.IsNullOrEmpty(DnsNames)) parts.Add(DnsNames);
        if (Issuer is not null) parts.Add("issuer " + Issuer);
        if (NotAfter is { } notAfter) parts.Add("valid until " + notAfter.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (Errors != SslPolicyErrors.None) parts.Add("errors: " + Errors);
        if (ChainStatus != X509ChainStatusFlags.NoError) parts.Add("chain: " + ChainStatus);
        return string.Join("; ", parts);
    }
}
