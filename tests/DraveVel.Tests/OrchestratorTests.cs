/*
 * Tests SessionOrchestrator's tunnel step against a named-pipe service run by the test and a
 * TestServer for the API. A second class tests how stream settings chosen in the settings window
 * reach Moonlight's command line. TunnelTests check that a missing service is reported before any
 * config is fetched, and that a session's config is fetched and brought up only once.
 * StreamSettingsTests save choices through the dialog and read back the arguments that a script
 * named Moonlight.exe writes to a file.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using DraveVel.App;
using DraveVel.App.Api;
using DraveVel.App.UI;

namespace DraveVel.Tests;

public class TunnelTests
{
    /// <summary>
    /// Only the id varies between sessions, so two calls with the same id count as one session.
    /// </summary>
    private static Session Session(int id) =>
        new(id, "active", "กำลังเล่น", new SessionPc("PC-01", "VIP", "127.0.0.1", 47989), "10.8.0.2", null, 0, 0, 60, 3600, false);

    /// <summary>A stand-in for the local service: answers each request line with what reply gives.</summary>
    /// <remarks>The next instance is made before the last one closes, so no client meets a closing pipe.</remarks>
    private static Task Serve(string name, int requests, Func<string, string> reply) => Task.Run(() =>
    {
        // MaxAllowedServerInstances lets several instances share the name. That is what allows the
        // next instance to be created while the current one is still open.
        NamedPipeServerStream Listen() => new(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
        var next = Listen();
        for (var i = 0; i < requests; i++)
        {
            using var pipe = next;
            // Each connection carries one request line and one reply. The using then disposes that
            // pipe.
            pipe.WaitForConnection();
            if (i + 1 < requests) next = Listen();
            var reader = new StreamReader(pipe, Encoding.UTF8);
            // UTF8Encoding(false) writes no byte-order mark, so the client's first byte is the
            // reply itself. AutoFlush sends the line at once.
            var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
            writer.WriteLine(reply(reader.ReadLine()!));
        }
    });

    [Fact]
    public async Task No_service_is_told_to_the_player_before_any_config_is_fetched()
    {
        using var server = new TestServer((_, _) => (200, "{}"));
        var orchestrator = new SessionOrchestrator(new ApiClient(server.Url) { Token = "t" },
            new ServicePipeClient("dravevel-none-" + Guid.NewGuid().ToString("N")), new MoonlightLauncher(new AppSettings()));

        // Nothing serves this unique pipe name, so the service cannot be reached.
        var error = await Assert.ThrowsAsync<ApiException>(() => orchestrator.EnsureTunnelAsync(Session(1), default));

        Assert.Contains("บริการ ZB Cloud Cafe ในเครื่องไม่ทำงาน", error.Message);
        // No API request was made: the config is fetched only after the service answers.
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task The_service_brings_up_the_issued_config_once_per_session_and_its_refusal_is_shown()
    {
        var name = "dravevel-test-" + Guid.NewGuid().ToString("N");
        var state = "down";
        var lines = new List<string>();
        // Five requests are expected: status and up for session 1, status alone for the repeat,
        // then status and up for session 2. A config containing "broken" gets an invalid_config
        // error back.
        var service = Serve(name, 5, line =>
        {
            lines.Add(line);
            if (line.Contains("\"up\"") && line.Contains("broken")) return "{\"ok\":false,\"error\":\"invalid_config: no [Interface]\"}";
            if (line.Contains("\"up\"")) state = "up";
            return $"{{\"ok\":true,\"state\":\"{state}\"}}";
        });
        var config = "[Interface]\nPrivateKey=abc";
        // The handler reads config each time a request arrives, so reassigning it later changes
        // what session 2 receives. Newlines are escaped as \n to keep the JSON valid.
        using var server = new TestServer((_, _) => (200, $"{{\"tunnel_name\":\"zb\",\"config\":\"{config.Replace("\n", "\\n")}\"}}"));
        var orchestrator = new SessionOrchestrator(new ApiClient(server.Url) { Token = "t" },
            new ServicePipeClient(name), new MoonlightLauncher(new AppSettings()));

        await orchestrator.EnsureTunnelAsync(Session(1), default); // status, up
        await orchestrator.EnsureTunnelAsync(Session(1), default); // status: already up for this session
        config = "broken";
        var error = await Assert.ThrowsAsync<ApiException>(() => orchestrator.EnsureTunnelAsync(Session(2), default)); // status, up
        // Awaiting the service ensures all five requests were served before lines is read.
        await service;

        Assert.Equal("ไฟล์ตั้งค่าการเชื่อมต่อไม่ถูกต้อง กรุณาติดต่อร้าน", error.Message);
        Assert.Equal(2, server.Requests.Count(r => r == "GET /api/app/session/wireguard"));
        // lines[1] is the first up request and must carry the config as fetched, newline still
        // escaped.
        Assert.Contains("[Interface]\\nPrivateKey=abc", lines[1]);
        Assert.Equal(["status", "up", "status", "status", "up"], lines.Select(l => l.Contains("\"up\"") ? "up" : "status"));
    }
}

[Collection("app data")]
public class StreamSettingsTests
{
    [Fact]
    public void Settings_chosen_in_the_window_reach_Moonlights_stream_arguments() => Ui.Run(() =>
    {
        var source = Path.Combine(Path.GetTempPath(), "moonlight-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(source);
        var exe = Path.Combine(source, "Moonlight.exe");
        // The script writes each argument on its own line into args.txt beside itself. chmod and
        // the sh shebang mean this test needs a Unix-like system.
        File.WriteAllText(exe, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{exe}\"")!.WaitForExit();
        // With two devices, saving index 1 proves the chosen device is kept rather than the first.
        MicTests.Devices("Desk Mic", "USB Mic");
        // Deleting the settings file makes the dialog open on its defaults.
        File.Delete(AppSettings.StreamSettingsPath);
        using var shop = new FakeShop();
        using var form = shop.SignedIn();

        List<string>? devices = null;
        using (Ui.OnDialog<Form>(d =>
        {
            if (!d.Text.Contains("ตั้งค่า")) return;
            // The selects are taken by position: index 0 is the resolution and index 4 is the
            // microphone.
            var selects = Ui.All(d).OfType<DarkSelect>().ToList();
            devices = selects[4].Items.Select(i => i.ToString()!).ToList();
            selects[0].SelectedIndex = 0;                 // 1280 × 720
            selects[4].SelectedIndex = 1;                 // USB Mic
            Ui.All(d).OfType<DarkSlider>().First().Value = 35; // Mbps
            Ui.All(d).OfType<PillButton>().First(b => b.Text == "บันทึก").PerformClick();
        }))
            Ui.Menu(form, "ตั้งค่าภาพและไมค์");
        Assert.Equal(["Desk Mic", "USB Mic"], devices);
        // The saved id is the file name with its extension, while the list showed names without
        // one.
        Assert.Equal("USB Mic.wav", StreamSettings.Load(AppSettings.StreamSettingsPath).MicDeviceId);

        new MoonlightLauncher(new AppSettings { MoonlightPath = exe, StreamApp = "Desktop" }).StartStream("127.0.0.1");
        // args.txt is read from the data folder's moonlight directory, so the script that runs is
        // a copy placed there, not the file in source.
        var args = Path.Combine(AppSettings.DataDir, "moonlight", "args.txt");
        // Waits for more than three lines, since the file can be seen before it is fully written.
        Ui.WaitUntil(() => File.Exists(args) && File.ReadAllLines(args).Length > 3, "Moonlight's arguments");
        // A slider value of 35 becomes --bitrate 35000.
        Assert.Equal(["stream", "127.0.0.1", "Desktop", "--resolution", "1280x720", "--fps", "60", "--bitrate", "35000",
            "--display-mode", "fullscreen", "--video-codec", "auto"], File.ReadAllLines(args));

        // A broken file gives the defaults again.
        File.WriteAllText(AppSettings.StreamSettingsPath, "{ not json");
        Assert.Equal("1920x1080", StreamSettings.Load(AppSettings.StreamSettingsPath).Resolution);
    });
}
