/*
 * Runs MicSender end to end on loopback. Devices writes one-second WAV tones into a fresh
 * temporary folder and points DRAVEVEL_MIC_DIR at it, and MicSender opens a file named there as
 * its capture device. A UdpClient bound to a free loopback port receives the packets and checks
 * them as the station would: the trailing 16-byte HMAC-SHA256 tag, the source byte, the big-endian
 * sequence number and the encoded voice between them. Other tests cover level events and gain
 * changes, muting, Stop, and falling back to the default device or reporting failure.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using DraveVel.App;
using DraveVel.Shared;

namespace DraveVel.Tests;

/// <summary>MicSender over the audio stand-in, whose devices are the WAV files these tests write.</summary>
[Collection("app data")]
public class MicTests
{
    /// <summary>
    /// A fixed 32-byte key given to the sender, so each test can recompute the packet tags itself.
    /// </summary>
    private static readonly byte[] Key = Enumerable.Range(0, 32).Select(i => (byte)(255 - i)).ToArray();

    /// <summary>A folder of capture devices: a tone of the given amplitude as 44.1 kHz stereo 16-bit.</summary>
    internal static string Devices(params string[] names)
    {
        // A fresh folder on every call keeps tests from seeing each other's devices. The
        // environment variable set at the end is process-wide, so the most recent call decides
        // which folder MicSender reads.
        var dir = Path.Combine(Path.GetTempPath(), "mics-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        foreach (var name in names)
        {
            // 44100 frames of 4 bytes each (two 16-bit channels) make one second of audio, 176,400
            // bytes.
            var pcm = new byte[44100 * 4];
            for (var i = 0; i < 44100; i++)
            {
                // A 300 Hz sine at half of full scale, written the same to the left and right
                // channels.
                var v = (short)(Math.Sin(2 * Math.PI * 300 * i / 44100) * 0.5 * short.MaxValue);
                BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4), v);
                BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4 + 2), v);
            }
            using var w = new BinaryWriter(File.Create(Path.Combine(dir, name + ".wav")));
            // A 44-byte RIFF/WAVE header: the RIFF size is 36 plus the data bytes, the fmt chunk
            // is 16 bytes, then come format 1 (PCM), 2 channels, 44100 Hz, a byte rate of 176400,
            // a block align of 4 and 16 bits.
            w.Write("RIFF".ToCharArray()); w.Write(36 + pcm.Length); w.Write("WAVEfmt ".ToCharArray());
            w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(44100); w.Write(44100 * 4); w.Write((short)4); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(pcm.Length); w.Write(pcm);
        }
        Environment.SetEnvironmentVariable("DRAVEVEL_MIC_DIR", dir);
        return dir;
    }

    private static List<byte[]> Receive(UdpClient station, int count)
    {
        var packets = new List<byte[]>();
        // Each packet gets at most 3 s. If the sender goes quiet, Receive throws and the test
        // fails instead of hanging.
        station.Client.ReceiveTimeout = 3000;
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (packets.Count < count) packets.Add(station.Receive(ref from));
        return packets;
    }

    /// <summary>
    /// The sequence number is read from bytes 5 to 8, after the 4-byte magic and the source byte.
    /// </summary>
    private static uint Sequence(byte[] packet) => BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(5));

    [Fact]
    public void A_sender_sends_sealed_packets_that_check_and_decode_at_the_station()
    {
        Devices("Headset");
        using var station = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var mic = new MicSender();
        mic.Start("Headset.wav", 100, (IPEndPoint)station.Client.LocalEndPoint!, Key);

        var packets = Receive(station, 10);
        Assert.True(mic.IsSending);
        var decoder = new VoiceDecoder();
        var pcm = new short[MicProtocol.FrameSamples];
        using var hmac = new HMACSHA256(Key);
        for (var i = 0; i < packets.Count; i++)
        {
            var p = packets[i];
            // The tag is the first 16 bytes of HMAC-SHA256 computed over every byte before it.
            Assert.Equal(hmac.ComputeHash(p, 0, p.Length - 16).Take(16), p.Skip(p.Length - 16));
            Assert.Equal(MicProtocol.SourcePcApp, p[4]);
            if (i > 0) Assert.Equal(Sequence(packets[i - 1]) + 1, Sequence(p));
            // The payload length is the total length minus 9 header bytes minus 16 tag bytes.
            Assert.Equal(MicProtocol.FrameSamples, decoder.Decode(p.AsSpan(9, p.Length - 25), pcm));
        }
        // pcm holds only the last decoded frame. A peak above 5000 shows that the half-scale tone
        // survived encoding.
        Assert.True(pcm.Max(s => Math.Abs((int)s)) > 5000, "the tone comes through");
    }

    [Fact]
    public void Level_comes_every_five_frames_and_follows_a_gain_change_while_running()
    {
        Devices("Headset");
        using var station = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var mic = new MicSender();
        var levels = new List<float>();
        mic.Level += l => { lock (levels) levels.Add(l); };
        mic.Start("Headset.wav", 100, (IPEndPoint)station.Client.LocalEndPoint!, Key);

        Receive(station, 20);
        // The gain is changed while the sender runs. The first level, near 0.5, matches the
        // half-scale tone, and the last, near 0.05, shows the new gain reached later frames.
        mic.Gain = 0.1f;
        Receive(station, 20);
        mic.Stop();
        var frames = 40;
        // Starts from the 40 frames already received and drains any still in flight after Stop.
        // With 43 frames, for example, 7 or 8 levels are accepted.
        for (Thread.Sleep(100); station.Available > 0; frames++) Receive(station, 1);
        lock (levels)
        {
            Assert.InRange(levels.Count, frames / 5 - 1, frames / 5);
            Assert.InRange(levels[0], 0.45f, 0.55f);
            Assert.InRange(levels.Last(), 0.04f, 0.06f);
        }
    }

    [Fact]
    public void Muting_sends_nothing_but_keeps_counting_the_sequence()
    {
        Devices("Headset");
        using var station = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var mic = new MicSender();
        mic.Start("Headset.wav", 100, (IPEndPoint)station.Client.LocalEndPoint!, Key);

        var before = Receive(station, 3).Last();
        mic.Muted = true;
        // Packets queued before the mute took effect are drained first. Then 300 ms must pass with
        // nothing arriving.
        Thread.Sleep(300);
        while (station.Available > 0) before = Receive(station, 1)[0];
        Thread.Sleep(300);
        Assert.Equal(0, station.Available);
        mic.Muted = false;
        var after = Receive(station, 1)[0];

        // Frames captured while muted still use up sequence numbers. Over about 600 ms of 20 ms
        // frames the gap must therefore be at least 10.
        Assert.True(Sequence(after) - Sequence(before) >= 10, $"{Sequence(after) - Sequence(before)} frames apart");
    }

    [Fact]
    public void Stop_releases_the_capture_and_the_socket()
    {
        Devices("Headset");
        using var station = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var mic = new MicSender();
        mic.Start("Headset.wav", 100, (IPEndPoint)station.Client.LocalEndPoint!, Key);
        Receive(station, 2);

        mic.Stop();
        // Drains whatever was sent before Stop took effect, then waits again to show that nothing
        // follows.
        Thread.Sleep(100);
        while (station.Available > 0) Receive(station, 1);
        Thread.Sleep(200);

        Assert.False(mic.IsRunning);
        Assert.False(mic.IsSending);
        Assert.Equal(0, station.Available);
        mic.Stop(); // again: nothing left to release
    }

    [Fact]
    public void Start_falls_back_to_the_default_device_and_says_when_there_is_none_or_it_fails()
    {
        var dir = Devices("A Mic", "B Mic");
        // Devices names each file without its extension.
        Assert.Equal(["A Mic", "B Mic"], MicSender.Devices().Select(d => d.Name));
        using var mic = new MicSender();
        var levels = 0;
        mic.Level += _ => Interlocked.Increment(ref levels);
        // An unknown device id falls back to the default device. Levels arrive (polled for up to 1
        // s), but with no station endpoint IsSending stays false.
        mic.Start("unplugged.wav", 100);
        for (var i = 0; i < 50 && levels == 0; i++) Thread.Sleep(20);
        Assert.True(levels > 0, "the default device runs");
        Assert.False(mic.IsSending);

        string? failed = null;
        mic.Failed += m => failed = m;
        // Overwriting B Mic with text that is not WAV makes capture fail after Start. The failure
        // is reported through the Failed event, not thrown.
        File.WriteAllText(Path.Combine(dir, "B Mic.wav"), "not a wav");
        mic.Start("B Mic.wav", 100);
        for (var i = 0; i < 50 && failed is null; i++) Thread.Sleep(20);
        Assert.StartsWith("ไมค์หยุดทำงาน: ", failed);

        // An empty device folder makes Start throw InvalidOperationException with a message for
        // the user.
        Devices();
        Assert.Empty(MicSender.Devices());
        Assert.Equal("ไม่พบไมค์ในเครื่องนี้ เสียบไมค์/หูฟังแล้วลองใหม่", Assert.Throws<InvalidOperationException>(() => mic.Start("A Mic.wav", 100)).Message);
    }
}
