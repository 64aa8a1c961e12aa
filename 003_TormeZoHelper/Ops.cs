using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using TormeZo.Core.Ipc;

namespace TormeZo.Helper;

/// <summary>
/// The ops the service asks for, one <see cref="HelperProtocol.Response"/> each. Runs on the pipe
/// thread; window work is sent to the UI thread through <paramref name="ui"/>.
/// </summary>
internal sealed class Ops(SynchronizationContext ui)
{
    private readonly List<BlockWindow> _blocks = [];   // UI thread only

    public HelperProtocol.Response Handle(string line)
    {
        HelperProtocol.Request? req;
        try { req = JsonSerializer.Deserialize<HelperProtocol.Request>(line); }
        catch (JsonException e) { return Fail("bad request: " + e.Message); }
        if (req is null) return Fail("bad request: null");

        var a = req.Args;
        try
        {
            return req.Op switch
            {
                "volume" => Volume(a),
                "rotate" => Rotate(a),
                "displays" => Displays(),
                "block_on" => BlockOn(a),
                "block_off" => BlockOff(),
                "press" => Press(a),
                "input_text" => InputText(a),
                "screenshot" => Screenshot(a),
                _ => Fail("unknown op " + req.Op),
            };
        }
        catch (Exception e) { return Fail($"{req.Op}: {e.Message}"); }
    }

    private static HelperProtocol.Response Ok(string text) => new() { Ok = true, Text = text };
    private static HelperProtocol.Response Fail(string error) => new() { Ok = false, Error = error };
    private static HelperProtocol.Response Done(string? error, string text) => error is null ? Ok(text) : Fail(error);

    // ── keyboard ──

    private static HelperProtocol.Response Volume(Dictionary<string, string>? a) =>
        OpArgs.Volume(a, out var vk, out var what) is { } err ? Fail(err) : Done(Tap(vk), what);

    private static HelperProtocol.Response Press(Dictionary<string, string>? a) =>
        OpArgs.Key(a, out var vk) is { } err ? Fail(err) : Done(Tap(vk), "pressed " + a!["key"].Trim().ToLowerInvariant());

    private static HelperProtocol.Response InputText(Dictionary<string, string>? a)
    {
        if (OpArgs.Require(a, "text", out var text) is { } err) return Fail(err);
        if (text.Length == 0) return Ok("typed 0 characters");
        // One SendInput for the whole text, so the user's own keys cannot land in the middle of it.
        var inputs = new Native.INPUT[text.Length * 2];
        for (var i = 0; i < text.Length; i++)
        {
            inputs[2 * i] = Key(0, text[i], Native.KEYEVENTF_UNICODE);
            inputs[2 * i + 1] = Key(0, text[i], Native.KEYEVENTF_UNICODE | Native.KEYEVENTF_KEYUP);
        }
        return Done(Send(inputs), $"typed {text.Length} characters");
    }

    private static string? Tap(ushort vk)
    {
        var ext = OpArgs.IsExtended(vk) ? Native.KEYEVENTF_EXTENDEDKEY : 0;
        return Send([Key(vk, 0, ext), Key(vk, 0, ext | Native.KEYEVENTF_KEYUP)]);
    }

