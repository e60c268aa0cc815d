namespace ImapMigration.Transport.Bridge;

/// <summary>The files and folders the user picked; <see cref="Cancelled"/> means none.</summary>
/// <param name="Cancelled">Whether the picker was dismissed without a choice.</param>
/// <param name="Path">The single picked path, or empty.</param>
/// <param name="Paths">Every picked path — several only for a multi-file import.</param>
public readonly record struct PickedPath(bool Cancelled, string Path, IReadOnlyList<string> Paths)
{
    /// <summary>Nothing was picked.</summary>
    public static PickedPath Nothing => new(true, string.Empty, Array.Empty<string>());

    /// <param name="path">The picked path.</param>
    /// <returns>A pick of one path.</returns>
    public static PickedPath One(string path) => new(false, path, [path]);

    /// <param name="paths">The picked paths, none empty.</param>
    /// <returns>A pick of these paths, or nothing when there are none.</returns>
    public static PickedPath Many(IReadOnlyList<string> paths) =>
        paths.Count == 0 ? Nothing : new(false, paths[0], paths);
}
