using TormeZo.Helper;

namespace TormeZo.Tests;

/// <summary>The helper's own logic that runs without a desktop: the op arguments and EDID.</summary>
public sealed class HelperTests
{
    [Fact]
    public void Op_arguments_are_checked()
    {
        Assert.Null(OpArgs.Rotation(new() { ["degrees"] = "270", ["all"] = "false" }, out var dmdo, out var all));
        Assert.Equal((3, false), (dmdo, all));
        Assert.Contains("'degrees'", OpArgs.Rotation(new() { ["degrees"] = "45" }, out _, out _));
        Assert.Equal("missing argument 'degrees'", OpArgs.Rotation(null, out _, out _));
        Assert.True(OpArgs.SwapsAxes(0, 1));
        Assert.Null(OpArgs.Key(new() { ["key"] = "F11" }, out var vk));
        Assert.Equal(0x7A, vk);
        Assert.Contains("unknown key", OpArgs.Key(new() { ["key"] = "ctrl" }, out _));
        Assert.Null(OpArgs.Volume(new() { ["action"] = "mute" }, out vk, out _));
        Assert.Equal(OpArgs.VkVolumeMute, vk);
        Assert.NotNull(OpArgs.Volume(new() { ["action"] = "loud" }, out _, out _));
        Assert.Equal((1280, 720), OpArgs.ScaledSize(1920, 1080, 1280));
    }

    [Fact]
    public void Edid_gives_model_and_serial()
    {
        var edid = new byte[128];
        void Descriptor(int at, byte tag, string text)
        {
            edid[at + 3] = tag;
            System.Text.Encoding.ASCII.GetBytes((text + "\n").PadRight(13)).CopyTo(edid, at + 5);
        }
        Descriptor(72, 0xFC, "LG ULTRA");
        Descriptor(90, 0xFF, "SN123");
        edid[12] = 7;
        Assert.Equal(("LG ULTRA", "SN123"), OpArgs.ParseEdid(edid));
        edid[93] = 0x10;   // the serial descriptor gone: the numeric serial stands in
        Assert.Equal(("LG ULTRA", "7"), OpArgs.ParseEdid(edid));
        Assert.Equal(@"SYSTEM\CurrentControlSet\Enum\DISPLAY\GSM5B7F\5&1a2b&0&UID4352\Device Parameters",
            OpArgs.EdidKeyPath(@"\\?\DISPLAY#GSM5B7F#5&1a2b&0&UID4352#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}"));
    }
}
