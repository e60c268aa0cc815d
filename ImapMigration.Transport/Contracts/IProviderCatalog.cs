/*
 * Holds every provider preset and picks one preset for an email address.
 */
using ImapMigration.Core.Model;

namespace ImapMigration.Transport.Contracts;

public interface IProviderCatalog
{
    IReadOnlyList<ProviderPreset> All { get; }

    ProviderPreset? Detect(string emailAddress);
}
