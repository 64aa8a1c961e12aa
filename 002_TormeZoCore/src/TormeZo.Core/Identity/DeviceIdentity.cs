using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TormeZo.Core.Identity;

/// <summary>
/// The device's identity: a UID derived from the registry value
/// HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid and kept in device.json, plus a pseudo MAC
/// derived from that UID.
/// </summary>
public sealed record DeviceIdentity(string DeviceUid, string Mac)
{
    /// <summary>The MAC with underscores instead of colons.</summary>
    public string MacSlug => Mac.Replace(':', '_');

    /// <summary>First 32 lower-case hex digits of sha256("dratano-desktop:" + the trimmed,
    /// lower-cased GUID).</summary>
    public static string HashMachineGuid(string machineGuid) =>
        Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes("dratano-desktop:" + machineGuid.Trim().ToLowerInvariant())))[..32];

    /// <summary>A locally-administered unicast MAC, 02:xx:xx:xx:xx:xx, from the UID's first 10 hex digits.</summary>
    public static string PseudoMac(string deviceUid)
    {
        if (deviceUid.Length < 10 || !deviceUid[..10].All(Uri.IsHexDigit))
            throw new ArgumentException("deviceUID must start with 10 hex characters", nameof(deviceUid));
        var hex = deviceUid[..10].ToUpperInvariant();
        return "02:" + string.Join(':', Enumerable.Range(0, 5).Select(i => hex.Substring(i * 2, 2)));
    }

    public static bool IsValidMac(string mac)
    {
        if (mac.Length != 17) return false;
        var parts = mac.Split(':');
        return parts.Length == 6 && parts.All(p => p.Length == 2 && p.All(c => Uri.IsHexDigit(c) && !char.IsLower(c)));
    }

    public static DeviceIdentity FromUid(string uid) => new(uid, PseudoMac(uid));

    /// <summary>Reads device.json, or derives the UID from MachineGuid and writes device.json.</summary>
    public static DeviceIdentity Load(string? deviceFile = null, Func<string?>? readGuid = null)
    {
        deviceFile ??= Paths.DeviceFile;
        readGuid ??= ReadMachineGuid;

        string? uid = null;
        try
        {
            if (File.Exists(deviceFile))
            {
                using var d = JsonDocument.Parse(File.ReadAllText(deviceFile));
                if (d.RootElement.TryGetProperty("deviceUID", out var prop) && prop.ValueKind == JsonValueKind.String)
                    uid = prop.GetString();
            }
        }
        catch (Exception e) { Log.Warn("device.json unreadable: " + e.Message); }

        if (string.IsNullOrWhiteSpace(uid) || uid!.Length < 10 || !uid.Take(10).All(Uri.IsHexDigit))
        {
            var guid = readGuid();
            uid = guid is not null
                ? HashMachineGuid(guid)
                : HashMachineGuid("random:" + Guid.NewGuid()); // read failed — still hash, never keep a raw secret

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(deviceFile)!);
                File.WriteAllText(deviceFile, JsonSerializer.Serialize(
                    new { deviceUID = uid, createdAt = DateTime.UtcNow.ToString("o") },
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception e) { Log.Warn("device.json not written: " + e.Message); }
        }

        return FromUid(uid);
    }

    public static string? ReadMachineGuid()
    {
        // MachineGuid lives in the 64-bit registry view; ask for that view explicitly.
        try
        {
            using var view = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var key = view.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var guid = key?.GetValue("MachineGuid") as string;
            return string.IsNullOrWhiteSpace(guid) ? null : guid.ToLowerInvariant();
        }
        catch { return null; }
    }
}
