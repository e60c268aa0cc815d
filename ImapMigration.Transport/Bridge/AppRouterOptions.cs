/*
 * Carries the optional settings, paths, services and flags handed to the app router at startup.
 * Every property is init-only and defaults to null or false, so callers set only what they supply.
 */
using System;
using System.Net.Http;
using ImapMigration.Core.Settings;
using ImapMigration.Transport.Contracts;

namespace ImapMigration.Transport.Bridge;

public sealed class AppRouterOptions
{
    public UserSettings? Settings { get; init; }

    public string? SettingsPath { get; init; }

    public string? InstallerRegistryKey { get; init; }

    /// <summary>
    /// A factory rather than a client, and its result may be null.
    /// </summary>
    public Func<HttpClient?>? ActivationHttpFactory { get; init; }

    public IProviderCatalog? Providers { get; init; }

    public IMailboxConnector? Connector { get; init; }

    public IMailboxBrowser? Browser { get; init; }

    public IFolderMapper? Mapper { get; init; }

    public IMigrationEngine? Engine { get; init; }

    public IMicrosoftSignIn? MicrosoftSignIn { get; init; }

    public string? JournalRoot { get; init; }

    public string? MicrosoftClientId { get; init; }

    public bool RatingDisabled { get; init; }
}
