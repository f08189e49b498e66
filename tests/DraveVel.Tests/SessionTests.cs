/*
 * Exercises the zone cards and a session's life through MainForm against FakeShop, and calls
 * SessionOrchestrator's play, leave-screen, quit and host-wait steps directly. PlayTests write a
 * shell script named Moonlight.exe that appends each call to calls.txt. When asked to pair, the
 * script either writes a Moonlight.ini holding a server certificate after three seconds or exits
 * with failure; any other call except quit sleeps 60 s like a running stream. A loopback
 * TcpListener gives the orchestrator a PC port that accepts connections. WaitForHostTests time how
 * long the orchestrator waits for a port that refuses every connection.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using DraveVel.App;
using DraveVel.App.Api;
using DraveVel.App.UI;
using DraveVel.Shared;

namespace DraveVel.Tests;

/// <summary>Zones, a session's start, watch and stop, through the main window.</summary>
[Collection("app data")]
public class ZonesAndSessionTests
{
    [Fact]
    public void Zone_cards_show_prices_availability_and_hardware() => Ui.Run(() =>
    {
        using var shop = new FakeShop();
        using var form = shop.SignedIn(lanTestMode: true);
        // The first discounted price shows that the cards have loaded.
        Ui.WaitUntil(() => Ui.Shows(form, "45 เครดิต/ชม."), "the zone cards");

        // The discounted rate, the normal price and the discount share one line: 45 against 60 is
        // -25%.
        Assert.True(Ui.Shows(form, "45 เครดิต/ชม.  (ปกติ 60)  -25%"));
        Assert.True(Ui.Shows(form, "ตอนนี้ช่วงพีค · 25 เครดิต/ชม."));
        Assert.True(Ui.Shows(form, "ว่าง 0/2 เครื่อง"));
        Assert.True(Ui.Shows(form, "GPU RTX 4080 · RAM 32 GB"));
        Assert.True(Ui.Shows(form, "เครื่องของคุณ: VIP-01"));
        var meter = Ui.All(form).OfType<PowerMeter>().Single();
        Assert.Equal((5, "แรงสุด"), (meter.Level, meter.Word));
        // Three ChipRow controls: one spec row for each of the two zones, plus VIP's row of
        // highlights.
        Assert.Equal(3, Ui.All(form).OfType<ChipRow>().Count()); // specs of both, highlights of VIP
    });

    /// <remarks>Each poll also updates the window's ScreenSwitchKey, disposed with the window.</remarks>
    [Fact]
    public void A_started_session_is_watched_until_stopped() => Ui.Run(() =>
    {
        using var shop = new FakeShop();
        using var form = shop.SignedIn(lanTestMode: true);
        // One start button per zone. The first zone is full, so its start must be refused with a
        // message; the last button then starts a session.
        Ui.WaitUntil(() => Ui.All(form).OfType<PillButton>().Count(b => b.Text == "เริ่มเล่น") == 2, "the start buttons");
        Ui.All(form).OfType<PillButton>().First(b => b.Text == "เริ่มเล่น").PerformClick();
        Ui.WaitUntil(() => Ui.Shows(form, "โซนนี้เครื่องเต็ม"), "the refusal of a full zone");

        Ui.All(form).OfType<PillButton>().Last(b => b.Text == "เริ่มเล่น").PerformClick();
        // The starting card shows the countdown, the PC and zone, the time played, the cost and
        // the remaining credit, all taken from the shop's session.
        Ui.WaitUntil(() => Ui.Shows(form, "กำลังเปิดเครื่อง · อีกประมาณ 9 วินาที"), "the starting session");
        Assert.True(Ui.Shows(form, "VIP-01 · โซน VIP"));
        Assert.True(Ui.Shows(form, "เวลาที่เล่น 01:02:05"));
        Assert.True(Ui.Shows(form, "ค่าเล่น 46.55 เครดิต · 45 เครดิต/ชม."));
        Assert.True(Ui.Shows(form, "เครดิตพอเล่นอีก 0 ชม. 5 นาที · เครดิตใกล้หมด"));
        // No Moonlight is installed, so the play step shows why it cannot run while the session
        // stays open.
        Ui.WaitUntil(() => Ui.Shows(form, "ไม่พบโปรแกรม Moonlight"), "play telling why it cannot run");

        // The status pill changes without any click, which shows that the window polls the
        // session.
        shop.SessionStatus = "active";
        Ui.WaitUntil(() => Ui.All(form).OfType<StatusPill>().Single().Text == "กำลังเล่น", "the polled active state");

        Ui.All(form).OfType<PillButton>().First(b => b.Text == "หยุดเล่น").PerformClick();
        // The stop summary shows the new balance, 1,234.5 minus 4 = 1,230.5, and the pill returns
        // to its ready text.
        Ui.WaitUntil(() => Ui.Shows(form, "จบการเล่น 12 นาที · 4 เครดิต · คงเหลือ 1,230.5 เครดิต"), "the stop summary");
        Assert.Equal("พร้อมเล่น", Ui.All(form).OfType<StatusPill>().Single().Text);
    });
}

/// <summary>Play, leave the screen and quit through SessionOrchestrator, with a Moonlight the test writes.</summary>
[Collection("app data")]
public class PlayTests
{
    /// <summary>
    /// The port comes from the listener. Id 5 is the session id that IsPaired is checked against
    /// below.
    /// </summary>
    private static Session Session(int port) =>
        new(5, "active", "กำลังเล่น", new SessionPc("PC-1", "VIP", "127.0.0.1", port), "10.66.0.2", 60, 0, 0, 45, 3600, false);

    /// <summary>A Moonlight that pairs after the PIN is sent (or refuses), streams and quits, logging its calls.</summary>
    private static string Moonlight(bool pairs)
    {
        var dir = Path.Combine(Path.GetTempPath(), "moonlight-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, "Moonlight.exe");
        // The pair branch sleeps 3 s before writing the ini, so the orchestrator must wait for
        // pairing to finish. exec sleep 60 keeps stream calls running like a live stream, while
        // quit returns at once.
        File.WriteAllText(exe, "#!/bin/sh\nd=\"$(dirname \"$0\")\"\necho \"$@\" >> \"$d/calls.txt\"\n" +
            (pairs ? "if [ \"$1\" = pair ]; then sleep 3; mkdir -p \"$d/Moonlight Game Streaming Project\"; printf '1\\\\srvcert=@ByteArray(ab)\\n' > \"$d/Moonlight Game Streaming Project/Moonlight.ini\"; fi\n"
                   : "if [ \"$1\" = pair ]; then exit 1; fi\n") +
            "if [ \"$1\" != quit ]; then exec sleep 60; fi\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{exe}\"")!.WaitForExit();
        return exe;
    }

    private static (SessionOrchestrator, List<string>, TestServer) Orchestrator(string moonlight)
    {
        // Every API call is answered 200 with "{}", and the requests are recorded for assertions.
        var server = new TestServer((_, body) => (200, "{}"));
        var lines = new List<string>();
        // No service listens on the pipe name "none". Progress messages are collected in lines.
        var orchestrator = new SessionOrchestrator(new ApiClient(server.Url) { Token = "t" }, new ServicePipeClient("none"),
            new MoonlightLauncher(new AppSettings { MoonlightPath = moonlight }), lanTestMode: true);
        orchestrator.Progress += lines.Add;
        return (orchestrator, lines, server);
    }

    [Fact]
    public async Task Play_pairs_with_the_submitted_PIN_streams_leaves_when_asked_and_quits()
    {
        var pc = new TcpListener(IPAddress.Loopback, 0);
        pc.Start();
        var (orchestrator, lines, server) = Orchestrator(Moonlight(pairs: true));
        using var _ = server;
        var session = Session(((IPEndPoint)pc.LocalEndpoint).Port);

        await orchestrator.PlayAsync(session, default);
        Assert.True(orchestrator.IsStreaming);
        Assert.Equal("พร้อมเล่น 🎮", lines.Last());
        // Pairing posts to the API's pair endpoint.
        Assert.Contains("POST /api/app/session/pair", server.Requests);
        var calls = Path.Combine(AppSettings.DataDir, "moonlight", "calls.txt");
        // Polls for up to 5 s until the stream call has been logged.
        for (var i = 0; i < 50 && !File.ReadAllText(calls).Contains("stream"); i++) await Task.Delay(100);
        Assert.Contains("stream 127.0.0.1 Desktop --resolution", File.ReadAllText(calls));

        // The runtime copy holds Moonlight beside portable.dat; the pairing is kept for this PC's session only.
        Assert.True(File.Exists(Path.Combine(AppSettings.DataDir, "moonlight", "portable.dat")));
        var launcher = new MoonlightLauncher(new AppSettings());
        // The pairing is recorded per address and session id: session 5 counts as paired, session
        // 6 does not.
        Assert.True(launcher.IsPaired("127.0.0.1", 5));
        Assert.False(launcher.IsPaired("127.0.0.1", 6));

        Assert.False(orchestrator.LeaveScreenIfAsked(session with { LeaveScreenSecondsAgo = 3600 })); // asked before this stream
        await Task.Delay(2100);
        // After 2.1 s of streaming, a request to leave made just now ends the stream and returns
        // true.
        Assert.True(orchestrator.LeaveScreenIfAsked(session with { LeaveScreenSecondsAgo = 0 }));
        Assert.False(orchestrator.IsStreaming);

        await orchestrator.QuitGameAsync("127.0.0.1");
        // Quitting runs Moonlight with quit and the PC's address.
        Assert.Contains("quit 127.0.0.1", File.ReadAllText(calls));
        pc.Stop();
    }

    [Fact]
    public async Task A_PIN_refused_twice_names_the_repair_button()
    {
        var pc = new TcpListener(IPAddress.Loopback, 0);
        pc.Start();
        var (orchestrator, lines, server) = Orchestrator(Moonlight(pairs: false));
        using var _ = server;

        var error = await Assert.ThrowsAsync<ApiException>(() => orchestrator.PlayAsync(Session(((IPEndPoint)pc.LocalEndpoint).Port), default));

        Assert.Contains("จับคู่ Moonlight ใหม่", error.Message);
        // The retry message shows that pairing was attempted twice before PlayAsync gave up.
        Assert.Contains("กำลังจับคู่กับเครื่องอีกครั้ง…", lines);
        Assert.False(orchestrator.IsStreaming);
        pc.Stop();
    }
}

public class WaitForHostTests
{
    [Fact]
    public async Task A_PC_that_never_answers_is_given_up_after_the_shortest_allowed_wait()
    {
        // Starting and then stopping a listener leaves a port that nothing listens on, so every
        // connection attempt is refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var orchestrator = new SessionOrchestrator(new ApiClient("http://127.0.0.1:1"), new ServicePipeClient("none"), new MoonlightLauncher(new AppSettings()), true);
        var session = new Session(1, "starting", "", new SessionPc("PC", "Z", "127.0.0.1", port), "", 5, 0, 0, 0, 0, false);
        // The stopwatch times the whole wait, so this test runs for at least a minute.
        var clock = System.Diagnostics.Stopwatch.StartNew();

        var error = await Assert.ThrowsAsync<ApiException>(() => orchestrator.WaitForHostAsync(session, default));

        Assert.Equal("เครื่องในร้านยังไม่ตอบสนอง กรุณาลองใหม่ หรือติดต่อร้าน", error.Message);
        Assert.InRange(clock.Elapsed.TotalSeconds, 60, 70); // a 5 s countdown still waits the 60 s minimum
    }
}
