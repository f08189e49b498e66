using System.Text.RegularExpressions;

namespace DraveVel.Shared;

/// <summary>
/// วิธี "เปิดเกม" จาก Launch Target ที่แอดมินใส่ — โมดูลนี้ไม่แตะระบบ แค่ตีความข้อความ
/// รับได้ทั้ง path ของไฟล์ที่เปิด หรือ URI เช่น fivem://
/// </summary>
public static class GameLaunch
{
    /// <summary>สคีมา URI ของ Launch Target (ตัวพิมพ์เล็ก) — ไม่มี → null คือเป็น path</summary>
    public static string? UriScheme(string target)
    {
        var m = UriPattern.Match(target.Trim());
        return m.Success ? m.Groups["scheme"].Value.ToLowerInvariant() : null;
    }

    public static GameLaunchPlan Plan(string target, string? arguments, string? workingDir,
        Func<string, string> expand, Func<string, string>? resolve = null)
    {
        target = target.Trim();
        var args = string.IsNullOrWhiteSpace(arguments) ? null : arguments.Trim();

        if (UriScheme(target) is not null)
            // แบบ URI — ส่งให้ระบบเปิดเอง
            return new(target, args, null, true);

        var file = expand(target.Trim('"'));
        if (resolve is not null && file.Contains('*')) // path ที่มี * แทนโฟลเดอร์เวอร์ชัน
            file = resolve(file);

        var dir = string.IsNullOrWhiteSpace(workingDir)
            ? Path.GetDirectoryName(file) // ไม่ระบุ: โฟลเดอร์เดียวกับไฟล์
            : expand(workingDir.Trim().Trim('"'));
        return new(file, args, string.IsNullOrEmpty(dir) ? null : dir, false);
    }

    /// <summary>
    /// path ที่มีส่วน <c>*</c> ส่วนเดียวกลาง path = โฟลเดอร์เวอร์ชัน — เลือกโฟลเดอร์ที่แก้ไขล่าสุดที่มีส่วนท้ายอยู่จริง
    /// ไม่เข้าเงื่อนไข (มี <c>..</c> หรือ <c>?</c>) หรือหาไม่เจอ → คืน path เดิม
    /// </summary>
    public static string ResolveVersionFolder(string path, Func<string, IEnumerable<(string Path, DateTime Modified)>> folders, Func<string, bool> exists)
    {
        var parts = path.Split('\\');
        var star = Array.IndexOf(parts, "*");
        if (star <= 0 || star == parts.Length - 1 || parts.Count(p => p.Contains('*')) != 1
            || parts.Any(p => p == ".." || p.Contains('?')))
            return path; // ไม่ใช่ path แบบเวอร์ชัน

        var parent = string.Join('\\', parts[..star]);
        var tail = string.Join('\\', parts[(star + 1)..]);
        var versions = folders(parent).OrderByDescending(f => f.Modified);
        foreach (var (folder, _) in versions)
        {
            var candidate = Path.Combine(folder, tail);
            if (exists(candidate))
                return candidate;
        }
        return path; // ไม่เจอ — คืน path เดิม
    }

    private static readonly Regex UriPattern = new(@"^(?<scheme>[a-zA-Z][a-zA-Z0-9+.\-]{1,40})://", RegexOptions.CultureInvariant);
}
