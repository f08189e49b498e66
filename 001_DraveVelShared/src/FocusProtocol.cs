using System.Buffers.Binary;
using System.Security.Cryptography;

namespace DraveVel.Shared;

/// <summary>
/// ถาม/ตอบสถานะเกมว่าอยู่เบื้องหน้าไหม
///
/// แพ็กเกตถาม: magic(4) nonce(8) tag(16) = 28
/// แพ็กเกตตอบ: magic(4) nonce(8) state(1) tag(16) = 29
/// tag = HMAC-SHA256 ของส่วนหน้า ตัดเหลือ 16 ไบต์
/// </summary>
public static class FocusProtocol
{
    private const int TagBytes = 16;

    public const int AskBytes = 28;
    public const int AnswerBytes = 29;

    public const byte NotInGame = 0; public const byte GameInFront = 1; public const byte SteppedOut = 2;

    private static ReadOnlySpan<byte> AskMagic => "ZBF1"u8;
    private static ReadOnlySpan<byte> AnswerMagic => "ZBF2"u8;

    /// <summary>เป็นแพ็กเกตถามไหม (ยังไม่ตรวจลายเซ็น)</summary>
    public static bool IsAsk(ReadOnlySpan<byte> packet)
        => packet.Length == AskBytes && packet[..4].SequenceEqual(AskMagic);

    public static byte[] Ask(ReadOnlySpan<byte> key, ulong nonce)
    {
        var p = new byte[AskBytes];
        AskMagic.CopyTo(p);
        BinaryPrimitives.WriteUInt64BigEndian(p.AsSpan(4), nonce);
        Sign(key, p);
        return p;
    }

    /// <summary>แกะแพ็กเกตถาม — false = ลายเซ็นผิดหรือไม่ใช่แพ็กเกตถาม</summary>
    public static bool TryOpenAsk(ReadOnlySpan<byte> key, ReadOnlySpan<byte> packet, out ulong nonce)
    {
        nonce = 0;
        if (!IsAsk(packet) || !Verify(key, packet)) return false;
        nonce = BinaryPrimitives.ReadUInt64BigEndian(packet[4..^TagBytes]);
        return true;
    }

    public static byte[] Answer(ReadOnlySpan<byte> key, ulong nonce, byte state)
    {
        var p = new byte[AnswerBytes];
        AnswerMagic.CopyTo(p);
        BinaryPrimitives.WriteUInt64BigEndian(p.AsSpan(4), nonce);
        p[12] = state;
        Sign(key, p);
        return p;
    }

    /// <summary>แกะแพ็กเกตตอบ — ต้องลายเซ็นถูกและ nonce ตรงกับที่ถามไป</summary>
    public static bool TryOpenAnswer(ReadOnlySpan<byte> key, ReadOnlySpan<byte> packet, ulong nonce, out byte state)
    {
        state = 0;
        if (packet.Length != AnswerBytes || !packet[..4].SequenceEqual(AnswerMagic)
            || !Verify(key, packet) || BinaryPrimitives.ReadUInt64BigEndian(packet[4..^TagBytes]) != nonce)
            return false;
        state = packet[12];
        return true;
    }

    private static void Sign(ReadOnlySpan<byte> key, Span<byte> packet)
    {
        Span<byte> mac = stackalloc byte[32];
        HMACSHA256.HashData(key, packet[..^TagBytes], mac);
        mac[..TagBytes].CopyTo(packet[^TagBytes..]);
    }

    private static bool Verify(ReadOnlySpan<byte> key, ReadOnlySpan<byte> packet)
    {
        if (key.Length < TagBytes) return false;
        Span<byte> mac = stackalloc byte[32];
        HMACSHA256.HashData(key, packet[..^TagBytes], mac);
        return CryptographicOperations.FixedTimeEquals(mac[..TagBytes], packet[^TagBytes..]);
    }
}
