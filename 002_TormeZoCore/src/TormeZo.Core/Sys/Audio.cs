using NAudio.CoreAudioApi;

namespace TormeZo.Core.Sys;

/// <summary>
/// Volume and mute of the default playback device through Core Audio (NAudio.Wasapi).
/// The default render endpoint is machine-wide, so this works from the service as SYSTEM in
/// session 0. Every call opens the endpoint afresh: a device plugged in or switched later is used.
/// </summary>
public static class Audio
{
    /// <summary>The default playback device; Percent is 0–100.</summary>
    public sealed record State(string DeviceName, bool HasDevice, int Percent, bool Muted);

    private static readonly State NoDevice = new("", false, 0, false);

    /// <summary>The default playback device, or HasDevice false when there is none or Core Audio
    /// is unavailable. Never throws.</summary>
    public static State Read()
    {
        var state = NoDevice;
        try
        {
            With(d =>
            {
                var v = d.AudioEndpointVolume;
                state = new State(d.FriendlyName ?? "", true, ToPercent(v.MasterVolumeLevelScalar), v.Mute);
            });
        }
        catch { state = NoDevice; }   // device vanished between open and read
        return state;
    }

    /// <summary>Mutes or unmutes. False when there is no device (the caller falls back to the helper);
    /// a failure on an existing device throws.</summary>
    public static bool SetMute(bool muted) => With(d => d.AudioEndpointVolume.Mute = muted);

    /// <summary>Moves the volume by <paramref name="delta"/> percent, clamped to 0–100.
    /// False when there is no device; a failure on an existing device throws.</summary>
    public static bool Step(int delta) => With(d =>
    {
        var v = d.AudioEndpointVolume;
        v.MasterVolumeLevelScalar = Math.Clamp(ToPercent(v.MasterVolumeLevelScalar) + delta, 0, 100) / 100f;
    });

    /// <summary>Sets the volume to <paramref name="percent"/> (clamped to 0–100). Throws when
    /// there is no device or Core Audio refuses.</summary>
    public static void SetPercent(int percent)
    {
        if (!With(d => d.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(percent, 0, 100) / 100f))
            throw new InvalidOperationException("no audio playback device");
    }

    private static int ToPercent(float scalar) => (int)Math.Round(Math.Clamp(scalar, 0f, 1f) * 100);

    /// <summary>Runs <paramref name="use"/> on the default render endpoint. False, without running it,
    /// when Core Audio is unavailable (no COM, audio service stopped) or no endpoint exists.</summary>
    private static bool With(Action<MMDevice> use)
    {
        MMDeviceEnumerator? enumerator = null;
        MMDevice? device = null;
        try
        {
            try
            {
                enumerator = new MMDeviceEnumerator();
                device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            }
            catch { return false; }   // E_NOTFOUND when no playback device; COM missing off Windows
            use(device);
            return true;
        }
        finally
        {
            device?.Dispose();
            enumerator?.Dispose();
        }
    }
}
