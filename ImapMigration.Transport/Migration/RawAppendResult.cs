/*
 * The outcome of one raw upload: success, new UID, bytes written, error code, throttling and an
 * optional hash.
 */
namespace ImapMigration.Transport.Migration;

public sealed record RawAppendResult(
    bool Ok, uint? UidValidity, uint? Uid, long BytesWritten, string? TaggedResponse,
    string? ErrorCode, bool Throttled)
{
    public string? Sha256Hex { get; init; }
}
