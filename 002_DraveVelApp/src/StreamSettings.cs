using System.IO;
using System.Text.Json;

namespace DraveVel.App;

/// <summary>
/// The player's stream and mic choices, kept as JSON at AppSettings.StreamSettingsPath; any property
/// missing there keeps the default shown here.
/// </summary>
public sealed class StreamSettings
{
    /// <summary>Width x height, as Moonlight's --resolution takes it.</summary>
    public string Resolution { get; set; } = "1920x1080";
    public int Fps { get; set; } = 60;
    public int BitrateKbps { get; set; } = 20000;
    /// <summary>fullscreen, borderless or windowed.</summary>
    public string DisplayMode { get; set; } = "fullscreen";
    /// <summary>auto, H.264, HEVC or AV1.</summary>
    public string VideoCodec { get; set; } = "auto";

    public bool MicEnabled { get; set; }
    /// <summary>Null uses the default capture device.</summary>
    public string? MicDeviceId { get; set; }
    public int MicGainPercent { get; set; } = 100;

    /// <summary>The options of Moonlight's stream command that carry these choices.</summary>
    public string[] ToArguments() =>
    [
        "--resolution", Resolution,
        "--fps", Fps.ToString(),
        "--bitrate", BitrateKbps.ToString(),
        "--display-mode", DisplayMode,
        "--video-codec", VideoCodec,
    ];

    /// <summary>
    /// A missing or malformed file gives the defaults; only JsonException is swallowed, so read
    /// errors still propagate.
    /// </summary>
    public static StreamSettings Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<StreamSettings>(File.ReadAllText(path)) ?? new StreamSettings();
        }
        catch (JsonException)
        {
        }

        return new StreamSettings();
    }

    public void Save(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
