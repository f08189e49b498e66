// STAND-IN for the shop's PC: its station's mic receiver (see Program.cs).
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using DraveVel.Shared;

sealed class Station(UdpClient udp, HttpClient http, string host, string output, Action<string> log)
{
    private int? _session;
    private byte[]? _key;
    private MicSequence _sequence = new();
    private VoiceDecoder _decoder = new();
    private FileStream? _wav;
    private int _packets, _badTags, _lost, _repeated;
    private DateTime _keyAsked, _logged;

    public async Task RunAsync()
    {
        var pcm = new short[MicProtocol.FrameSamples];
        while (true)
        {
            var packet = (await udp.ReceiveAsync()).Buffer;
            if (!await CheckAsync(packet))
            {
                _badTags++;
            }
            else
            {
                _packets++;
                var order = _sequence.Accept(BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(5)));
                if (order < 0)
                {
                    _repeated++;
                }
                else
                {
                    _lost += order;
                    var samples = _decoder.Decode(packet.AsSpan(9, packet.Length - 9 - 16), pcm);
                    Write(pcm.AsSpan(0, samples));
                }
            }
            if (DateTime.UtcNow - _logged > TimeSpan.FromSeconds(3)) Report();
        }
    }

    /// <summary>The tag checks under the session's key; the key is asked for again when it does not.</summary>
    private async Task<bool> CheckAsync(byte[] packet)
    {
        if (packet.Length < 9 + 16 || !packet.AsSpan(0, 4).SequenceEqual("ZBM1"u8)) return false;
        if (_key is not null && Verify(_key, packet)) return true;
        if (DateTime.UtcNow - _keyAsked < TimeSpan.FromSeconds(1)) return false;
        _keyAsked = DateTime.UtcNow;
        try
        {
            var pc = JsonDocument.Parse(await http.GetStringAsync($"/stub/pc?host={host}")).RootElement;
            var session = pc.GetProperty("session_id").ValueKind == JsonValueKind.Number ? pc.GetProperty("session_id").GetInt32() : (int?)null;
            if (session != _session) NewSession(session);
            _key = MicProtocol.ParseKey(pc.GetProperty("mic_key").GetString());
        }
        catch (HttpRequestException) { }
        return _key is not null && Verify(_key, packet);
    }

    private static bool Verify(byte[] key, byte[] packet)
    {
        var tag = HMACSHA256.HashData(key, packet.AsSpan(0, packet.Length - 16))[..16];
        return CryptographicOperations.FixedTimeEquals(tag, packet.AsSpan(packet.Length - 16));
    }

    private void NewSession(int? session)
    {
        if (_wav is not null) Report();
        _wav?.Dispose();
        _wav = null;
        (_session, _sequence, _decoder) = (session, new MicSequence(), new VoiceDecoder());
        (_packets, _badTags, _lost, _repeated) = (0, 0, 0, 0);
        if (session is null) return;
        var path = Path.Combine(output, $"station-mic-{session}.wav");
        _wav = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        _wav.Write(new byte[44]);
        log($"mic: session {session} heard into {path}");
    }

    /// <summary>Appends 48 kHz mono 16-bit samples and keeps the WAV header's sizes current.</summary>
    private void Write(ReadOnlySpan<short> samples)
    {
        if (_wav is null) return;
        var bytes = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++) BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), samples[i]);
        _wav.Write(bytes);
        var data = (int)_wav.Length - 44;
        var header = new byte[44];
        "RIFF"u8.CopyTo(header);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), 36 + data);
        "WAVEfmt "u8.CopyTo(header.AsSpan(8));
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(22), 1);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(24), MicProtocol.SampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(28), MicProtocol.SampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(32), 2);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(34), 16);
        "data"u8.CopyTo(header.AsSpan(36));
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(40), data);
        _wav.Position = 0;
        _wav.Write(header);
        _wav.Position = _wav.Length;
        _wav.Flush();
    }

    private void Report()
    {
        _logged = DateTime.UtcNow;
        if (_packets + _badTags > 0)
            log($"mic: session {_session}: packets {_packets}, bad tags {_badTags}, lost {_lost}, repeated {_repeated}");
    }
}
