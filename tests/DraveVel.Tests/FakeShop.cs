/*
 * Serves a scripted shop through a TestServer. Handle maps each request path to a status and a
 * JSON or HTML body. It answers the version, sign-in and site-page paths for anyone, and the
 * account, zone, coupon, payment and session paths only for the bearer Token while TokenRevoked is
 * false. Tests steer it through public fields and read back what it recorded (Purchases,
 * DeviceHeader, Requests), while the handlers change Balance, CouponCount, SessionStatus and
 * DeviceApproved as requests arrive. SignedIn saves the token and opens MainForm against this
 * server.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace DraveVel.Tests;

/// <summary>
/// The shop's server as the app's jobs see it, served by a test: one player (somchai / zb1234), the
/// device-code sign-in and its site pages, one announcement, two zones and a session in zone 2.
/// </summary>
internal sealed class FakeShop : IDisposable
{
    /// <summary>
    /// The only bearer value Handle accepts for the signed-in paths; the login and token answers
    /// hand out this same value.
    /// </summary>
    public const string Token = "tok-somchai";
    /// <summary>
    /// Copied into every /api/app/version answer, so a test can raise them to make the app see an
    /// update.
    /// </summary>
    public string Latest = "1.0.0", Minimum = "1.0.0";
    /// <summary>How long the installer's download waits before it answers with bytes that do not match its SHA-256.</summary>
    public int DownloadDelayMs;
    public decimal Balance = 1234.5m;
    public int CouponCount = 3;
    /// <summary>The bodies of the coupon purchases asked for.</summary>
    public readonly List<string> Purchases = [];
    /// <summary>
    /// DeviceApproved is set by the /app/link/device page and read by /api/app/token. TokenRevoked
    /// makes every signed-in path answer 401 even with the right token.
    /// </summary>
    public bool DeviceApproved, TokenRevoked;
    /// <summary>The running session's status; null while none runs.</summary>
    public string? SessionStatus;
    /// <summary>
    /// The X-DraveVel-Device header of the last /app/link/device request, or null if it had none.
    /// </summary>
    public string? DeviceHeader;
    public readonly TestServer Server;

    public FakeShop() => Server = new TestServer(Handle);

    /// <summary>The announcement's picture: 40x20 PNG.</summary>
    public static readonly byte[] Picture = Png(40, 20);

    /// <summary>
    /// A blank bitmap of the given size, encoded as PNG; only the dimensions matter to the image
    /// size checks, such as 4097 by 1.
    /// </summary>
    public static byte[] Png(int width, int height)
    {
        using var bitmap = new Bitmap(width, height);
        using var stream = new System.IO.MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return stream.ToArray();
    }

    public string Url => Server.Url;

    /// <summary>The main window as Program opens it, with this player's token saved and the news seen.</summary>
    public DraveVel.App.UI.MainForm SignedIn(bool lanTestMode = false)
    {
        // "n-1" is the version of the one announcement served, so it is already recorded as seen.
        DraveVel.App.NewsSeenStore.Add("n-1");
        DraveVel.App.TokenStore.Save(Token);
        // LAN test mode: no VPN service is asked for; no Moonlight is there to run.
        var form = new DraveVel.App.UI.MainForm(new DraveVel.App.AppSettings { ServerUrl = Url, LanTestMode = lanTestMode, MoonlightPath = "/nonexistent/Moonlight.exe" });
        form.Show();
        // Signing in counts as done once the form shows the greeting with the username that
        // /api/app/me returns.
        Ui.WaitUntil(() => Ui.Shows(form, "สวัสดี somchai"), "signed in");
        return form;
    }
    public List<string> Requests => Server.Requests;

    private (int, object) Handle(HttpListenerRequest request, string body)
    {
        // Anything other than the exact "Bearer tok-somchai" header, or any header once
        // TokenRevoked is set, leaves the request unauthorized.
        var authorized = request.Headers["Authorization"] == "Bearer " + Token && !TokenRevoked;
        var path = request.Url!.AbsolutePath;
        var code = request.QueryString["code"];
        switch (path)
        {
            case "/api/app/version":
                // The installer served at /files/setup.exe is Picture, whose SHA-256 is not "00",
                // so an update download fails its check.
                return (200, $"{{\"latest\":\"{Latest}\",\"minimum\":\"{Minimum}\",\"download_url\":\"{Url}/files/setup.exe\",\"social_logins\":[\"google\",\"discord\"],\"sha256\":\"00\"}}");
            case "/api/app/login":
                // Only a body containing the quoted password "zb1234" signs in; any other body
                // gets 422 with the wrong-credentials message.
                return body.Contains("\"zb1234\"")
                    ? (200, $"{{\"status\":\"approved\",\"token\":\"{Token}\",\"username\":\"somchai\"}}")
                    : (422, "{\"message\":\"ชื่อผู้ใช้หรือรหัสผ่านไม่ถูกต้อง\"}");
            case "/api/app/login-requests":
                return (200, $"{{\"device_code\":\"dev-1\",\"user_code\":\"1234-5678\",\"verification_url\":\"{Url}/app/link?code=1234-5678\",\"expires_in\":60,\"interval\":1}}");
            case "/api/app/token":
                // Stays "pending" until /app/link/device has seen the device code and user code
                // handed out just above.
                return DeviceApproved
                    ? (200, $"{{\"status\":\"approved\",\"token\":\"{Token}\",\"username\":\"somchai\"}}")
                    : (202, "{\"status\":\"pending\"}");
            case "/app/link/start/discord":
                return (302, "/dashboard");
            case "/topup/1":
                return (200, "<html><body><section data-status=\"successful\">paid</section></body></html>");
            case "/market":
                return (200, "<html><body><main><p role=\"status\">ซื้อคูปองสำเร็จ</p></main></body></html>");
            case "/files/setup.exe":
                Thread.Sleep(DownloadDelayMs);
                return (200, Picture);
            case "/news.png":
                return (200, Picture);
            case "/dashboard":
                return (200, "<html><body>dashboard</body></html>");
            case "/app/link":
                return (200, $"<html><body>link {code}</body></html>");
            case "/app/link/device":
                DeviceHeader = request.Headers["X-DraveVel-Device"];
                // Approval needs both the header "dev-1" and the query code "1234-5678", the pair
                // that /api/app/login-requests gave out; any other visit clears it.
                DeviceApproved = DeviceHeader == "dev-1" && code == "1234-5678";
                return (200, "<html><body>เชื่อมต่อแอปสำเร็จ</body></html>");
        }
        // Every path below this point needs authorization.
        if (!authorized)
            return (401, "{\"message\":\"Unauthenticated.\"}");
        return path switch
        {
            "/api/app/me" => (200, $"{{\"username\":\"somchai\",\"email\":\"s@example.com\",\"balance\":{Balance},\"session\":null,\"coupon_count\":{CouponCount}}}"),
            "/api/app/announcements" => (200, "{\"announcements\":[{\"id\":1,\"version\":\"n-1\",\"title\":\"โซนใหม่\",\"body\":\"เปิดแล้ว\",\"image_url\":\"" + Url + "/news.png\",\"link_url\":\"" + Url + "/news\",\"link_label\":\"อ่านต่อ\"}]}"),
            "/api/app/logout" => (200, "{}"),
            "/api/app/zones" => (200, Zones),
            "/api/app/zones/2/coupons" => (200, $"{{\"zone\":{{\"id\":2,\"name\":\"VIP\"}},\"balance\":{Balance},\"mine\":" +
                (Purchases.Count > 0 ? "{\"name\":\"VIP 3 ชม.\",\"text\":\"เหลือ 3 ชม.\"}" : "null") + ",\"offers\":[{\"coupon_type_id\":9,\"name\":\"VIP 3 ชม.\"," +
                $"\"price\":50,\"price_text\":\"50\",\"tags\":[],\"summary\":\"เล่นฟรี 3 ชม.\",\"rules\":[],\"affordable\":true,\"renewing\":{(Purchases.Count > 0 ? "true" : "false")}}}]}}"),
            "/api/app/coupon-types/9/buy" => Buy(body),
            "/api/app/coupons" => (200, "{\"coupons\":[{\"name\":\"VIP 3 ชม.\",\"zone\":\"VIP\",\"includes_peak\":false,\"waiting\":true,\"starts_at\":null,\"ends_at\":\"31/12/2026\",\"seconds_left\":5400}],\"peak\":\"ช่วงพีค 18:00–23:00\"}"),
            "/api/app/web-link" => (200, $"{{\"url\":\"{Url}/{body.Split('"')[3].Replace("topup", "topup/1")}\"}}"),
            "/api/app/credit-code" => body.Contains("GOOD")
                ? (200, $"{{\"amount\":50,\"balance\":{Balance += 50}}}")
                : (422, "{\"message\":\"โค้ดนี้ถูกใช้ไปแล้ว\"}"),
            "/api/app/history" => (200, "{\"rentals\":[{\"date\":\"14/12/2026\",\"start\":\"10:00\",\"end\":\"11:00\",\"open\":false,\"status\":\"จบแล้ว\",\"pc\":\"VIP-01\",\"zone\":\"VIP\",\"minutes\":60,\"total\":45}]}"),
            "/api/app/zones/1/start" => (422, "{\"message\":\"โซนนี้เครื่องเต็ม\"}"),
            "/api/app/zones/2/start" => (200, $"{{\"session\":{Session(SessionStatus = "starting")}}}"),
            "/api/app/session" => (200, $"{{\"session\":{(SessionStatus is null ? "null" : Session(SessionStatus))}}}"),
            "/api/app/session/stop" => (200, $"{{\"session\":{Session(SessionStatus!)},\"ended\":{{\"minutes\":12,\"total_price\":4}},\"balance\":{Balance -= 4}}}"),
            _ => (404, "{\"message\":\"Not Found\"}"),
        };
    }

    private (int, object) Buy(string body)
    {
        // Each buy records its body, costs 50 and adds one coupon, so the first buy takes 1234.5
        // to 1184.5 and 3 coupons to 4.
        lock (Purchases) Purchases.Add(body);
        Balance -= 50;
        return (200, $"{{\"balance\":{Balance},\"coupon_count\":{++CouponCount}}}");
    }

    /// <summary>
    /// Zone 1 has no free PC, which matches its start answering 422 "full". Zone 2 carries the
    /// discount, promotion and hardware fields.
    /// </summary>
    private const string Zones = """
        {"zones":[
          {"id":1,"name":"Standard","specs":["RTX 3060"],"price_per_hour":20,"peak_price_per_hour":25,"current_price_per_hour":25,"available":0,"total":2},
          {"id":2,"name":"VIP","specs":["RTX 4080","1440p"],"price_per_hour":45,"peak_price_per_hour":null,"current_price_per_hour":45,"available":1,"total":2,
           "listed_price_per_hour":60,"discount_percent":25,"coupons_on_sale":1,"promotion":"ลดทั้งเดือน","highlights":["เกม AAA"],"my_pc":{"name":"VIP-01"},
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
