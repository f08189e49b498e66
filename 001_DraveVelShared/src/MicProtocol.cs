using System.Buffers.Binary;
using System.Security.Cryptography;

namespace DraveVel.Shared;

/// <summary>
/// ค่าคงที่และคีย์ของโปรโตคอลไมค์ — เสียง Opus 48 kHz mono เฟรมละ 20 ms, คีย์ 32 ไบต์ (base64)
/// </summary>
public static class MicProtocol
{
    public const int Port = 48200;
    public const int SampleRate = 48000;
    public const int FrameSamples = 960; // 20 ms ต่อแพ็กเกต
    public const int MaxOpusBytes = 400;
    public const int KeyBytes = 32;

    // แหล่งเสียง
    public const byte SourcePcApp = 0;
    public const byte SourcePhone = 1;

    private static ReadOnlySpan<byte> Magic => "ZBM1"u8;
    private const int HeaderBytes = 9;
    private const int TagBytes = 16;

    /// <summary>
    /// แพ็กเกตเสียง: magic(4) source(1) sequence(4) opus(N) tag(16)
    /// tag = HMAC-SHA256 ของส่วนหน้า ตัดเหลือ 16 ไบต์ (แบบเดียวกับ FocusProtocol)
    /// </summary>
    public static byte[] Seal(ReadOnlySpan<byte> key, byte source, uint sequence, ReadOnlySpan<byte> opus)
    {
        if (opus.Length > MaxOpusBytes)
            throw new ArgumentException($"Opus payload of {opus.Length} bytes is over {MaxOpusBytes}", nameof(opus));

        var p = new byte[HeaderBytes + opus.Length + TagBytes];
        Magic.CopyTo(p);
        p[4] = source;
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(5), sequence);
        opus.CopyTo(p.AsSpan(HeaderBytes));
        Span<byte> mac = stackalloc byte[32];
        HMACSHA256.HashData(key, p.AsSpan(0, p.Length - TagBytes), mac);
        mac[..TagBytes].CopyTo(p.AsSpan(p.Length - TagBytes));
        return p;
    }

    /// <summary>รหัส base64 → คีย์ 32 ไบต์ หรือ null ถ้าว่าง/ผิดรูป/ยาวไม่ตรง</summary>
    public static byte[]? ParseKey(string? base64)
    {
        if (string.IsNullOrEmpty(base64)) return null;
        try
        {
            var key = Convert.FromBase64String(base64);
            return key.Length == KeyBytes ? key : null;
        }
        catch (FormatException) { return null; }
    }
}
