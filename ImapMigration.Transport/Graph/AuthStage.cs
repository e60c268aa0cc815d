/*
 * Four stages: the browser step, the token step, then either done or cancelled.
 */
namespace ImapMigration.Transport.Graph;

// The stages of a Microsoft sign-in.
public enum AuthStage
{
    Browser,
    Token,
    Done,
    Cancelled
}
