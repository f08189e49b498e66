namespace DraveVel.Shared;

/// <param name="IsUri"><see cref="FileName"/> เป็น URI (เช่น fivem://) — ให้ระบบเปิดเอง</param>
public sealed record GameLaunchPlan(string FileName, string? Arguments, string? WorkingDirectory, bool IsUri);
