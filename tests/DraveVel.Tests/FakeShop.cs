using System.Net;
using System.Text.RegularExpressions;

namespace DraveVel.Tests;

/// <summary>
/// The shop's server as the sign-in, account and news jobs see it, served by a test: one player
/// (somchai / zb1234), the device-code sign-in and its site pages, and one announcement.
/// </summary>
internal sealed class FakeShop : IDisposable
{
    public const string Token = "tok-somchai";
    public string Latest = "1.0.0", Minimum = "1.0.0";
    public decimal Balance = 1234.5m;
    public bool DeviceApproved, TokenRevoked;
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
            _ => (404, "{\"message\":\"Not Found\"}"),
        };
    }

    public void Dispose() => Server.Dispose();
}
