using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace TormeZo.Helper;

/// <summary>
/// The pure half of the ops: argument checks, the key table, EDID parsing. No Windows calls and
/// no WinForms here, so this file can be compiled and tested on any OS.
/// Each check returns null when fine, or the error to answer with.
/// </summary>
internal static class OpArgs
{
    public const ushort VkVolumeMute = 0xAD, VkVolumeDown = 0xAE, VkVolumeUp = 0xAF;

    /// <summary>The named keys <c>press</c> accepts, to virtual-key codes.</summary>
    public static readonly IReadOnlyDictionary<string, ushort> Keys =
        new Dictionary<string, ushort>(StringComparer.OrdinalIgnoreCase)
        {
            ["enter"] = 0x0D, ["esc"] = 0x1B, ["tab"] = 0x09, ["space"] = 0x20, ["backspace"] = 0x08,
            ["up"] = 0x26, ["down"] = 0x28, ["left"] = 0x25, ["right"] = 0x27,
            ["home"] = 0x24, ["end"] = 0x23, ["f5"] = 0x74, ["f11"] = 0x7A,
        };

    /// <summary>Arrows, Home/End and the media keys: without the extended flag Windows may take
    /// them for the numeric keypad's keys.</summary>
    public static bool IsExtended(ushort vk) => vk is >= 0x21 and <= 0x28 or >= 0xAD and <= 0xAF;

    /// <summary>The value of <c>--token</c>, or null when it is missing.</summary>
    public static string? Token(string[] args)
    {
        var i = Array.IndexOf(args, "--token");
        return i >= 0 && i + 1 < args.Length && args[i + 1].Length > 0 ? args[i + 1] : null;
    }

    /// <summary>The argument <paramref name="name"/>; an error when it is missing.</summary>
    public static string? Require(Dictionary<string, string>? args, string name, out string value)
    {
        string? v = null;
        args?.TryGetValue(name, out v);     // a JSON null comes through as a null value
        value = v ?? "";
        return v is null ? $"missing argument '{name}'" : null;
    }

    public static string? Volume(Dictionary<string, string>? args, out ushort vk, out string what)
    {
        vk = 0; what = "";
        if (Require(args, "action", out var action) is { } err) return err;
        (vk, what) = action.ToLowerInvariant() switch
        {
            "up" => (VkVolumeUp, "volume up"),
            "down" => (VkVolumeDown, "volume down"),
            "mute" => (VkVolumeMute, "mute toggled"),
            _ => ((ushort)0, ""),
        };
        return vk == 0 ? $"invalid argument 'action': '{action}' (up, down or mute)" : null;
    }

    /// <summary><c>degrees</c> (0/90/180/270) as a DMDO_* value (0..3); <c>all</c> true unless "false".</summary>
    public static string? Rotation(Dictionary<string, string>? args, out int dmdo, out bool all)
    {
        dmdo = 0; all = true;
        if (Require(args, "degrees", out var degrees) is { } err) return err;
        if (!int.TryParse(degrees, NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) || d is not (0 or 90 or 180 or 270))
            return $"invalid argument 'degrees': '{degrees}' (0, 90, 180 or 270)";
        dmdo = d / 90;
        if (args!.TryGetValue("all", out var a) && a is not null && !bool.TryParse(a, out all))
            return $"invalid argument 'all': '{a}' (true or false)";
        return null;
    }

    /// <summary>Between portrait and landscape the mode's width and height trade places.</summary>
    public static bool SwapsAxes(int fromDmdo, int toDmdo) => (fromDmdo & 1) != (toDmdo & 1);

    public static string? Key(Dictionary<string, string>? args, out ushort vk)
    {
        vk = 0;
        if (Require(args, "key", out var key) is { } err) return err;
        return Keys.TryGetValue(key.Trim(), out vk) ? null
            : $"invalid argument 'key': unknown key '{key}' ({string.Join(", ", Keys.Keys)})";
    }

    /// <summary><c>max_width</c>: missing or empty means full size, else a positive integer.</summary>
    public static string? MaxWidth(Dictionary<string, string>? args, out int maxWidth)
    {
        maxWidth = 0;
        if (args is null || !args.TryGetValue("max_width", out var s) || string.IsNullOrWhiteSpace(s)) return null;
        return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out maxWidth) && maxWidth > 0 ? null
            : $"invalid argument 'max_width': '{s}' (a positive number of pixels)";
    }

    /// <summary>Scaled down to <paramref name="maxWidth"/> keeping the aspect; never scaled up.</summary>
    public static (int Width, int Height) ScaledSize(int width, int height, int maxWidth) =>
        maxWidth <= 0 || width <= maxWidth ? (width, height)
            : (maxWidth, Math.Max(1, (int)Math.Round((double)height * maxWidth / width)));

    /// <summary>
    /// The registry key holding a monitor's EDID, from its device interface name
    /// (<c>\\?\DISPLAY#GSM5B7F#5&amp;1a2b&amp;0&amp;UID4352#{e6f07b5f-...}</c> →
    /// <c>SYSTEM\CurrentControlSet\Enum\DISPLAY\GSM5B7F\5&amp;1a2b&amp;0&amp;UID4352\Device Parameters</c>).
    /// </summary>
    public static string? EdidKeyPath(string? interfaceName)
    {
        var parts = (interfaceName ?? "").Replace(@"\\?\", "").Split('#');
        if (parts.Length < 3 || !parts[0].Equals("DISPLAY", StringComparison.OrdinalIgnoreCase)
            || parts[1].Length == 0 || parts[2].Length == 0 || parts[1].Contains('\\') || parts[2].Contains('\\'))
            return null;
        return $@"SYSTEM\CurrentControlSet\Enum\DISPLAY\{parts[1]}\{parts[2]}\Device Parameters";
    }

    /// <summary>
    /// Model (descriptor tag 0xFC) and serial (tag 0xFF) from an EDID base block. The four 18-byte
    /// descriptors sit at 54, 72, 90, 108; a display descriptor starts 00 00 00 tag, its text is
    /// bytes 5..17, ended by 0x0A and padded with spaces. Without a 0xFF descriptor, the numeric
    /// serial at bytes 12..15 is used when it is not zero.
    /// </summary>
    public static (string? Model, string? Serial) ParseEdid(byte[]? edid)
    {
        if (edid is null || edid.Length < 128) return (null, null);
        string? model = null, serial = null;
        for (var o = 54; o <= 108; o += 18)
        {
            if (edid[o] != 0 || edid[o + 1] != 0 || edid[o + 2] != 0) continue;
            var text = Encoding.ASCII.GetString(edid, o + 5, 13).Split('\n')[0].Trim(' ', '\0', '\r');
            if (text.Length == 0) continue;
            if (edid[o + 3] == 0xFC) model ??= text;
            else if (edid[o + 3] == 0xFF) serial ??= text;
        }
        var number = BinaryPrimitives.ReadUInt32LittleEndian(edid.AsSpan(12, 4));
        if (serial is null && number != 0) serial = number.ToString(CultureInfo.InvariantCulture);
        return (model, serial);
    }
}
