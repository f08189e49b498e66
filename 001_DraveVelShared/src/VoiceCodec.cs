using Concentus;
using Concentus.Enums;

namespace DraveVel.Shared;

/// <summary>Encoder Opus 48k mono โหมดเสียงพูด — ตั้ง bitrate ได้ เปิด FEC ในแพ็กเกต</summary>
public sealed class VoiceEncoder
{
    private readonly IOpusEncoder _encoder;
    private readonly byte[] _out = new byte[MicProtocol.MaxOpusBytes];

    public VoiceEncoder(int bitrate = 32_000)
    {
        OpusCodecFactory.AttemptToUseNativeLibrary = false; // ใช้ตัว managed ของ Concentus เสมอ
        _encoder = OpusCodecFactory.CreateEncoder(MicProtocol.SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        _encoder.Bitrate = bitrate;
        _encoder.Complexity = 5; // ต่ำไว้เบาเครื่อง (สูงสุด 10)
        _encoder.UseInbandFEC = true;
        _encoder.PacketLossPercent = 5;
        _encoder.SignalType = OpusSignal.OPUS_SIGNAL_VOICE;
    }

    /// <summary>เข้ารหัสเฟรม 960 sample — span ชี้บัฟเฟอร์ภายใน ใช้ได้ถึงการเรียกครั้งถัดไป</summary>
    public ReadOnlySpan<byte> Encode(float[] frame)
    {
        var length = _encoder.Encode(frame, MicProtocol.FrameSamples, _out, _out.Length);
        return _out.AsSpan(0, length);
    }
}

/// <summary>Decoder Opus 48k mono</summary>
public sealed class VoiceDecoder
{
    private readonly IOpusDecoder _decoder;

    public VoiceDecoder()
    {
        OpusCodecFactory.AttemptToUseNativeLibrary = false;
        _decoder = OpusCodecFactory.CreateDecoder(MicProtocol.SampleRate, 1);
    }

    /// <returns>จำนวน sample ต่อ channel ที่ถอดได้</returns>
    public int Decode(ReadOnlySpan<byte> opus, Span<short> pcm)
        => _decoder.Decode(opus, pcm, MicProtocol.FrameSamples, false);
}
