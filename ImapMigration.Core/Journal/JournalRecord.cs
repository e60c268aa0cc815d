/*
 * Immutable records describe one journal entry: one flat record holds every field an entry may
 * carry, all optional but the type and raw type, plus nested endpoint and folder-selection
 * records.
 */
using System;
using System.Collections.Generic;

namespace ImapMigration.Core.Journal;

public sealed record JournalRecord
{
    public required JournalRecordType Type { get; init; }

    /// <summary>
    /// Type and RawType are both required members, so any object initializer that omits either one
    /// fails to compile.
    /// </summary>
    public required string RawType { get; init; }

    /// <summary>
    /// If At is not set, it is default(DateTimeOffset), the minimum value.
    /// </summary>
    public DateTimeOffset At { get; init; }

    public string? SessionId { get; init; }

    public JournalEndpoint? SourceMailbox { get; init; }

    public JournalEndpoint? TargetMailbox { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so equal folder contents held in different
    /// list instances make two entries unequal.
    /// </summary>
    public IReadOnlyList<JournalFolderSelection>? Folders { get; init; }

    public DateOnly? Since { get; init; }

    public DateOnly? Before { get; init; }

    public bool? Licensed { get; init; }

    public string? Source { get; init; }

    public string? Target { get; init; }

    public uint? UidValidity { get; init; }

    public uint? Uid { get; init; }

    public uint? TargetUid { get; init; }

    public string? MessageId { get; init; }

    public string? Reason { get; init; }

    public string? Detail { get; init; }

    public int? Copied { get; init; }

    public int? Skipped { get; init; }

    public int? Errors { get; init; }

    public int? TrialWithheld { get; init; }

    public string? Outcome { get; init; }

    public string? ErrorCode { get; init; }
}

public sealed record JournalEndpoint(
    string Host,
    int Port,
    string? UserName,
    string Security,
    string Auth,
    string? Provider);

public sealed record JournalFolderSelection(
    string Source,
    string Target,
    bool Selected,
    string? NoteCode);
