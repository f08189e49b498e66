namespace DraveVel.Shared;

/// <summary>
/// CitizenFX.ini ของ FiveM — โมดูลนี้ตีความ/แก้ข้อความไฟล์เท่านั้น ไม่แตะดิสก์
/// </summary>
public static class FiveMConfig
{
    /// <summary>
    /// ที่อยู่ CitizenFX.ini: โฟลเดอร์ FiveM.app ข้างไฟล์ที่เปิดก่อน
    /// ถ้าเป็น URI หรือไม่มีโฟลเดอร์ ใช้ %LOCALAPPDATA%\FiveM\FiveM.app
    /// </summary>
    public static string IniPath(GameLaunchPlan plan, string localAppData)
    {
        var exeDir = plan.IsUri ? null : Path.GetDirectoryName(plan.FileName);
        var appDir = !string.IsNullOrEmpty(exeDir)
            ? Path.Combine(exeDir, "FiveM.app")
            : Path.Combine(localAppData, "FiveM", "FiveM.app");
        return Path.Combine(appDir, "CitizenFX.ini");
    }

    /// <summary>path เกมที่ยอมรับ — ยาว 4–500 ตัว เป็น rooted path ไม่มีอักขระพิเศษ (ใส่ลงไฟล์ได้ทันที)</summary>
    public static bool IsValidGamePath(string path)
    {
        var len = path.Length;
        return len > 3 && len <= 500 && Path.IsPathRooted(path)
            && path.IndexOfAny(['\r', '\n', '=', '"', '\0']) < 0;
    }

    /// <summary>
    /// ใส่ IVPath ลงข้อความ config — มีบรรทัดอยู่แล้วแก้ค่าและทิ้งบรรทัดซ้ำ, ไม่มีแทรกหลัง [Game]
    /// หรือถ้าไม่มี [Game] เลยก็เพิ่ม [Game] กับ IVPath ไว้หัวไฟล์ บรรทัดอื่นคงไว้ตามเดิม
    /// </summary>
    public static string WithGamePath(string iniText, string gamePath)
    {
        static bool IsPathLine(string l) => l.TrimStart().StartsWith("IVPath=", StringComparison.OrdinalIgnoreCase);

        var lines = (iniText ?? "").Replace("\r\n", "\n").Split('\n').ToList();
        if (lines.Count > 0 && lines[^1] == "")
            lines.RemoveAt(lines.Count - 1); // ไฟล์ลงท้าย \n แล้ว split ทิ้งตัวเปล่าท้าย

        var path = "IVPath=" + gamePath;
        var at = lines.FindIndex(IsPathLine);
        if (at >= 0)
        {
            lines[at] = path;
            for (var i = lines.Count - 1; i > at; i--)
                if (IsPathLine(lines[i])) lines.RemoveAt(i);
        }
        else
        {
            var game = lines.FindIndex(l => l.Trim().Equals("[Game]", StringComparison.OrdinalIgnoreCase));
            if (game >= 0) lines.Insert(game + 1, path);
            else lines.InsertRange(0, ["[Game]", path]);
        }
        return string.Join("\r\n", lines) + "\r\n";
    }
}
