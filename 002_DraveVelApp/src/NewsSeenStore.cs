/*
 * Keeps up to 50 strings in a JSON file under the user data folder, newest first, and hands them
 * out as a set. A failed read gives an empty list and a failed write is ignored, so a damaged or
 * locked file only loses the record.
 */
using System.IO;
using System.Text.Json;

namespace DraveVel.App;

/// <summary>รายการที่เคยแจ้งแล้ว</summary>
public static class NewsSeenStore
{
    public static HashSet<string> Load()
    {
        var set = new HashSet<string>();
        foreach (var v in LoadList())
            set.Add(v);
        return set;
    }
    public static void Add(string version)
    {
        // Re-adding an existing value moves it to the front instead of duplicating it, and any
        // entries beyond the newest 50 are dropped.
        var list = LoadList().Where(v => v != version).Prepend(version).Take(Keep).ToList();
        try
        {
            File.WriteAllText(PathOnDisk, JsonSerializer.Serialize(list));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static List<string> LoadList()
    {
        try
        {
            return File.Exists(PathOnDisk)
                ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(PathOnDisk)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private const int Keep = 50;
    private static string PathOnDisk => Path.Combine(AppSettings.DataDir, "news-seen.json");
}
