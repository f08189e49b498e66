/*
 * Captures a microphone through WASAPI, cuts the audio into frames, and reports a peak level every
 * fifth frame. When a target and key are given, it also encodes each frame, seals it with a
 * sequence number and sends it over UDP. Start tears down any earlier capture and then builds all
 * per-session state; Stop releases that state, so one instance can be restarted with other
 * settings. Frames are handled in the capture's DataAvailable callback, while Muted and Gain can
 * be changed by the caller at any time.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Concentus;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using DraveVel.Shared;

namespace DraveVel.App;

public sealed class MicSender : IDisposable
{
    public sealed record Device(string Id, string Name);

    /// <summary>
    /// Each endpoint is disposed once its id and name have been copied; a COM failure gives an
    /// empty list rather than an exception.
    /// </summary>
    public static List<Device> Devices()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var list = new List<Device>();
            foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                using (d) list.Add(new Device(d.ID, d.FriendlyName));
            return list;
        }
        catch (COMException)
        {
            return [];
        }
    }

    public void Start(string deviceId, int gainPercent, IPEndPoint? target = null, byte[]? key = null)
    {
        Stop();

        MMDevice? device;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // An unknown, null or inactive id falls back to the default console capture device; an
            // error is thrown only when no such device exists either.
            device = TryGet(enumerator, deviceId);
            if (device is null)
            {
                if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console))
                    throw new InvalidOperationException("ไม่พบไมค์ในเครื่องนี้ เสียบไมค์/หูฟังแล้วลองใหม่");
                device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            }
        }
        catch (COMException)
        {
            throw new InvalidOperationException("เปิดระบบเสียงของ Windows ไม่ได้");
        }

        try
        {
            // Uses event-driven capture with a 20 ms buffer.
            var capture = new WasapiCapture(device, useEventSync: true, audioBufferMillisecondsLength: 20);
            _capture = capture;
            var wf = capture.WaveFormat;
            // Float samples are recognised either from the plain encoding or from the extensible
            // format's subtype.
            var isFloat = wf.Encoding == WaveFormatEncoding.IeeeFloat
                          || (wf is WaveFormatExtensible ex && ex.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);

            // Gain is given as a percentage: 150 becomes 1.5.
            _framer = new MicFramer(wf.SampleRate, wf.Channels, wf.BitsPerSample, isFloat) { Gain = gainPercent / 100f };
            _encoder = new VoiceEncoder(32000);
            _target = target;
            _key = key;
            // Seeding from the count of 20 ms steps since the Unix epoch makes each start begin
            // from a clock-derived number rather than zero; the cast keeps only the low 32 bits.
            _sequence = (uint)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 20);
            // Without a target no socket is made, and capture runs for level metering only, so
            // IsSending stays false.
            if (target is not null)
                _udp = new UdpClient(AddressFamily.InterNetwork);

            capture.DataAvailable += OnData;
            capture.RecordingStopped += (_, e) =>
            {
                // คนเลือกอุปกรณ์ผิด (เครื่องเก็บไม่ได้ เช่น speaker loopback) เห็นมันตายเงียบ ๆ ไม่ได้
                if (e.Exception is not null) Failed?.Invoke($"ไมค์หยุดทำงาน: {e.Exception.Message}");
            };
            capture.StartRecording();
        }
        catch (Exception ex) when (ex is COMException or NotSupportedException or ArgumentException)
        {
            // ArgumentException: NAudio ใส่ CoreAudio HRESULT ดิบ ๆ (ปลั๊กเสียบเปลี่ยนไม่ทัน) ไม่ใช่รูปแบบเสียง
            Stop();
            // Stop has already released whatever was set up before the failure, so the instance is
            // left fully stopped.
            throw new InvalidOperationException($"เปิดไมค์ไม่ได้: {ex.Message}");
        }
    }

    private static MMDevice? TryGet(MMDeviceEnumerator enumerator, string? id)
    {
        if (id is null) return null;
        try
        {
            var d = enumerator.GetDevice(id);
            // A device that is found but not active is disposed and treated as missing.
            if (d.State == DeviceState.Active) return d;
            d.Dispose();
        }
        catch (COMException) { }

        return null;
    }

    public float Gain
    {
        set
        {
            // Before Start or after Stop, setting Gain does nothing; the next Start sets the gain
            // from its gainPercent.
            if (_framer is not null)
                _framer.Gain = value;
        }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        _framer?.Push(e.Buffer.AsSpan(0, e.BytesRecorded), frame =>
        {
            // The reported level is the largest frame peak since the last report, so a single loud
            // frame among the five is not lost.
            _levelPeak = Math.Max(_levelPeak, MicFramer.Peak(frame));
            if (++_levelFrames == 5)
            {
                Level?.Invoke(_levelPeak);
                _levelPeak = 0;
                _levelFrames = 0;
            }

            if (_udp is null || _target is null || _key is null || _encoder is null)
                return;

            // The number is taken before the mute check so it keeps advancing while muted; the
            // first packet after unmuting skips the numbers of the frames not sent.
            var seq = _sequence++;
            if (Muted)
                return;

            // An encode or send error drops only that frame; ObjectDisposedException covers a
            // socket that Stop disposed while a frame was in flight.
            try
            {
                var payload = MicProtocol.Seal(_key, MicProtocol.SourcePcApp, seq, _encoder.Encode(frame));
                _udp.Send(payload, payload.Length, _target);
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException) { }
            catch (Exception ex) when (ex is OpusException or ArgumentException)
            {
                // ยิงทิ้ง ไม่ crash — เสียงขาดวูบเดียวยังดีกว่าแอปพัง
            }
        });
    }

    public void Stop()
    {
        var c = _capture;
        // Clearing the field first makes IsRunning false before teardown begins, and a second Stop
        // then finds nothing to stop.
        _capture = null;
        if (c is not null)
        {
            // Unsubscribing before StopRecording keeps any further buffers from reaching OnData.
            c.DataAvailable -= OnData;
            try { c.StopRecording(); } catch (COMException) { }
            c.Dispose();
        }

        _udp?.Dispose();
        _udp = null;
        _target = null;
        _key = null;
        _framer = null;
        _encoder = null;
    }

    private WasapiCapture? _capture;
    private UdpClient? _udp;
    private MicFramer? _framer;
    private VoiceEncoder? _encoder;
    private IPEndPoint? _target;
    private byte[]? _key;
    private uint _sequence;
    private float _levelPeak;
    private int _levelFrames;

    public event Action<float>? Level;

    /// <summary>ไมค์หลุดกลางเซสชัน (อุปกรณ์ถอด / ที่เก็บไม่ได้)</summary>
    public event Action<string>? Failed;

    /// <summary>
    /// Muted is not reset by Start or Stop.
    /// </summary>
    public bool Muted { get; set; }

    public bool IsRunning => _capture is not null;

    public bool IsSending => _capture is not null && _target is not null;

    public void Dispose() => Stop();
}
