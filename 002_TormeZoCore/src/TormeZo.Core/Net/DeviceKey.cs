using System.Security.Cryptography;
using System.Text;

namespace TormeZo.Core.Net;

/// <summary>The device's RSA key pair. The public half is handed out as base64; the private half decrypts what comes back and is kept
/// DPAPI-protected on disk.</summary>
public static class DeviceKey
{
    // Entropy only has to stay the same across runs, so the key protected then is the key unprotected now.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DRATANO-Monitoring-net-key");

    private static string File => Path.Combine(Paths.Monitoring, "net_key.bin");

    /// Loads the device's key pair, generating and saving a new one if there is none or it can't be read.
    public static RSA Load()
    {
        // A fresh 2048-bit key is made first. It is replaced by the saved key when that loads, and
        // is kept and saved otherwise.
        var rsa = RSA.Create(2048);
        try
        {
            if (System.IO.File.Exists(File))
            {
                var der = ProtectedData.Unprotect(System.IO.File.ReadAllBytes(File), Entropy, DataProtectionScope.LocalMachine);
                rsa.ImportPkcs8PrivateKey(der, out _);
                return rsa;
            }
        }
        catch (Exception e) { Log.Warn("net key unreadable, a new one is made: " + e.Message); }
        // This is reached when there is no file, or when reading, unprotecting or importing it
        // fails. The file is overwritten, so anything encrypted to the old public key no longer
        // decrypts.
        var exported = rsa.ExportPkcs8PrivateKey();
        var blob = ProtectedData.Protect(exported, Entropy, DataProtectionScope.LocalMachine);
        System.IO.File.WriteAllBytes(File, blob);
        return rsa;
    }

    public static string PublicKeyB64(RSA rsa) => Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());

    /// Decrypts a base64 ciphertext that was encrypted against this device's public key, with OAEP-SHA256.
    public static string Decrypt(RSA rsa, string b64) =>
        Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(b64), RSAEncryptionPadding.OaepSHA256));
}
