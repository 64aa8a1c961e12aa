using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace TormeZo.Core.Net;

/// <summary>
/// The native Wi-Fi API (<c>wlanapi.dll</c>) on the first WLAN interface — what <see cref="NetConfig"/>
/// needs for the dashboard's Wi-Fi actions.
///
/// No WLAN service (or no wlanapi at all) simply means "no adapter": the read side then answers
/// false / empty / null and never throws; the write side answers <c>error: …</c>.
/// </summary>
public static class Wlan
{
    /// <summary>One visible network; <paramref name="Security"/> is OPEN, WPA, SAE or EAP (the dashboard's words).</summary>
    public sealed record Network(string Ssid, int SignalPercent, string Security);

    /// <summary>The current link: its SSID and the profile it was made with.</summary>
    public sealed record Connection(string Ssid, string Profile);

    private const string NoAdapter = "error: no Wi-Fi adapter";

    /// <summary>The WLAN service runs and reports at least one interface.</summary>
    public static bool HasAdapter() => Session(false, (_, _) => true);

    /// <summary>Software radio state: on when any PHY is switched on.</summary>
    public static bool RadioOn() => Session(false, (h, id) =>
    {
        if (WlanQueryInterface(h, ref id, OpcodeRadioState, IntPtr.Zero, out _, out var data, out _) != 0) return false;
        try
        {
            var n = Marshal.ReadInt32(data);
            for (var i = 0; i < n; i++)
                if (Marshal.PtrToStructure<WLAN_PHY_RADIO_STATE>(data + 4 + i * PhyStateSize).Software == RadioStateOn)
                    return true;
            return false;
        }
        finally { WlanFreeMemory(data); }
    });

