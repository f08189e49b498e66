// STAND-IN for the shop's server: sign-in by password and by device code, and the site pages that
// LoginWindow walks (/app/link/start/{via}, /app/link, /app/link/device).
using System.Collections.Concurrent;
using System.Net;

namespace ShopServer;

/// <summary>
/// Password sign-in gives a token at once. Device sign-in keeps a pending login in a dictionary
/// local to MapSignIn. A site page marks it with the username from the zb_site cookie, and the next
/// /api/app/token poll then removes it and gives a token. SignInAndLink sets that cookie to the
/// first player in the data file, whichever provider the page names.
/// </summary>
public static class SignIn
{
    private sealed class DeviceLogin
    {
        public required string DeviceCode, UserCode;
        public required DateTime Expires;
        public DateTime LastPoll;
        public string? Username;
    }

    private const int Interval = 3;
    public const string SiteCookie = "zb_site";

    public static void MapSignIn(this WebApplication app, Shop shop)
    {
        var logins = new ConcurrentDictionary<string, DeviceLogin>();
        DeviceLogin? ByUserCode(string? code) => logins.Values.FirstOrDefault(l => l.UserCode == code);

        app.MapPost("/api/app/login", (LoginBody body) =>
        {
            var player = shop.Data["players"]!.AsArray().Select(p => p!.AsObject()).FirstOrDefault(p =>
                string.Equals((string)p["username"]!, body.Login, StringComparison.OrdinalIgnoreCase)
                || string.Equals((string)p["email"]!, body.Login, StringComparison.OrdinalIgnoreCase));
            if (player is null || (string)player["password"]! != body.Password)
                return Shop.Error(422, "ชื่อผู้ใช้หรือรหัสผ่านไม่ถูกต้อง");
            var token = Shop.NewToken();
            shop.Tokens[token] = (string)player["username"]!;
            return Results.Json(new { status = "approved", token, username = (string)player["username"]!, interval = (int?)null });
        });

        app.MapPost("/api/app/login-requests", (HttpContext c) =>
        {
            var login = new DeviceLogin
            {
                DeviceCode = Shop.NewToken(),
                UserCode = $"{Random.Shared.Next(1000, 10000)}-{Random.Shared.Next(1000, 10000)}",
                Expires = DateTime.UtcNow.AddMinutes(10),
            };
            logins[login.DeviceCode] = login;
            return Results.Json(new
            {
                device_code = login.DeviceCode,
                user_code = login.UserCode,
                verification_url = shop.Url(c, "/app/link?code=" + login.UserCode),
                expires_in = 600,
                interval = Interval,
            });
        });

        // 202 while pending, 410 once expired, 429 when polled faster than the interval allows.
        app.MapPost("/api/app/token", (TokenBody body) =>
        {
            if (body.DeviceCode is null || !logins.TryGetValue(body.DeviceCode, out var login))
                return Results.Json(new { status = "invalid" }, statusCode: 400);
            if (DateTime.UtcNow > login.Expires)
            {
                logins.TryRemove(login.DeviceCode, out _);
                return Results.Json(new { status = "expired" }, statusCode: 410);
            }
            if (login.Username is null)
            {
                var tooSoon = DateTime.UtcNow - login.LastPoll < TimeSpan.FromSeconds(Interval / 2.0);
                login.LastPoll = DateTime.UtcNow;
                return tooSoon
                    ? Shop.Error(429, "ทำรายการถี่เกินไป")
                    : Results.Json(new { status = "pending", interval = Interval }, statusCode: 202);
            }
            logins.TryRemove(login.DeviceCode, out _);
            var token = Shop.NewToken();
            shop.Tokens[token] = login.Username;
            return Results.Json(new { status = "approved", token, username = login.Username });
        });

        // --- site pages ---

        string? SiteUser(HttpContext c) => c.Request.Cookies[SiteCookie];

        IResult SignInAndLink(HttpContext c, string? code)
        {
            var first = (string)shop.Data["players"]![0]!["username"]!;
            c.Response.Cookies.Append(SiteCookie, first, new CookieOptions { HttpOnly = true, Path = "/" });
            return Results.Redirect("/app/link?code=" + WebUtility.UrlEncode(code));
        }

        // Google sign-in leaves the app's window for the browser (LoginWindow stops /auth/google).
        app.MapGet("/app/link/start/{via}", (HttpContext c, string via, string? code) => via == "google"
            ? Results.Redirect("/auth/google?code=" + WebUtility.UrlEncode(code))
            : SignInAndLink(c, code));
        app.MapGet("/auth/google", (HttpContext c, string? code) => SignInAndLink(c, code));

        app.MapGet("/app/link", (HttpContext c, string? code) =>
        {
            var encodedCode = WebUtility.HtmlEncode(code);
            if (SiteUser(c) is null)
                return Shop.Page("เข้าสู่ระบบ", $"<p>เข้าสู่ระบบเพื่อเชื่อมต่อแอป รหัส {encodedCode}</p>" +
                    $"<a href=\"/app/link/start/discord?code={WebUtility.UrlEncode(code)}\">เข้าสู่ระบบ</a>");
            return Shop.Page("เชื่อมต่อแอป", $"<p>เชื่อมต่อแอปกับบัญชี {WebUtility.HtmlEncode(SiteUser(c))} รหัส {encodedCode}</p>" +
                $"<form method=\"post\" action=\"/app/link/confirm\"><input type=\"hidden\" name=\"code\" value=\"{encodedCode}\"><button>ยืนยัน</button></form>");
        });

        // The app's own window approves with the device code in a header; a browser confirms by form.
        app.MapGet("/app/link/device", (HttpContext c, string? code) =>
        {
            var login = ByUserCode(code);
            if (login is null || SiteUser(c) is not { } user || c.Request.Headers["X-DraveVel-Device"] != login.DeviceCode)
                return Shop.Page("เชื่อมต่อไม่สำเร็จ", "<p>รหัสไม่ถูกต้องหรือหมดอายุ กรุณาเริ่มใหม่จากโปรแกรม</p>", 403);
            login.Username = user;
            return Shop.Page("เชื่อมต่อแอปสำเร็จ", "<p>กลับไปที่โปรแกรมได้เลย</p>");
        });
        app.MapPost("/app/link/confirm", (HttpContext c, [Microsoft.AspNetCore.Mvc.FromForm] string code) =>
        {
            if (ByUserCode(code) is not { } login || SiteUser(c) is not { } user)
                return Shop.Page("เชื่อมต่อไม่สำเร็จ", "<p>รหัสไม่ถูกต้องหรือหมดอายุ</p>", 403);
            login.Username = user;
            return Shop.Page("เชื่อมต่อแอปสำเร็จ", "<p>กลับไปที่โปรแกรมได้เลย</p>");
        }).DisableAntiforgery();
    }

    private sealed record LoginBody(string? Login, string? Password, string? DeviceName);
    private sealed record TokenBody(string? DeviceCode);
}
