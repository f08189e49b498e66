using System.Net;
using System.Text.RegularExpressions;

namespace DraveVel.Tests;

/// <summary>
/// The shop's server as the app's jobs see it, served by a test: one player (somchai / zb1234), the
/// device-code sign-in and its site pages, one announcement, two zones and a session in zone 2.
/// </summary>
internal sealed class FakeShop : IDisposable
{
    public const string Token = "tok-somchai";
    public string Latest = "1.0.0", Minimum = "1.0.0";
    public decimal Balance = 1234.5m;
    public bool DeviceApproved, TokenRevoked;
    /// <summary>The running session's status; null while none runs.</summary>
    public string? SessionStatus;
    public string? DeviceHeader;
    public readonly TestServer Server;

    public FakeShop() => Server = new TestServer(Handle);

    /// <summary>The announcement's picture: 40x20 PNG.</summary>
    public static readonly byte[] Picture = Png(40, 20);

    public static byte[] Png(int width, int height)
    {
        using var bitmap = new Bitmap(width, height);
        using var stream = new System.IO.MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return stream.ToArray();
    }

    public string Url => Server.Url;
    public List<string> Requests => Server.Requests;

    private (int, object) Handle(HttpListenerRequest request, string body)
    {
        var authorized = request.Headers["Authorization"] == "Bearer " + Token && !TokenRevoked;
        var path = request.Url!.AbsolutePath;
        var code = request.QueryString["code"];
        switch (path)
        {
            case "/api/app/version":
                return (200, $"{{\"latest\":\"{Latest}\",\"minimum\":\"{Minimum}\",\"download_url\":\"{Url}/files/setup.exe\",\"social_logins\":[\"google\",\"discord\"],\"sha256\":\"00\"}}");
            case "/api/app/login":
                return body.Contains("\"zb1234\"")
                    ? (200, $"{{\"status\":\"approved\",\"token\":\"{Token}\",\"username\":\"somchai\"}}")
                    : (422, "{\"message\":\"ชื่อผู้ใช้หรือรหัสผ่านไม่ถูกต้อง\"}");
            case "/api/app/login-requests":
                return (200, $"{{\"device_code\":\"dev-1\",\"user_code\":\"1234-5678\",\"verification_url\":\"{Url}/app/link?code=1234-5678\",\"expires_in\":60,\"interval\":1}}");
            case "/api/app/token":
                return DeviceApproved
                    ? (200, $"{{\"status\":\"approved\",\"token\":\"{Token}\",\"username\":\"somchai\"}}")
                    : (202, "{\"status\":\"pending\"}");
            case "/app/link/start/discord":
                return (302, "/dashboard");
            case "/news.png":
                return (200, Picture);
            case "/dashboard":
                return (200, "<html><body>dashboard</body></html>");
            case "/app/link":
                return (200, $"<html><body>link {code}</body></html>");
            case "/app/link/device":
                DeviceHeader = request.Headers["X-DraveVel-Device"];
                DeviceApproved = DeviceHeader == "dev-1" && code == "1234-5678";
                return (200, "<html><body>เชื่อมต่อแอปสำเร็จ</body></html>");
        }
        if (!authorized)
            return (401, "{\"message\":\"Unauthenticated.\"}");
        return path switch
        {
            "/api/app/me" => (200, $"{{\"username\":\"somchai\",\"email\":\"s@example.com\",\"balance\":{Balance},\"session\":null,\"coupon_count\":3}}"),
            "/api/app/announcements" => (200, "{\"announcements\":[{\"id\":1,\"version\":\"n-1\",\"title\":\"โซนใหม่\",\"body\":\"เปิดแล้ว\",\"image_url\":\"" + Url + "/news.png\",\"link_url\":\"" + Url + "/news\",\"link_label\":\"อ่านต่อ\"}]}"),
            "/api/app/logout" => (200, "{}"),
            "/api/app/zones" => (200, Zones),
            "/api/app/zones/1/start" => (422, "{\"message\":\"โซนนี้เครื่องเต็ม\"}"),
            "/api/app/zones/2/start" => (200, $"{{\"session\":{Session(SessionStatus = "starting")}}}"),
            "/api/app/session" => (200, $"{{\"session\":{(SessionStatus is null ? "null" : Session(SessionStatus))}}}"),
            "/api/app/session/stop" => (200, $"{{\"session\":{Session(SessionStatus!)},\"ended\":{{\"minutes\":12,\"total_price\":4}},\"balance\":{Balance -= 4}}}"),
            _ => (404, "{\"message\":\"Not Found\"}"),
        };
    }

    private const string Zones = """
        {"zones":[
          {"id":1,"name":"Standard","specs":["RTX 3060"],"price_per_hour":20,"peak_price_per_hour":25,"current_price_per_hour":25,"available":0,"total":2},
          {"id":2,"name":"VIP","specs":["RTX 4080","1440p"],"price_per_hour":45,"peak_price_per_hour":null,"current_price_per_hour":45,"available":1,"total":2,
           "listed_price_per_hour":60,"discount_percent":25,"promotion":"ลดทั้งเดือน","highlights":["เกม AAA"],"my_pc":{"name":"VIP-01"},
           "hardware":{"gpu":"RTX 4080","cpu":null,"ram":"32 GB","stream":null,"power_level":5,"power_word":"แรงสุด","power_note":"AAA"}}
        ],"is_peak":true}
        """;

    private string Session(string status) =>
        $"{{\"id\":7,\"status\":\"{status}\",\"status_label\":\"{(status == "starting" ? "กำลังเปิดเครื่อง" : "กำลังเล่น")}\"," +
        $"\"pc\":{{\"name\":\"VIP-01\",\"zone\":\"VIP\",\"host\":\"127.0.0.1\",\"port\":{new Uri(Url).Port}}},\"vpn_ip\":\"10.66.0.2\"," +
        $"\"connect_seconds_left\":{(status == "starting" ? "9" : "null")},\"elapsed_seconds\":3725,\"total_price\":46.55,\"rate_per_hour\":45," +
        "\"seconds_remaining\":300,\"low_balance\":true,\"paused\":false,\"idle_end_minutes\":0}";

    public void Dispose() => Server.Dispose();
}
