using System.Globalization;

namespace ImapMigration.Core.Storage;

/// <summary>
/// The product's log: one line per entry, appended to app.log in the data directory. Logging
/// never throws; a line that cannot be written is lost.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(AppPaths.DataDirectory, "logs", "app.log");

    public static void Write(LogLevel level, string message, Exception? error = null)
    {
        string line = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
            + " " + level.ToString().ToUpperInvariant() + " " + message
            + (error is null ? string.Empty : " | " + error.GetType().Name + ": " + error.Message)
            + Environment.NewLine;
        try
        {
            lock (Gate)
            {
                AppPaths.EnsureDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, line);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static void Info(string message) => Write(LogLevel.Info, message);

    public static void Warn(string message, Exception? error = null) => Write(LogLevel.Warn, message, error);

    public static void Error(string message, Exception? error = null) => Write(LogLevel.Error, message, error);
}
