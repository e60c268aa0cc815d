using System;

namespace ImapMigration.Core.Model;

/// <summary>
/// Restricts a migration to a range of message dates. Either end may be absent.
/// </summary>
public sealed record DateFilter(DateOnly? Since, DateOnly? Before);
