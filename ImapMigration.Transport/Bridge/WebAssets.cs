/*
 * Holds the virtual-host origin and icon names used when the UI is hosted in WebView2, and finds a
 * file to answer the page's favicon request. ResolveFavicon prefers favicon.ico in the web root,
 * falls back to the application icon in the base directory, and returns null when neither file
 * exists. Combine turns an unusable folder into null, so a bad folder skips its lookup instead of
 * failing.
 */
namespace ImapMigration.Transport.Bridge;

/// <summary>Where the UI comes from and which icon it is served.</summary>
public static class WebAssets
{
    /// <summary>The virtual host the UI is mapped to.</summary>
    public const string Origin = "https://app/";

    /// <summary>The icon URI the WebView2 asks the host for.</summary>
    public const string FaviconUri = Origin + FaviconFileName;

    /// <summary>The media type of the favicon response.</summary>
    public const string FaviconContentType = "image/x-icon";

    /// <summary>The executable icon copied beside the application.</summary>
    public const string IconFileName = "ImapMigration.ico";

    /// <summary>The icon file name the page asks for.</summary>
    public const string FaviconFileName = "favicon.ico";

    /// <summary>Picks the icon served to the page: the one shipped beside it, else the bundled one.</summary>
    /// <param name="webRoot">The folder the UI is mapped from.</param>
    /// <param name="baseDirectory">The application folder.</param>
    /// <returns>The file to serve, or <c>null</c> when there is none.</returns>
    public static string? ResolveFavicon(string? webRoot, string baseDirectory)
    {
        // A null or blank web root makes this null, so the lookup goes straight to the bundled
        // icon.
        string? beside = Combine(webRoot, FaviconFileName);
        if (beside is not null && File.Exists(beside))
        {
            return beside;
        }
        string? bundled = Combine(baseDirectory, IconFileName);
        return bundled is not null && File.Exists(bundled) ? bundled : null;
    }

    /// <param name="directory">A folder.</param>
    /// <param name="name">A file name.</param>
    /// <returns>The path, or <c>null</c> when the directory is not a usable path.</returns>
    private static string? Combine(string? directory, string name)
    {
        // Blank folders are rejected up front, because Path.Combine with an empty directory yields
        // a bare file name that GetFullPath would resolve against the current directory.
        if (string.IsNullOrWhiteSpace(directory))
        {
            return null;
        }
        try
        {
            // GetFullPath makes the result absolute; invalid characters or an over-long path are
            // caught below and reported as null.
            return Path.GetFullPath(Path.Combine(directory, name));
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
