using System.IO;
using System.Runtime.CompilerServices;

namespace DraveVel.Tests;

internal static class TestData
{
    /// <summary>
    /// The app keeps its files under LocalApplicationData; tests get a folder of their own
    /// (XDG_DATA_HOME is where Mono puts LocalApplicationData).
    /// </summary>
    [ModuleInitializer]
    internal static void UseOwnDataFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dravevel-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", dir);
    }
}
