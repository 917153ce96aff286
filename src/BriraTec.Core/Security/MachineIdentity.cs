using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BriraTec.Core.Security;

/// <summary>
/// A stable id of this computer: Windows' MachineGuid, elsewhere /etc/machine-id, else the machine name.
/// </summary>
public static class MachineIdentity
{
    private static readonly Lazy<string> Raw = new(ReadRawId);

    /// <summary>
    /// The raw id hashed with this app's own key, so the stored value reveals nothing of it; never empty.
    /// </summary>
    public static string Fingerprint { get; } = Derive("BriraTec.MachineIdentity");

    /// <summary>32 bytes derived from the raw id under a purpose label; the same on every run of this machine.</summary>
    internal static byte[] DeriveKey(string purpose) =>
        HMACSHA256.HashData(Encoding.UTF8.GetBytes(purpose), Encoding.UTF8.GetBytes(Raw.Value));

    private static string Derive(string purpose) => Convert.ToHexString(DeriveKey(purpose)).ToLowerInvariant();

    private static string ReadRawId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string guid && guid.Trim().Length > 0) return guid.Trim();
            }
            else if (File.Exists("/etc/machine-id"))
            {
                var id = File.ReadAllText("/etc/machine-id").Trim();
                if (id.Length > 0) return id;
            }
        }
        catch
        {
            // 读取失败时退回机器名
        }
        return Environment.MachineName;
    }
}
