/*
 * Pairs source folders with target folders, given both provider kinds, and returns the resulting
 * list of mappings.
 */
using ImapMigration.Core.Model;

namespace ImapMigration.Transport.Contracts;

public interface IFolderMapper
{
    IReadOnlyList<FolderMapping> Map(IReadOnlyList<MailFolderInfo> source, IReadOnlyList<MailFolderInfo> target, ProviderKind sourceKind, ProviderKind targetKind);
}
