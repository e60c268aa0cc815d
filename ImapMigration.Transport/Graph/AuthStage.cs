/*
 * Four stages: the browser step, the token step, then either done or cancelled.
 */
namespace ImapMigration.Transport.Graph;

// 마이크로소프트 인증의 진행 단계.
public enum AuthStage
{
    Browser,
    Token,
    Done,
    Cancelled
}
