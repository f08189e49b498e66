/*
 * Unit tests for the shared library's pure helpers. GameLaunch plans a launch target, FiveMConfig
 * edits and places CitizenFX.ini, and FocusProtocol builds keyed ask and answer messages. The
 * microphone path covers MicFramer, VoiceEncoder and VoiceDecoder, MicProtocol sealing and key
 * parsing, and MicSequence ordering. None of these tests use the network or app data, so no
 * collection is set, and GameLaunch's disk lookups are passed in as functions.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using DraveVel.Shared;

namespace DraveVel.Tests;

public class GameLaunchTests
{
    [Fact]
    public void A_path_target_expands_and_defaults_its_folder_to_the_files()
    {
        // Outer spaces and quotes are trimmed, the expander replaces %GAMES%, and with no working
        // directory given the file's own folder is used.
        var plan = GameLaunch.Plan(" \"%GAMES%/gta/GTA5.exe\" ", "  -windowed ", null, s => s.Replace("%GAMES%", "/opt/games"));

        // The final false marks this as a file path, not a URI.
        Assert.Equal(new GameLaunchPlan("/opt/games/gta/GTA5.exe", "-windowed", "/opt/games/gta", false), plan);
    }

    [Fact]
    public void A_uri_target_is_handed_to_the_system_as_it_is()
    {
        // The expander throws, so the test proves URI targets are never expanded. Arguments of
        // only spaces become null, and the given folder is dropped.
        var plan = GameLaunch.Plan("fivem://connect/play.example", " ", "/ignored", _ => throw new InvalidOperationException());

        // The scheme is returned lower-cased, and a drive-letter path yields no scheme.
        Assert.Equal("fivem", GameLaunch.UriScheme("FiveM://x"));
        Assert.Null(GameLaunch.UriScheme(@"C:\Games\x.exe"));
        Assert.Equal(new GameLaunchPlan("fivem://connect/play.example", null, null, true), plan);
    }

    [Fact]
    public void A_star_folder_resolves_to_the_newest_version_that_has_the_file()
    {
        // The newest folder, v3, lacks the file, so the resolver must pick v2, the newest folder
        // that has it.
        var newest = (@"C:\Riot\v3", new DateTime(2026, 3, 1));
        var older = (@"C:\Riot\v2", new DateTime(2026, 2, 1));
        var oldest = (@"C:\Riot\v1", new DateTime(2026, 1, 1));
        var has = new HashSet<string> { Path.Combine(older.Item1, @"bin\game.exe"), Path.Combine(oldest.Item1, @"bin\game.exe") };
        string Resolve(string p) => GameLaunch.ResolveVersionFolder(p,
            parent => parent == @"C:\Riot" ? [oldest, newest, older] : [], has.Contains);

        // A working directory that is given is kept, not replaced by the resolved folder.
        var plan = GameLaunch.Plan(@"C:\Riot\*\bin\game.exe", null, @"C:\Work", s => s, Resolve);

        Assert.Equal(Path.Combine(older.Item1, @"bin\game.exe"), plan.FileName);
        Assert.Equal(@"C:\Work", plan.WorkingDirectory);
        // Not a version path, or nothing found: the path stays as given.
        Assert.Equal(@"C:\Riot\..\*\game.exe", Resolve(@"C:\Riot\..\*\game.exe"));
        Assert.Equal(@"C:\Riot\*\none.exe", Resolve(@"C:\Riot\*\none.exe"));
    }
}

public class FiveMConfigTests
{
    [Fact]
    public void The_game_path_replaces_an_existing_line_and_drops_repeats()
    {
        // Keys match without regard to case or leading spaces, so " ivpath" counts as a repeat and
        // is dropped. The output uses CRLF and ends with one.
        var ini = FiveMConfig.WithGamePath("[Game]\nIVPath=/old\nUpdateChannel=production\n ivpath=/older\n", "/games/GTAV");

        Assert.Equal("[Game]\r\nIVPath=/games/GTAV\r\nUpdateChannel=production\r\n", ini);
    }

    [Fact]
    public void The_game_path_goes_under_Game_or_a_new_Game_section()
    {
        // The path is inserted right after an existing [Game] header, before B=2. With no [Game]
        // section, a new one goes at the start.
        Assert.Equal("[Other]\r\nA=1\r\n[Game]\r\nIVPath=/g\r\nB=2\r\n", FiveMConfig.WithGamePath("[Other]\r\nA=1\r\n[Game]\r\nB=2", "/g"));
        Assert.Equal("[Game]\r\nIVPath=/g\r\n[Other]\r\nA=1\r\n", FiveMConfig.WithGamePath("[Other]\nA=1\n", "/g"));
    }

    [Fact]
    public void Only_rooted_plain_paths_are_accepted()
    {
        // Rejected: a three-character path, a relative path, paths with a newline or '=' that
        // would add or break an ini line, and one of 501 characters.
        Assert.True(FiveMConfig.IsValidGamePath("/games/GTAV"));
        Assert.False(FiveMConfig.IsValidGamePath("/gt"));
        Assert.False(FiveMConfig.IsValidGamePath("games/GTAV"));
        Assert.False(FiveMConfig.IsValidGamePath("/games/GTAV\nIVPath=/evil"));
        Assert.False(FiveMConfig.IsValidGamePath("/games/a=b"));
        Assert.False(FiveMConfig.IsValidGamePath("/" + new string('a', 500)));
    }

    [Fact]
    public void The_ini_sits_beside_the_launched_file_or_in_local_app_data()
    {
        // A URI launch has no folder, so the ini goes under the given local app data folder. A
        // path launch puts it in FiveM.app beside the executable and ignores that folder.
        var local = FiveMConfig.IniPath(new GameLaunchPlan("fivem://connect/x", null, null, true), "/home/p/.local/share");
        var beside = FiveMConfig.IniPath(new GameLaunchPlan("/games/FiveM/FiveM.exe", null, null, false), "/unused");

        Assert.Equal(Path.Combine("/home/p/.local/share", "FiveM", "FiveM.app", "CitizenFX.ini"), local);
        Assert.Equal(Path.Combine("/games/FiveM", "FiveM.app", "CitizenFX.ini"), beside);
    }
}

public class FocusProtocolTests
{
    private static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

    [Fact]
    public void An_ask_is_opened_and_its_answer_read_back()
    {
        // The ask carries a 64-bit nonce, and opening it with the same key returns that nonce
        // exactly.
        var ask = FocusProtocol.Ask(Key, 0xDEADBEEF01);
        Assert.True(FocusProtocol.TryOpenAsk(Key, ask, out var nonce));
        Assert.Equal(0xDEADBEEF01UL, nonce);

        var answer = FocusProtocol.Answer(Key, nonce, FocusProtocol.SteppedOut);
        // The caller passes the nonce it expects, which binds the answer to its own ask.
        Assert.True(FocusProtocol.TryOpenAnswer(Key, answer, 0xDEADBEEF01, out var state));
        Assert.Equal(FocusProtocol.SteppedOut, state);
    }

    [Fact]
    public void A_wrong_key_a_wrong_nonce_or_a_changed_byte_is_refused()
    {
        // XOR with 0x55 changes every byte, giving a different key of the same length.
        var other = Key.Select(b => (byte)(b ^ 0x55)).ToArray();
        var ask = FocusProtocol.Ask(Key, 7);
        var answer = FocusProtocol.Answer(Key, 7, FocusProtocol.GameInFront);
        var tampered = (byte[])answer.Clone();
        // Putting another state value at byte 12 must make opening fail.
        tampered[12] = FocusProtocol.NotInGame;

        Assert.False(FocusProtocol.TryOpenAsk(other, ask, out _));
        // An answer must not open as an ask, so the two kinds cannot be swapped.
        Assert.False(FocusProtocol.TryOpenAsk(Key, answer, out _));
        Assert.False(FocusProtocol.TryOpenAnswer(other, answer, 7, out _));
        Assert.False(FocusProtocol.TryOpenAnswer(Key, answer, 8, out _));
        Assert.False(FocusProtocol.TryOpenAnswer(Key, tampered, 7, out _));
    }
}

public class MicPacketTests
{
    /// <summary>
    /// The key goes through ParseKey from base64, the same path a real key takes. The
    /// null-forgiving operator assumes parsing succeeds.
    /// </summary>
    private static readonly byte[] Key = MicProtocol.ParseKey(Convert.ToBase64String(Enumerable.Range(0, 32).Select(i => (byte)(i * 7)).ToArray()))!;

    /// <summary>A 440 Hz tone as 44.1 kHz stereo 16-bit PCM, the same on both channels.</summary>
    private static byte[] Tone(int samples, double amplitude)
    {
        var pcm = new byte[samples * 4];
        for (var i = 0; i < samples; i++)
        {
            var v = (short)(Math.Sin(2 * Math.PI * 440 * i / 44100) * amplitude * short.MaxValue);
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4), v);
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4 + 2), v);
        }
        return pcm;
    }

    [Fact]
    public void Pcm_is_framed_encoded_sealed_and_decodes_back_at_the_station()
    {
        // Input is 44.1 kHz stereo 16-bit integer samples, with a gain of 2.
        var framer = new MicFramer(44100, 2, 16, false) { Gain = 2f };
        var encoder = new VoiceEncoder();
        var packets = new List<byte[]>();
        var peaks = new List<float>();
        uint seq = 41;
        // Push calls back once for each complete frame. Each frame's peak is recorded, then the
        // frame is encoded and sealed with a sequence number starting at 41.
        framer.Push(Tone(44100 / 5, 0.25), frame =>
        {
            peaks.Add(MicFramer.Peak(frame));
            packets.Add(MicProtocol.Seal(Key, MicProtocol.SourcePcApp, seq++, encoder.Encode(frame)));
        });

        // 200 ms at 44.1 kHz becomes ten 20 ms frames at 48 kHz; a gain of 2 doubles the 0.25 tone.
        Assert.Equal(10, packets.Count);
        // The range allows for the resampling from 44.1 kHz to 48 kHz.
        Assert.InRange(peaks.Max(), 0.48f, 0.51f);

        var decoder = new VoiceDecoder();
        var pcm = new short[MicProtocol.FrameSamples];
        // Accept returns 0 for each packet that arrives in order, so sequence numbers 41 to 50
        // must show no gaps.
        var sequence = new MicSequence();
        foreach (var p in packets)
        {
            Assert.Equal("ZBM1", System.Text.Encoding.ASCII.GetString(p, 0, 4));
            Assert.Equal(MicProtocol.SourcePcApp, p[4]);
            Assert.Equal(0, sequence.Accept(BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(5))));
            using var hmac = new HMACSHA256(Key);
            var tag = hmac.ComputeHash(p, 0, p.Length - 16).Take(16);
            Assert.Equal(tag, p.Skip(p.Length - 16));
            // The payload sits between the 9-byte header and the 16-byte tag.
            Assert.Equal(MicProtocol.FrameSamples, decoder.Decode(p.AsSpan(9, p.Length - 9 - 16), pcm));
        }
        Assert.True(pcm.Max(s => Math.Abs((int)s)) > 3000, "the tone comes through the codec");
    }

    [Fact]
    public void Framer_mixes_channels_and_reads_24_bit_and_float_samples()
    {
        float[]? got = null;
        // One frame of stereo 24-bit samples at 48 kHz, 6 bytes per sample pair, so one Push
        // yields one frame.
        var pcm24 = new byte[MicProtocol.FrameSamples * 6];
        for (var i = 0; i < MicProtocol.FrameSamples; i++)
        {
            // Left at -0.5, right at 0: mixed to -0.25.
            pcm24[i * 6] = 0; pcm24[i * 6 + 1] = 0; pcm24[i * 6 + 2] = 0xC0;
        }
        new MicFramer(48000, 2, 24, false).Push(pcm24, f => got = (float[])f.Clone());
        Assert.All(got!, s => Assert.Equal(-0.25f, s, 4));

        // 0.75 times a gain of 2 is 1.5, which must come out clamped to 1.
        var pcmFloat = Enumerable.Repeat(BitConverter.GetBytes(0.75f), MicProtocol.FrameSamples).SelectMany(b => b).ToArray();
        new MicFramer(48000, 1, 32, true) { Gain = 2f }.Push(pcmFloat, f => got = (float[])f.Clone());
        Assert.All(got!, s => Assert.Equal(1f, s)); // clamped

        // 8-bit integer and 16-bit float formats are refused when the framer is constructed.
        Assert.Throws<NotSupportedException>(() => new MicFramer(48000, 1, 8, false));
        Assert.Throws<NotSupportedException>(() => new MicFramer(48000, 1, 16, true));
    }

    [Fact]
    public void Seal_refuses_an_oversized_payload_and_keys_must_be_32_bytes()
    {
        // The largest payload allowed seals to 9 header bytes, the payload, and a 16-byte tag. One
        // byte more throws.
        Assert.Throws<ArgumentException>(() => MicProtocol.Seal(Key, 0, 1, new byte[MicProtocol.MaxOpusBytes + 1]));
        Assert.Equal(9 + MicProtocol.MaxOpusBytes + 16, MicProtocol.Seal(Key, 0, 1, new byte[MicProtocol.MaxOpusBytes]).Length);
        // ParseKey returns null for a 16-byte key, for text that is not base64, and for null.
        Assert.Null(MicProtocol.ParseKey(Convert.ToBase64String(new byte[16])));
        Assert.Null(MicProtocol.ParseKey("not base64!"));
        Assert.Null(MicProtocol.ParseKey(null));
    }

    [Fact]
    public void Sequence_accepts_order_drops_repeats_and_counts_gaps()
    {
        var s = new MicSequence();
        Assert.Equal(0, s.Accept(uint.MaxValue)); // the first is always taken
        Assert.Equal(0, s.Accept(0));             // wraps around in order
        Assert.Equal(-1, s.Accept(0));            // repeat
        Assert.Equal(-1, s.Accept(uint.MaxValue)); // older
        Assert.Equal(3, s.Accept(4));             // 1, 2, 3 lost
        Assert.Equal(0, s.Accept(4 + MicSequence.MaxConcealedFrames + 2)); // too far to conceal
    }
}
