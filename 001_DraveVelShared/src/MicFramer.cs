namespace DraveVel.Shared;

/// <summary>
/// PCM จากไมค์ (16/24/32 บิต หรือ float 32 อัตราใดก็ได้) → เฟรม 960 sample 48 kHz mono
/// ผสมทุกช่องเป็น mono, resample แบบ linear และปรับ gain ในตัว
/// </summary>
public sealed class MicFramer
{
    private readonly int _rate, _channels, _bits;
    private readonly bool _float;
    private readonly float[] _frame = new float[MicProtocol.FrameSamples];
    private int _filled;
    private double _pos;
    private float _previous;
    private readonly double _step;

    /// <summary>อัตราขยายเสียง (linear) — 1 = ไม่เปลี่ยน ผลลัพธ์ถูก clamp ไว้ที่ ±1</summary>
    public float Gain { get; set; } = 1f;

    public MicFramer(int sampleRate, int channels, int bitsPerSample, bool isFloat)
    {
        if (sampleRate <= 0 || channels <= 0 || bitsPerSample is not (16 or 24 or 32) || isFloat && bitsPerSample != 32)
            throw new NotSupportedException($"ไมค์รูปแบบนี้ยังไม่รองรับ ({sampleRate} Hz, {bitsPerSample} bit)");

        _rate = sampleRate;
        _channels = channels;
        _bits = bitsPerSample;
        _float = isFloat;
        _step = (double)sampleRate / MicProtocol.SampleRate;
    }

    /// <param name="data">PCM ดิบแบบ interleaved — เรียก onFrame ทุกครั้งที่ครบ 960 sample (บัฟเฟอร์เดิมถูกใช้ซ้ำ)</param>
    public void Push(ReadOnlySpan<byte> data, Action<float[]> onFrame)
    {
        var sampleBytes = _bits / 8;
        var stride = sampleBytes * _channels;
        for (var i = 0; i + stride <= data.Length; i += stride)
        {
            var sum = 0f;
            for (var c = 0; c < _channels; c++)
                sum += ReadSample(data.Slice(i + c * sampleBytes, sampleBytes));
            var raw = sum / _channels;

            if (_rate == MicProtocol.SampleRate)
            {
                Emit(raw, onFrame);
                continue;
            }

            // ไม่ใช่ 48k — resample แบบ linear พอสำหรับเสียงพูด
            for (; _pos < 1; _pos += _step)
                Emit(_previous + (raw - _previous) * (float)_pos, onFrame);
            _pos -= 1;
            _previous = raw;
        }
    }

    private void Emit(float sample, Action<float[]> onFrame)
    {
        _frame[_filled++] = Math.Clamp(sample * Gain, -1f, 1f);
        if (_filled != MicProtocol.FrameSamples) return;
        onFrame(_frame);
        _filled = 0;
    }

    private float ReadSample(ReadOnlySpan<byte> b) => (_float, _bits) switch
    {
        (true, _) => BitConverter.ToSingle(b), // float 32
        (_, 16) => BitConverter.ToInt16(b) / 32768f,
        (_, 24) => ((b[0] | (b[1] << 8) | ((sbyte)b[2] << 16)) / 8388608f), // 24 บิตมีเครื่องหมาย — sbyte ขยาย sign bit
        _ => BitConverter.ToInt32(b) / 2147483648f,
    };

    /// <summary>ระดับสูงสุด (ค่าสัมบูรณ์) ของ sample ในเฟรม</summary>
    public static float Peak(ReadOnlySpan<float> frame)
    {
        var peak = 0f;
        foreach (var s in frame) peak = Math.Max(peak, Math.Abs(s));
        return peak;
    }
}
