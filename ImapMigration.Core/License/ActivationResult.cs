/*
 * There are nine named results, and Ok is first, so it is the default value.
 */
namespace ImapMigration.Core.License;

public enum ActivationResult
{
    Ok,
    AlreadyActivated,
    Blocked,
    ServerError,
    Invalid,
    ActivationKeyMismatch,
    InvalidKey,
    Expired,
    NoEmail
}
