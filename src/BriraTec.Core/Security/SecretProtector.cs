using System.Security.Cryptography;
using System.Text;

namespace BriraTec.Core.Security;

/// <summary>
/// Keeps secrets at rest with AES-GCM under a key derived from this machine's id, so a protected value
/// copied to another computer can't be read there.
/// </summary>
public static class SecretProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly byte[] Key = MachineIdentity.DeriveKey("BriraTec.SecretProtector");

    /// <summary>Base64 of nonce, tag and cipher text; empty for empty input.</summary>
    public static string Protect(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        var data = Encoding.UTF8.GetBytes(plain);
        var blob = new byte[NonceSize + TagSize + data.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key, TagSize);
        aes.Encrypt(nonce, data, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize));
        return Convert.ToBase64String(blob);
    }

    /// <summary>The plain text, or empty for empty, damaged or another machine's input; never throws.</summary>
    public static string Unprotect(string? protectedText)
    {
        if (string.IsNullOrEmpty(protectedText)) return "";
        try
        {
            var blob = Convert.FromBase64String(protectedText);
            if (blob.Length <= NonceSize + TagSize) return "";
            var data = new byte[blob.Length - NonceSize - TagSize];
            using var aes = new AesGcm(Key, TagSize);
            aes.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), data);
            return Encoding.UTF8.GetString(data);
        }
        catch
        {
            return "";
        }
    }
}
