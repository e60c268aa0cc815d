/*
 * Turns Entra ID sign-in errors into the application's TransportException codes. ExtractCodes
 * gathers AADSTS numbers from the JSON error_codes array of a response body and from AADSTS tokens
 * in the body and message text. Classify maps those numbers to AUTH_ADMIN_CONSENT_REQUIRED,
 * AUTH_FAILED or AUTH_CANCELLED, and for the consent case attaches the address from
 * BuildAdminConsentUrl. TenantHintFromAddress supplies a tenant for that address from the domain
 * of an account name.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ImapMigration.Transport.Common;

namespace ImapMigration.Transport.Graph;

/// <summary>
/// The Entra ID (Azure AD, AADSTS*) errors of the sign-in for access to IMAP, separated out as a pure converter.
/// </summary>
/// <remarks>
/// AADSTS65001, AADSTS90094 and AADSTS90099: administrator consent required. AADSTS7000218 and AADSTS700016: the application registration is not found in the tenant. AADSTS65004: the user declined the consent.
/// </remarks>
public static partial class AadErrorParser {
    /// <summary>The tenant asks an administrator for consent (app only consent) or permission.</summary>
    public const int AdminConsentRequired = 65001;
    /// <summary>Consent blocked for the whole tenant.</summary>
    public const int AdminConsentBlocked = 90094;
    /// <summary>The application is not authorized in this tenant — often also only consent from an administrator.</summary>
    public const int AppNotAuthorizedInTenant = 90099;
    /// <summary>The application registration is not found in this tenant — it must be created / republished.</summary>
    public const int RegistrationNotFound = 7000218;
    /// <summary>The client ID has not been found in the tenant, the request was sent to a wrong tenant authority.</summary>
    public const int ApplicationNotFoundInDirectory = 700016;
    /// <summary>The user declined the consent.</summary>
    public const int UserDeclinedConsent = 65004;

    /// <summary>
    /// Matches AADSTS followed by four to seven digits, so "AADSTS65001: ..." yields 65001 and
    /// "AADSTS7000218" yields 7000218.
    /// </summary>
    [GeneratedRegex(@"AADSTS(\d{4,7})", RegexOptions.CultureInvariant)]
    private static partial Regex AadstsToken();

    /// <summary>The AADSTS* codes in the response body and already translated exception text.</summary>
    public static IReadOnlyList<int> ExtractCodes(string? responseBody, string? message = null) {
        var codes = new List<int>();

        if (!string.IsNullOrWhiteSpace(responseBody)) {
            try {
                using var json = JsonDocument.Parse(responseBody);
                // Only a root object with an error_codes array is read. Its entries may be numbers
                // or numeric strings, and any other entry is skipped.
                if (json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty("error_codes", out var list) && list.ValueKind == JsonValueKind.Array) {
                    foreach (var entry in list.EnumerateArray()) {
                        if (entry.ValueKind == JsonValueKind.Number && entry.TryGetInt32(out var number)) {
                            codes.Add(number);
                        } else if (entry.ValueKind == JsonValueKind.String && int.TryParse(entry.GetString(), out number)) {
                            codes.Add(number);
                        }
                    }
                }
            } catch (JsonException) {
                // the body is not JSON: the codes are looked for in the text below
            }
        }

        // The text scan runs even when JSON codes were found, and it adds only codes not yet in
        // the list. The resulting order is JSON codes first, then codes from the body text, then
        // codes from the message.
        foreach (var text in new[] { responseBody, message }) {
            if (string.IsNullOrWhiteSpace(text)) {
                continue;
            }
            foreach (Match match in AadstsToken().Matches(text)) {
                if (int.TryParse(match.Groups[1].Value, out var code) && !codes.Contains(code)) {
                    codes.Add(code);
                }
            }
        }
        return codes;
    }

    /// <summary>
    /// The AADSTS* response is translated into a stable application failure code.
    /// </summary>
    public static TransportException Classify(string? responseBody, string? message, string clientId, string? tenantIdOrDomain = null, Exception? inner = null) {
        var codes = ExtractCodes(responseBody, message);

        // A blank message is replaced by a generic text, so the exception always carries one.
        var text = string.IsNullOrWhiteSpace(message) ? "Microsoft sign-in failed." : message;
        // The checks run in a fixed order. For example, with codes 65004 and 65001 both present
        // the result is AUTH_ADMIN_CONSENT_REQUIRED, because the consent codes are tested first.
        if (codes.Contains(AdminConsentRequired) || codes.Contains(AdminConsentBlocked) || codes.Contains(AppNotAuthorizedInTenant)) {
            return new TransportException(TransportErrorCodes.AuthAdminConsentRequired, text, inner) {
                // the link leads straight to the admin consent page of the given tenant, or of `common`.
                HelpUrl = BuildAdminConsentUrl(clientId, tenantIdOrDomain),
            };
        }
        if (codes.Contains(RegistrationNotFound) || codes.Contains(ApplicationNotFoundInDirectory)) {
            // A registration missing from the tenant is still AUTH_FAILED; only the Detail value
            // sets it apart.
            return new TransportException(TransportErrorCodes.AuthFailed, text, inner) { Detail = TransportDetailCodes.RegistrationDead };
        }
        if (codes.Contains(UserDeclinedConsent)) {
            return new TransportException(TransportErrorCodes.AuthCancelled, text, inner);
        }
        // Any other code, or no code at all, gives plain AUTH_FAILED.
        return new TransportException(TransportErrorCodes.AuthFailed, text, inner);
    }

    /// <summary>The link of the administrator for giving consent to our application in the tenant directory.</summary>
    public static string BuildAdminConsentUrl(string clientId, string? tenantIdOrDomain = null, string redirectUri = "https://login.microsoftonline.com/common/oauth2/nativeclient") {
        // A blank tenant falls back to common. The tenant, client id and redirect URI are each
        // escaped as URI data.
        var tenant = string.IsNullOrWhiteSpace(tenantIdOrDomain) ? "common" : tenantIdOrDomain.Trim();
        return $"https://login.microsoftonline.com/{Uri.EscapeDataString(tenant)}/adminconsent" +
               $"?client_id={Uri.EscapeDataString(clientId)}&redirect_uri={Uri.EscapeDataString(redirectUri)}";
    }

    /// <summary>The Microsoft account domain from a <c>name@domain</c> string.</summary>
    /// <returns>The domain of the normalized address, or nothing when no domain is given. Not a tenant directory id, just the domain.</returns>
    public static string? TenantHintFromAddress(string? address) {
        var normalized = MailAddressUtil.Normalize(address);
        var at = normalized.IndexOf('@');
        // at <= 0 covers both a missing '@' and an '@' at the start, and an '@' at the end also
        // gives null. For a@b the result is b.
        return at <= 0 || at == normalized.Length - 1 ? null : normalized[(at + 1)..];
    }
}
