// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), for non-Windows builds.
// Same surface as the real package, so callers compile unchanged. Like DPAPI with LocalMachine
// scope, a blob opens only on the machine that made it: the key comes from /etc/machine-id.
// It is no stronger than that file's secrecy; that is enough for a development and test stand-in.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private const int NonceSize = 12; // AesGcm.NonceByteSizes.MaxSize
    private const int TagSize = 16;   // AesGcm.TagByteSizes.MaxSize

    /// <summary>Encrypts <paramref name="userData"/>; the blob is nonce | tag | ciphertext.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var blob = new byte[NonceSize + TagSize + userData.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize));
        return blob;
    }

    /// <summary>Decrypts a blob made by <see cref="Protect"/> with the same entropy and scope on this machine.</summary>
    /// <exception cref="CryptographicException">The blob is short, tampered with, or from elsewhere.</exception>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not a protected blob.");
        var blob = encryptedData.AsSpan();
        var plain = new byte[blob.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        // Throws AuthenticationTagMismatchException (a CryptographicException) on a wrong key or altered blob.
        aes.Decrypt(blob[..NonceSize], blob[(NonceSize + TagSize)..], blob.Slice(NonceSize, TagSize), plain);
        return plain;
    }

    // HKDF-SHA256: the machine id is the secret, the entropy the salt; the scope (and for CurrentUser
    // the user) goes into info, so that, as with DPAPI, one scope cannot open the other's blobs.
    private static byte[] Key(byte[]? entropy, DataProtectionScope scope)
    {
        var info = scope == DataProtectionScope.CurrentUser
            ? "TormeZo ProtectedData stand-in/CurrentUser/" + Environment.UserName
            : "TormeZo ProtectedData stand-in/LocalMachine";
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, MachineId(), 32, entropy ?? [], Encoding.UTF8.GetBytes(info));
    }

    private static byte[] MachineId()
    {
        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                var id = File.ReadAllText(path).Trim();
                if (id.Length > 0) return Encoding.UTF8.GetBytes(id);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // No machine secret means no protection worth the name; fail rather than use a fixed key.
        throw new CryptographicException("No /etc/machine-id to derive the data protection key from.");
    }
}
