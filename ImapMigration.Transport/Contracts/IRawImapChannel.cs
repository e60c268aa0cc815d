/*
 * A disposable stream, plus a fresh tag for each IMAP command written to it.
 */
namespace ImapMigration.Transport.Contracts;

// 임의 IMAP 명령을 직접 쓰는 raw 채널의 추상화. 인증과 연결은 커넥터가 맡는다.
public interface IRawImapChannel : IAsyncDisposable
{
    Stream Stream { get; }

    string NextTag();
}
