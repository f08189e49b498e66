/*
 * Checks ApiClient, AppUpdater, TokenStore and NewsSeenStore against real sockets and files. Most
 * tests start a TestServer whose handler turns each request into a status and a body, then check
 * the messages, exceptions and results the client derives from them. The ApiClient tests cover
 * error text by status, refused connections, timeouts, device-code polling and image fetching,
 * including which calls never reach the server. The store tests write into AppSettings.DataDir and
 * check what survives a corrupt file.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using DraveVel.App;
using DraveVel.App.Api;

namespace DraveVel.Tests;

public class ApiClientTests
{
    /// <summary>
    /// Every request gets the same status and body; the token makes MeAsync actually send its
    /// request, so the message returned comes from the server's answer. ThrowsAnyAsync also accepts
    /// subclasses such as UnauthorizedApiException.
    /// </summary>
    private static async Task<string> ErrorOf(int status, string body)
    {
        using var server = new TestServer((_, _) => (status, body));
        using var api = new ApiClient(server.Url) { Token = "t" };
        return (await Assert.ThrowsAnyAsync<ApiException>(() => api.MeAsync())).Message;
    }

    [Fact]
    public async Task Error_messages_keep_Thai_text_and_map_everything_else_by_status()
    {
        Assert.Equal("ยอดเงินไม่พอ", await ErrorOf(422, "{\"message\":\"ยอดเงินไม่พอ\"}"));
        // An English message is replaced by a generic text carrying the status, so 404 with "Not
        // Found" gives "(404)"; a body that is not JSON gets the same treatment, as the 400 case
        // shows.
        Assert.Equal("เกิดข้อผิดพลาด (404)", await ErrorOf(404, "{\"message\":\"Not Found\"}"));
        Assert.Equal("เกิดข้อผิดพลาด (400)", await ErrorOf(400, "<html>oops</html>"));
        // For 500, 503 and 429 a fixed message is used whatever the body says, so even the Thai
        // text sent with 503 is dropped.
        Assert.Equal("เซิร์ฟเวอร์ร้านขัดข้อง กรุณาลองใหม่ภายหลัง", await ErrorOf(500, "{\"message\":\"Server Error\"}"));
        Assert.Equal("ร้านปิดปรับปรุงชั่วคราว กรุณาลองใหม่ภายหลัง", await ErrorOf(503, "{\"message\":\"ปิดปรับปรุง\"}"));
        Assert.Equal("ทำรายการถี่เกินไป กรุณารอสักครู่แล้วลองใหม่", await ErrorOf(429, "{\"message\":\"Too Many Attempts.\"}"));
        // A 401 yields the UnauthorizedApiException subtype even when the body carries Thai text.
        Assert.IsType<UnauthorizedApiException>(await Assert.ThrowsAnyAsync<ApiException>(async () =>
        {
            using var server = new TestServer((_, _) => (401, "{\"message\":\"ยังไม่ได้เข้าสู่ระบบ\"}"));
            using var api = new ApiClient(server.Url) { Token = "t" };
            await api.MeAsync();
        }));
    }

    [Fact]
    public async Task Offline_and_signed_out_calls_fail_before_any_answer()
    {
        // Binding to port 0 lets the OS pick a free port; stopping the listener leaves nothing on
        // it, so a connection there is refused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var api = new ApiClient($"http://127.0.0.1:{closedPort}");

        Assert.Equal("เชื่อมต่อเซิร์ฟเวอร์ร้านไม่ได้ กรุณาตรวจสอบอินเทอร์เน็ต", (await Assert.ThrowsAsync<ApiException>(() => api.VersionAsync())).Message);
        await Assert.ThrowsAsync<UnauthorizedApiException>(() => api.MeAsync()); // no token: not sent at all
    }

    [Fact]
    public async Task A_server_slower_than_the_timeout_gets_its_own_message()
    {
        // The handler blocks for 31 seconds, and the test relies on that being longer than the
        // client's timeout.
        using var server = new TestServer((_, _) => { Thread.Sleep(31_000); return (200, "{}"); });
        using var api = new ApiClient(server.Url);

        Assert.Equal("เซิร์ฟเวอร์ตอบช้าเกินไป กรุณาลองใหม่", (await Assert.ThrowsAsync<ApiException>(() => api.VersionAsync())).Message);
    }

    [Fact]
    public async Task Token_polling_reads_pending_and_expired_and_fails_on_429_and_5xx()
    {
        // Each PollTokenAsync call takes the next reply in order. The interval arrives as the
        // string "7" and is read as 7. The 410 "expired" is returned as a result rather than
        // thrown. The 429 is thrown with its status, and the non-JSON 502 gets the server-down
        // message.
        var replies = new Queue<(int, object)>([(202, "{\"status\":\"pending\",\"interval\":\"7\"}"), (410, "{\"status\":\"expired\"}"),
            (429, "{\"message\":\"slow down\"}"), (502, "bad gateway")]);
        using var server = new TestServer((_, _) => replies.Dequeue());
        using var api = new ApiClient(server.Url);

        Assert.Equal(new TokenResult("pending", null, null, 7), await api.PollTokenAsync("d"));
        Assert.Equal("expired", (await api.PollTokenAsync("d")).Status);
        Assert.Equal((HttpStatusCode)429, (await Assert.ThrowsAsync<ApiException>(() => api.PollTokenAsync("d"))).Status);
        Assert.Equal("เซิร์ฟเวอร์ร้านขัดข้อง กรุณาลองใหม่ภายหลัง", (await Assert.ThrowsAsync<ApiException>(() => api.PollTokenAsync("d"))).Message);
    }

    [Fact]
    public async Task Images_come_only_from_the_server_and_within_the_size_limits()
    {
        using var server = new TestServer((request, _) => request.Url!.AbsolutePath switch
        {
            "/ok.png" => (200, FakeShop.Png(40, 20)),
            "/wide.png" => (200, FakeShop.Png(4097, 1)),
            "/huge.png" => (200, new byte[8_000_001]),
            _ => (200, "not an image"),
        });
        using var api = new ApiClient(server.Url);

        // Only ok.png, wide.png, huge.png and text reach the server. The localhost host and the
        // relative path are refused before any request, which is why Requests counts 4. Width 4097
        // and a body of 8,000,001 bytes are rejected by size.
        Assert.Equal(new Size(40, 20), (await api.ImageAsync(server.Url + "/ok.png"))!.Size);
        Assert.Null(await api.ImageAsync(server.Url + "/wide.png"));
        Assert.Null(await api.ImageAsync(server.Url + "/huge.png"));
        Assert.Null(await api.ImageAsync(server.Url + "/text"));
        Assert.Null(await api.ImageAsync(server.Url.Replace("127.0.0.1", "localhost") + "/ok.png"));
        Assert.Null(await api.ImageAsync("/ok.png"));
        Assert.Equal(4, server.Requests.Count);
    }
}

public class AppUpdaterTests
{
    [Fact]
    public async Task A_download_is_kept_only_when_its_SHA256_matches()
    {
        var installer = new byte[100_000];
        // The seed makes the installer bytes the same on every run.
        new Random(1).NextBytes(installer);
        using var server = new TestServer((_, _) => (200, installer));
        var sha = BitConverter.ToString(SHA256.Create().ComputeHash(installer)).Replace("-", "").ToLowerInvariant();
        var percents = new List<int>();

        // The expected digest is padded with spaces, so DownloadAsync has to trim it before
        // comparing with the lowercase hex SHA-256.
        var path = await AppUpdater.DownloadAsync(new Uri(server.Url + "/setup.exe"), " " + sha + " ", new Progress<int>(percents.Add), default);
        Assert.Equal(installer, File.ReadAllBytes(path));
        File.Delete(path);

        // A download whose digest does not match must throw InvalidDataException and leave no
        // DraveVelSetup-*.exe behind in the temp folder.
        var before = Directory.GetFiles(Path.GetTempPath(), "DraveVelSetup-*.exe").Length;
        await Assert.ThrowsAsync<InvalidDataException>(() => AppUpdater.DownloadAsync(new Uri(server.Url + "/setup.exe"), new string('0', 64), new Progress<int>(), default));
        Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "DraveVelSetup-*.exe").Length);
    }
}

/// <summary>
/// xUnit does not run tests of one collection in parallel, and these tests write the same files
/// under AppSettings.DataDir.
/// </summary>
[Collection("app data")]
public class StoreTests
{
    [Fact]
    public void The_token_is_kept_encrypted_and_a_file_that_does_not_decrypt_is_cleared()
    {
        TokenStore.Save("secret-token");
        var file = Path.Combine(AppSettings.DataDir, "token.bin");
        Assert.DoesNotContain("secret-token", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        Assert.Equal("secret-token", TokenStore.Load());

        // Four bytes that cannot be decrypted make Load return null and delete the file.
        File.WriteAllBytes(file, [1, 2, 3, 4]);
        Assert.Null(TokenStore.Load());
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void Seen_news_keeps_the_newest_fifty_and_survives_a_broken_file()
    {
        var file = Path.Combine(AppSettings.DataDir, "news-seen.json");
        File.WriteAllText(file, "{ broken");
        Assert.Empty(NewsSeenStore.Load());

        // Trace, newest first: n44 to n0 make 45 entries, then the re-added v10, then v54 to v51
        // make the 50. So v10 and v51 stay while v50 and older drop.
        for (var i = 0; i < 55; i++) NewsSeenStore.Add("v" + i);
        NewsSeenStore.Add("v10"); // seen again: to the front, not twice
        for (var i = 0; i < 45; i++) NewsSeenStore.Add("n" + i);
        var seen = NewsSeenStore.Load();
        Assert.Equal(50, seen.Count);
        Assert.Contains("v10", seen);
        Assert.Contains("v51", seen);
        Assert.DoesNotContain("v50", seen);
    }
}
