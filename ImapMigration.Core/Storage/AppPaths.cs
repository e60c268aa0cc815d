using System.Text;

namespace ImapMigration.Core.Storage;

/// <summary>
/// Where the product keeps its files. The data directory is the IMM_DATA_DIR environment variable
/// when it is set, otherwise a folder under the user's local application data; a host may also
/// set it before anything is written.
/// </summary>
public static class AppPaths
{
    public const string DataDirectoryVariable = "IMM_DATA_DIR";

    public static string DataDirectory { get; set; } =
        Environment.GetEnvironmentVariable(DataDirectoryVariable) is { Length: > 0 } fromEnvironment
            ? fromEnvironment
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ImapMigration");

    /// <summary>Creates the folder when it is missing and returns it.</summary>
    public static string EnsureDirectory(string directory)
    {
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Writes the whole text to a temporary file beside the target and then moves it over the
    /// target, so a reader never sees half a file.
    /// </summary>
    public static void WriteAllTextAtomic(string path, string text)
    {
        EnsureDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, text, new UTF8Encoding(false));
        File.Move(temporary, path, overwrite: true);
    }
}
