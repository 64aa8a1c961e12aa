using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace TormeZo.Core.Apps;

/// <summary>
/// Authenticode of a file — whether Windows trusts its signature, and whose it is.
///
/// A download succeeding is **not** a proof of origin; this check is what stands between
/// a downloaded installer and running it as SYSTEM.
///
/// Why `WinVerifyTrust` and not `X509Certificate2.Verify` alone: `Verify` inspects a chain,
/// but says nothing about what the signature *covers*; `WINTRUST_ACTION_GENERIC_VERIFY_V2`
/// checks that the signature is valid for the file.
/// </summary>
public static class Authenticode
{
    /// <param name="Valid">Windows trusts the signature (valid chain, covers the whole file).</param>
    /// <param name="Subject">The signer's certificate subject — null when there is none.</param>
    /// <param name="Detail">Why it is/is not <see cref="Valid"/>, for the device log.</param>
    public sealed record Result(bool Valid, string? Subject, string Detail);

    /// <summary>
    /// `WINTRUST_ACTION_GENERIC_VERIFY_V2` — the policy for Authenticode-signed files.
    /// </summary>
    private static readonly Guid ActionGenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public static Result Verify(string file)
    {
        var code = WinVerify(file);
        string? subject = null;
        try
        {
            subject = X509Certificate.CreateFromSignedFile(file).Subject;
        }
        catch
        {
            // No certificate: either unsigned or signed by something
            // that Windows does not consider an Authenticode signature.
        }
        return new(code == 0, subject, code == 0 ? "valid" : $"WinVerifyTrust 0x{code:X8}");
    }

    /// <summary>
    /// "Is this one of ours and fit to run elevated?" — the install gate.
    ///
    /// Two conditions, not one: the signature must be *valid* (unsigned, broken or
    /// self-signed all fail here, whatever the certificate claims about itself) **and**
    /// the certificate must name us — a valid signature with somebody else's subject is
    /// exactly what this exists to refuse.
    ///
    /// Applied to our own packages (see <see cref="AppInstaller.IsOurPackage"/>).
    /// </summary>
    public static bool IsOurs(string file, out string detail)
    {
        var r = Verify(file);
        var ours = r.Valid && r.Subject is not null && SubjectIsPublisher(r.Subject, "DRATANO LLC");
        detail = ours ? "signed by DRATANO LLC"
            : r.Valid   ? $"signed by someone else: {r.Subject}"
            : $"not validly signed ({r.Detail})";
        return ours;
    }

    /// <summary>
    /// Is one of the subject's RDNs exactly `CN={cn}`? Compared per RDN, not with
    /// `Subject.Contains` — `CN=DRATANO LLC X` must not pass as ours, and
    /// `CN=Impostor, O=CN=DRATANO LLC` neither. The name is parsed, not split at commas,
    /// so a quoted value holding commas stays one RDN.
    /// </summary>
    public static bool SubjectIsPublisher(string subject, string cn) =>
        new X500DistinguishedName(subject).EnumerateRelativeDistinguishedNames()
            .Any(r => !r.HasMultipleElements && r.GetSingleElementType().Value == "2.5.4.3"
                      && string.Equals(r.GetSingleElementValue(), cn, StringComparison.Ordinal));

    private static int WinVerify(string file)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = file,
        };
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,           // WTD_UI_NONE — a SYSTEM process must not
                                          // be able to surface a dialog
                fdwRevocationChecks = 1,  // WTD_REVOKE_WHOLECHAIN
                dwUnionChoice = 1,        // WTD_CHOICE_FILE
                pFile = fileInfoPtr,
                dwProvFlags = 0x00000080, // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };
            return WinVerifyTrust(new IntPtr(-1), ActionGenericVerifyV2, ref data);
        }
        finally
        {
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);   // the path string StructureToPtr allocated
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WINTRUST_DATA data);
}
