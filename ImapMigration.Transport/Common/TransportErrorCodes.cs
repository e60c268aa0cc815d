/*
 * Stable uppercase string codes that sort transport failures into groups: file access, sign-in and
 * consent, throttling and daily limits, network and TLS setup, server refusals of IMAP, messages
 * or folders, and journal writes. A separate class holds detail codes.
 */
namespace ImapMigration.Transport.Common;

public static class TransportErrorCodes
{
    /// <summary>
    /// These values are plain strings, so changing one alters the text that any stored or compared
    /// code carries. Names and values do not always match, as with CertificateInvalid holding
    /// CERT_INVALID.
    /// </summary>
    public const string FileNotFound = "FILE_NOT_FOUND";
    public const string FileLocked = "FILE_LOCKED";
    public const string AuthCancelled = "AUTH_CANCELLED";
    public const string AuthAdminConsentRequired = "AUTH_ADMIN_CONSENT_REQUIRED";
    public const string AuthFailed = "AUTH_FAILED";
    public const string Throttled = "THROTTLED";
    public const string DailyLimit = "DAILY_LIMIT";
    public const string Unknown = "UNKNOWN";

    public const string DnsFailed = "DNS_FAILED";
    public const string ConnectFailed = "CONNECT_FAILED";
    public const string TlsFailed = "TLS_FAILED";
    public const string ServerSilent = "SERVER_SILENT";
    public const string CertificateInvalid = "CERT_INVALID";
    public const string AuthAppPasswordRequired = "AUTH_APP_PASSWORD_REQUIRED";
    public const string ImapDisabled = "IMAP_DISABLED";
    public const string ConnectionLost = "CONNECTION_LOST";
    public const string MessageTooLarge = "MESSAGE_TOO_LARGE";
    public const string AppendRejected = "APPEND_REJECTED";
    public const string FolderCreateFailed = "FOLDER_CREATE_FAILED";

    public const string JournalWriteFailed = "JOURNAL_WRITE_FAILED";
}

/// <summary>
/// Detail codes are kept apart from the error codes above, and nothing here links one to the other.
/// </summary>
public static class TransportDetailCodes
{
    public const string RegistrationDead = "REGISTRATION_DEAD";
    public const string UnverifiedAfterCrash = "UNVERIFIED_AFTER_CRASH";
}
