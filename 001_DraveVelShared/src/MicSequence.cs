namespace DraveVel.Shared;

/// <summary>ตรวจลำดับแพ็กเกตแบบ serial number (RFC 1982) — แพ็กเกตแรกรับเสมอ</summary>
public sealed class MicSequence
{
    public const int MaxConcealedFrames = 5;
    private uint? _last;

    /// <returns>
    /// -1 ซ้ำหรือเก่ากว่าที่เคยรับ — ทิ้ง
    ///  0 ตามลำดับพอดี หรือกระโดดเกิน <see cref="MaxConcealedFrames"/>
    ///  N>0 หายไป N เฟรมก่อนหน้านี้
    /// </returns>
    public int Accept(uint sequence)
    {
        if (_last is not { } last)
        {
            _last = sequence;
            return 0;
        }

        var delta = sequence - last;
        if (delta == 0 || delta > int.MaxValue) return -1;

        _last = sequence;
        return delta - 1 <= MaxConcealedFrames ? (int)delta - 1 : 0;
    }
}
