/*
 * Holds the app's settings, read from appsettings.json beside the executable, with a built-in
 * default for any value the file leaves out. It also provides the per-user data folder that other
 * classes store their files in. Load falls back to all defaults when the file is absent or holds
 * invalid or null JSON.
 */
using System.IO;
using System.Text.Json;

namespace DraveVel.App;

public sealed class AppSettings
{
    public string ServerUrl { get; init; } = "http://localhost:8000";
    public string MoonlightPath { get; init; } = @"moonlight\Moonlight.exe";
    public string StreamApp { get; init; } = "Desktop";

    public bool LanTestMode { get; init; }

    public static string DataDir
    {
        get
        {
            // Reading DataDir also creates the folder, so callers can write into it straight away.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraveVel");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string StreamSettingsPath => Path.Combine(DataDir, "stream-settings.json");

    /// <summary>
    /// A relative path, such as the default, is resolved against the app's base directory rather
    /// than the current working directory.
    /// </summary>
    public string MoonlightFullPath => Path.IsPathRooted(MoonlightPath)
        ? MoonlightPath
        : Path.Combine(AppContext.BaseDirectory, MoonlightPath);

    public static AppSettings Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        try
        {
            if (File.Exists(path))
            {
                // Only a JsonException is absorbed here; an error while reading the file still
                // propagates to the caller.
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
            }
        }
        catch (JsonException)
        {
        }

        return new AppSettings();
    }
}