    private static Native.INPUT Key(ushort vk, ushort scan, uint flags) => new()
    {
        type = Native.INPUT_KEYBOARD,
        u = new Native.InputUnion { ki = new Native.KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } },
    };

    private static string? Send(Native.INPUT[] inputs)
    {
        var sent = Native.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Native.INPUT>());
        // Fewer than asked: input is blocked (UIPI) or another desktop (UAC, lock screen) has the keyboard.
        return sent == inputs.Length ? null
            : $"SendInput took {sent} of {inputs.Length} events (error {Marshal.GetLastWin32Error()})";
    }

    // ── displays ──

    private static IEnumerable<Native.DISPLAY_DEVICE> AttachedDisplays()
    {
        var d = Native.NewDisplayDevice();
        for (uint i = 0; Native.EnumDisplayDevices(null, i, ref d, 0); i++, d = Native.NewDisplayDevice())
            if ((d.StateFlags & Native.DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) != 0) yield return d;
    }

    private static bool IsPrimary(Native.DISPLAY_DEVICE d) => (d.StateFlags & Native.DISPLAY_DEVICE_PRIMARY_DEVICE) != 0;

    private static HelperProtocol.Response Rotate(Dictionary<string, string>? a)
    {
        if (OpArgs.Rotation(a, out var dmdo, out var all) is { } err) return Fail(err);
        List<string> done = [], failed = [];
        var staged = false;
        foreach (var d in AttachedDisplays().Where(d => all || IsPrimary(d)))
        {
            var dm = Native.NewDevMode();
            if (!Native.EnumDisplaySettings(d.DeviceName, Native.ENUM_CURRENT_SETTINGS, ref dm)) { failed.Add(d.DeviceName + " (no current mode)"); continue; }
            if (dm.dmDisplayOrientation == dmdo) { done.Add(d.DeviceName); continue; }
            if (OpArgs.SwapsAxes(dm.dmDisplayOrientation, dmdo)) (dm.dmPelsWidth, dm.dmPelsHeight) = (dm.dmPelsHeight, dm.dmPelsWidth);
            dm.dmDisplayOrientation = dmdo;
            dm.dmFields = Native.DM_DISPLAYORIENTATION | Native.DM_PELSWIDTH | Native.DM_PELSHEIGHT;
            // Staged, then applied all at once below: the desktop is laid out once, not per display.
            var r = Native.ChangeDisplaySettingsEx(d.DeviceName, ref dm, IntPtr.Zero,
                Native.CDS_UPDATEREGISTRY | Native.CDS_NORESET, IntPtr.Zero);
            if (r == Native.DISP_CHANGE_SUCCESSFUL) { done.Add(d.DeviceName); staged = true; }
            else failed.Add($"{d.DeviceName} (code {r})");
        }
        var restart = false;
        if (staged)
        {
            var r = Native.ChangeDisplaySettingsEx(null, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero);
            restart = r == Native.DISP_CHANGE_RESTART;
            if (!restart && r != Native.DISP_CHANGE_SUCCESSFUL) return Fail($"applying the rotation failed (code {r})");
        }
        if (done.Count == 0 && failed.Count == 0) return Fail("no display attached");
        var text = $"rotated to {dmdo * 90}°{(restart ? " after a restart" : "")}: {(done.Count > 0 ? string.Join(", ", done) : "none")}";
        return failed.Count == 0 ? Ok(text) : Fail(text + "; failed: " + string.Join(", ", failed));
    }

    private static HelperProtocol.Response Displays()
    {
        var screens = new List<Dictionary<string, object?>>();
        foreach (var d in AttachedDisplays())
        {
            var dm = Native.NewDevMode();
            Native.EnumDisplaySettings(d.DeviceName, Native.ENUM_CURRENT_SETTINGS, ref dm);
            var (model, serial) = MonitorEdid(d.DeviceName);
            screens.Add(new()
            {
                ["name"] = d.DeviceName, ["model"] = model, ["serial"] = serial,
                ["width"] = dm.dmPelsWidth, ["height"] = dm.dmPelsHeight, ["refresh"] = dm.dmDisplayFrequency,
                ["orientation"] = dm.dmDisplayOrientation * 90, ["primary"] = IsPrimary(d),
            });
        }
        return Ok(JsonSerializer.Serialize(screens));
    }

    private static (string? Model, string? Serial) MonitorEdid(string adapter)
    {
        // The monitor under the adapter, by interface name: it carries the instance id that the
        // monitor's registry key is filed under (the plain DeviceID does not).
        var mon = Native.NewDisplayDevice();
        if (!Native.EnumDisplayDevices(adapter, 0, ref mon, Native.EDD_GET_DEVICE_INTERFACE_NAME)) return (null, null);
        if (OpArgs.EdidKeyPath(mon.DeviceID) is not { } path) return (null, null);
        using var key = Registry.LocalMachine.OpenSubKey(path);
        return OpArgs.ParseEdid(key?.GetValue("EDID") as byte[]);
    }

    // ── block screen ──

    private HelperProtocol.Response BlockOn(Dictionary<string, string>? a)
    {
        if (OpArgs.Require(a, "text", out var text) is { } err) return Fail(err);
        var updated = false;
        ui.Send(_ =>
        {
            var screens = Screen.AllScreens;
            updated = _blocks.Count == screens.Length && _blocks.Zip(screens).All(p => p.First.ScreenBounds == p.Second.Bounds);
            if (updated) { foreach (var w in _blocks) w.SetText(text); return; }
            // Screens changed (rotated, plugged, unplugged) since the windows were laid: lay them anew.
            CloseBlocks();
            foreach (var s in screens) { var w = new BlockWindow(s, text); _blocks.Add(w); w.Show(); }
        }, null);
        return Ok(updated ? "block text updated" : $"blocked {_blocks.Count} screen(s)");
    }

    private HelperProtocol.Response BlockOff()
    {
        var n = 0;
        ui.Send(_ => { n = _blocks.Count; CloseBlocks(); }, null);
        return Ok(n == 0 ? "not blocked" : $"unblocked {n} screen(s)");
    }

    private void CloseBlocks()
    {
        foreach (var w in _blocks) w.CloseForGood();
        _blocks.Clear();
    }

    // ── screenshot ──

    private static HelperProtocol.Response Screenshot(Dictionary<string, string>? a)
    {
        if (OpArgs.MaxWidth(a, out var maxWidth) is { } err) return Fail(err);
        var b = Screen.PrimaryScreen?.Bounds ?? throw new InvalidOperationException("no primary screen");
        using var shot = new Bitmap(b.Width, b.Height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);

        var (w, h) = OpArgs.ScaledSize(b.Width, b.Height, maxWidth);
        using var small = w == b.Width ? null : new Bitmap(w, h, PixelFormat.Format24bppRgb);
        if (small is not null)
        {
            using var g = Graphics.FromImage(small);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(shot, 0, 0, w, h);
        }

        var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var quality = new EncoderParameters(1);
        quality.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 70L);
        using var ms = new MemoryStream();
        (small ?? shot).Save(ms, jpeg, quality);
        return Ok(Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length));
    }
}
