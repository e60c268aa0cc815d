namespace ImapMigration.Tests;

internal static class TestData
{
    public static string NewDirectory()
    {
        string dir = Path.Combine(Path.GetTempPath(), "imm-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
