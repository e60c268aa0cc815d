using System.Security.Cryptography;
using System.Text;

namespace ImapMigration.Core.License;

/// <summary>
/// This machine's id for activation: a hash of the operating system's machine id (or the
/// machine name where there is none) and the user name, as four groups of four hex digits.
/// </summary>
public static class HardwareId
{
    private static readonly Lazy<string> Value = new(Compute);

    public static string Get() => Value.Value;

    private static string Compute()
    {
        string machine = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
        string hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machine + "|" + Environment.UserName)));
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }
}
