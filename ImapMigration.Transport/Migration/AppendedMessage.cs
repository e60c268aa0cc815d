/*
 * Records where one source message ended up after upload, and its size.
 */
namespace ImapMigration.Transport.Migration;

public sealed record AppendedMessage(
    string SourceFolder, uint UidValidity, uint Uid,
    string TargetFolder, uint? TargetUid, long Bytes, int CopiedInSession);