    /// <summary>Switch the software radio; <c>error: …</c> on failure.</summary>
    public static string SetRadio(bool on) => Session(NoAdapter, (h, id) =>
    {
        // Every PHY the interface reports; setting one usually switches all, but not on every driver.
        var phys = 1;
        if (WlanQueryInterface(h, ref id, OpcodeRadioState, IntPtr.Zero, out _, out var data, out _) == 0)
        {
            phys = Math.Max(1, Marshal.ReadInt32(data));
            WlanFreeMemory(data);
        }
        var buf = Marshal.AllocHGlobal(PhyStateSize);
        try
        {
            for (var i = 0; i < phys; i++)
            {
                // The hardware state is ignored by WlanSetInterface.
                Marshal.StructureToPtr(new WLAN_PHY_RADIO_STATE { PhyIndex = (uint)i, Software = on ? RadioStateOn : RadioStateOff }, buf, false);
                var rc = WlanSetInterface(h, ref id, OpcodeRadioState, (uint)PhyStateSize, buf, IntPtr.Zero);
                if (rc != 0) return $"error: WlanSetInterface {rc}";
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
        return on ? "Wi-Fi on" : "Wi-Fi off";
    });

    /// <summary>Visible networks, one per SSID (the strongest), strongest first. <paramref name="refresh"/> scans first.</summary>
    public static List<Network> Scan(bool refresh) => Session(new List<Network>(), (h, id) =>
    {
        // WlanScan only starts the scan; drivers must finish within 4 s, so waiting that long is enough.
        if (refresh && WlanScan(h, ref id, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) == 0) Thread.Sleep(4000);
        if (WlanGetAvailableNetworkList(h, ref id, 0, IntPtr.Zero, out var list) != 0) return new List<Network>();
        try
        {
            var best = new Dictionary<string, Network>();
            var n = Marshal.ReadInt32(list);
            var size = Marshal.SizeOf<WLAN_AVAILABLE_NETWORK>();
            for (var i = 0; i < n; i++)
            {
                var e = Marshal.PtrToStructure<WLAN_AVAILABLE_NETWORK>(list + 8 + i * size);
                var ssid = SsidText(e.Ssid);
                if (ssid.Length == 0) continue; // hidden networks have no name to offer
                var net = new Network(ssid, (int)Math.Min(100, e.SignalQuality), SecurityOf(e.AuthAlgorithm, e.SecurityEnabled != 0));
                // The list has an entry per profile as well as the bare network — keep the strongest.
                if (!best.TryGetValue(ssid, out var had) || had.SignalPercent < net.SignalPercent) best[ssid] = net;
            }
            return best.Values.OrderByDescending(x => x.SignalPercent).ToList();
        }
        finally { WlanFreeMemory(list); }
    });

    /// <summary>The current link, or null when not connected.</summary>
    public static Connection? Connected() => Session<Connection?>(null, (h, id) =>
    {
        // Not connected → the query itself fails (ERROR_INVALID_STATE).
        if (WlanQueryInterface(h, ref id, OpcodeCurrentConnection, IntPtr.Zero, out _, out var data, out _) != 0) return null;
        try
        {
            var a = Marshal.PtrToStructure<WLAN_CONNECTION_ATTRIBUTES>(data);
            return a.State == StateConnected ? new Connection(SsidText(a.Ssid), a.ProfileName ?? "") : null;
        }
        finally { WlanFreeMemory(data); }
    });

    /// <summary>Names of the saved profiles, in Windows' preference order.</summary>
    public static List<string> Profiles() => Session(new List<string>(), (h, id) =>
    {
        var names = new List<string>();
        if (WlanGetProfileList(h, ref id, IntPtr.Zero, out var list) != 0) return names;
        try
        {
            var n = Marshal.ReadInt32(list);
            var size = Marshal.SizeOf<WLAN_PROFILE_INFO>();
            for (var i = 0; i < n; i++)
                names.Add(Marshal.PtrToStructure<WLAN_PROFILE_INFO>(list + 8 + i * size).ProfileName ?? "");
        }
        finally { WlanFreeMemory(list); }
        return names;
    });

    /// <summary>A profile's XML with the key in plain text (as far as Windows allows), so it can be put back exactly.</summary>
    public static string? ProfileXmlOf(string profile) => Session<string?>(null, (h, id) =>
    {
        var flags = ProfileGetPlaintextKey;
        if (WlanGetProfile(h, ref id, profile, IntPtr.Zero, out var xml, ref flags, out _) != 0) return null;
        try { return Marshal.PtrToStringUni(xml); }
        finally { WlanFreeMemory(xml); }
    });

    /// <summary>
    /// Write a profile named after <paramref name="ssid"/> (OPEN, WPA = WPA2-PSK/AES, SAE = WPA3) and connect with it.
    /// Only starts the connection — the caller watches <see cref="Connected"/>.
    /// </summary>
    public static string Connect(string ssid, string security, string? password, bool hidden) => Session(NoAdapter, (h, id) =>
    {
        var xml = ProfileXml(ssid, security, password, hidden);
        var rc = WlanSetProfile(h, ref id, 0, xml, null, true, IntPtr.Zero, out var reason);
        if (rc != 0) return $"error: WlanSetProfile {rc} (reason {reason})";
        rc = ConnectProfile(h, id, ssid);
        return rc == 0 ? $"connecting to {ssid}" : $"error: WlanConnect {rc}";
    });

    /// <summary>Put a profile saved with <see cref="ProfileXmlOf"/> back (overwrites the one of that name).</summary>
    public static void RestoreProfile(string xml) =>
        Session(0u, (h, id) => WlanSetProfile(h, ref id, 0, xml, null, true, IntPtr.Zero, out _));

    /// <summary>Delete a saved profile; false when there was none (or it could not be deleted).</summary>
    public static bool DeleteProfile(string ssid) =>
        Session(false, (h, id) => WlanDeleteProfile(h, ref id, ssid, IntPtr.Zero) == 0);

    /// <summary>Connect with an existing profile (the way back after a failed <see cref="Connect"/>).</summary>
    public static void ConnectExisting(string profile) => Session(0u, (h, id) => ConnectProfile(h, id, profile));

    // ---- helpers ----

    /// <summary>Open a client handle, take the first interface and run <paramref name="work"/>; <paramref name="none"/>
    /// when there is no service, no interface or no wlanapi.</summary>
    private static T Session<T>(T none, Func<IntPtr, Guid, T> work)
    {
        try
        {
            if (WlanOpenHandle(2, IntPtr.Zero, out _, out var h) != 0) return none;
            try
            {
                if (WlanEnumInterfaces(h, IntPtr.Zero, out var list) != 0) return none;
                Guid id;
                try
                {
                    if (Marshal.ReadInt32(list) == 0) return none;
                    id = Marshal.PtrToStructure<Guid>(list + 8); // first WLAN_INTERFACE_INFO starts with its GUID
                }
                finally { WlanFreeMemory(list); }
                return work(h, id);
            }
            finally { WlanCloseHandle(h, IntPtr.Zero); }
        }
        catch (DllNotFoundException) { return none; }
        catch (EntryPointNotFoundException) { return none; }
    }

    private static uint ConnectProfile(IntPtr h, Guid id, string profile)
    {
        var p = new WLAN_CONNECTION_PARAMETERS { Mode = ConnectionModeProfile, Profile = profile, BssType = BssInfrastructure };
        return WlanConnect(h, ref id, ref p, IntPtr.Zero);
    }

    private static string SsidText(DOT11_SSID s) =>
        s.Bytes is null ? "" : Encoding.UTF8.GetString(s.Bytes, 0, (int)Math.Min(s.Length, 32u));

    /// <summary>DOT11_AUTH_ALGORITHM → the dashboard's security words.</summary>
    private static string SecurityOf(int auth, bool encrypted) => auth switch
    {
        1 => encrypted ? "WPA" : "OPEN",                    // 80211_OPEN; encrypted means WEP — still needs a key
        10 => "OPEN",                                       // OWE (enhanced open)
        4 or 7 => "WPA",                                    // WPA_PSK, RSNA_PSK (WPA2)
        9 => "SAE",                                         // WPA3_SAE
        3 or 6 or 8 or 11 => "EAP",                         // WPA, RSNA, WPA3 (ENT_192), WPA3_ENT
        _ => encrypted ? "WPA" : "OPEN",                    // shared key (WEP), vendor values
    };

    private static string ProfileXml(string ssid, string security, string? password, bool hidden)
    {
        var name = SecurityElement.Escape(ssid);
        var hex = Convert.ToHexString(Encoding.UTF8.GetBytes(ssid));
        var (auth, enc) = security switch { "OPEN" => ("open", "none"), "SAE" => ("WPA3SAE", "AES"), _ => ("WPA2PSK", "AES") };
        var key = auth == "open" ? "" :
            $"<sharedKey><keyType>passPhrase</keyType><protected>false</protected><keyMaterial>{SecurityElement.Escape(password ?? "")}</keyMaterial></sharedKey>";
        return "<?xml version=\"1.0\"?>"
             + "<WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\">"
             + $"<name>{name}</name>"
             + $"<SSIDConfig><SSID><hex>{hex}</hex><name>{name}</name></SSID><nonBroadcast>{(hidden ? "true" : "false")}</nonBroadcast></SSIDConfig>"
             + "<connectionType>ESS</connectionType><connectionMode>auto</connectionMode>"
             + $"<MSM><security><authEncryption><authentication>{auth}</authentication><encryption>{enc}</encryption><useOneX>false</useOneX></authEncryption>{key}</security></MSM>"
             + "</WLANProfile>";
    }

    // ---- native ----

    private const int OpcodeRadioState = 4, OpcodeCurrentConnection = 7;  // WLAN_INTF_OPCODE
    private const int RadioStateOn = 1, RadioStateOff = 2;                // DOT11_RADIO_STATE
    private const int StateConnected = 1;                                 // wlan_interface_state_connected
    private const int ConnectionModeProfile = 0, BssInfrastructure = 1;
    private const uint ProfileGetPlaintextKey = 4;
    private static readonly int PhyStateSize = Marshal.SizeOf<WLAN_PHY_RADIO_STATE>();

    [StructLayout(LayoutKind.Sequential)]
    private struct DOT11_SSID
    {
        public uint Length;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] Bytes;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WLAN_PHY_RADIO_STATE
    {
        public uint PhyIndex;
        public int Software, Hardware;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WLAN_AVAILABLE_NETWORK // 628 bytes
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string ProfileName;
        public DOT11_SSID Ssid;
        public int BssType;
        public uint NumberOfBssids;
        public int Connectable;
        public uint NotConnectableReason;
        public uint NumberOfPhyTypes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public int[] PhyTypes;
        public int MorePhyTypes;
        public uint SignalQuality;
        public int SecurityEnabled;
        public int AuthAlgorithm;
        public int CipherAlgorithm;
        public uint Flags;
        public uint Reserved;
    }

    /// <summary>Only the head of WLAN_CONNECTION_ATTRIBUTES — the rest (BSSID, rates, security) is not read.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WLAN_CONNECTION_ATTRIBUTES
    {
        public int State;
        public int Mode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string ProfileName;
        public DOT11_SSID Ssid;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WLAN_PROFILE_INFO // 516 bytes
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string ProfileName;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WLAN_CONNECTION_PARAMETERS // 40 bytes on x64: the pointers sit 8-aligned
    {
        public int Mode;
        [MarshalAs(UnmanagedType.LPWStr)] public string Profile;
        public IntPtr Ssid;
        public IntPtr DesiredBssidList;
        public int BssType;
        public uint Flags;
    }

    [DllImport("wlanapi.dll")]
    private static extern uint WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr handle);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanCloseHandle(IntPtr handle, IntPtr reserved);

    [DllImport("wlanapi.dll")]
    private static extern void WlanFreeMemory(IntPtr memory);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanEnumInterfaces(IntPtr handle, IntPtr reserved, out IntPtr list);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanQueryInterface(IntPtr handle, ref Guid iface, int opcode, IntPtr reserved,
        out uint dataSize, out IntPtr data, out int valueType);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanSetInterface(IntPtr handle, ref Guid iface, int opcode, uint dataSize, IntPtr data, IntPtr reserved);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanScan(IntPtr handle, ref Guid iface, IntPtr ssid, IntPtr ieData, IntPtr reserved);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanGetAvailableNetworkList(IntPtr handle, ref Guid iface, uint flags, IntPtr reserved, out IntPtr list);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanGetProfileList(IntPtr handle, ref Guid iface, IntPtr reserved, out IntPtr list);

    [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)]
    private static extern uint WlanGetProfile(IntPtr handle, ref Guid iface, string profile, IntPtr reserved,
        out IntPtr xml, ref uint flags, out uint grantedAccess);

    [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)]
    private static extern uint WlanSetProfile(IntPtr handle, ref Guid iface, uint flags, string xml, string? security,
        [MarshalAs(UnmanagedType.Bool)] bool overwrite, IntPtr reserved, out uint reasonCode);

    [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)]
    private static extern uint WlanDeleteProfile(IntPtr handle, ref Guid iface, string profile, IntPtr reserved);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanConnect(IntPtr handle, ref Guid iface, ref WLAN_CONNECTION_PARAMETERS parameters, IntPtr reserved);
}
