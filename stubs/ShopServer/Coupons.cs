// STAND-IN for the shop's server: coupons, credit codes, history, single-use links to the site, and
// the site pages behind them. A coupon gives free play in its zone for its hours within its days;
// a purchase is charged once per request id. The top-up checkout's billing is a stand-in that answers
// unpaid: its page's data-status is always "pending". /market sells the coupon types on the site.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;

namespace ShopServer;

public sealed class HeldCoupon
{
    public required JsonObject Type;
    public required int SecondsLeft;
    public required DateTime Bought, Ends;
}

public static class Coupons
{
    private static readonly TimeZoneInfo Thai = TimeZoneInfo.CreateCustomTimeZone("ICT", TimeSpan.FromHours(7), "ICT", "ICT");

    public static void MapCoupons(this WebApplication app, Shop shop)
    {
        var purchases = new ConcurrentDictionary<string, IResult>();
        var usedCodes = new ConcurrentDictionary<string, bool>();
        var tickets = new ConcurrentDictionary<string, (string User, string To)>();

        app.MapGet("/api/app/zones/{id:int}/coupons", (HttpContext c, int id) => shop.Authorized(c, p =>
        {
            var zone = shop.Data["zones"]!.AsArray().First(z => (int)z!["id"]! == id)!;
            var mine = shop.Held(p).FirstOrDefault(h => (int)h.Type["zone_id"]! == id);
            return Results.Json(new
            {
                zone = new { id, name = (string)zone["name"]! },
                balance = (decimal)p["balance"]!,
                mine = mine is null ? null : new { name = (string)mine.Type["name"]!, text = $"เหลือเล่นฟรี {Hours(mine.SecondsLeft)} · หมดอายุ {Thai_(mine.Ends):dd/MM HH:mm}" },
                offers = shop.CouponTypes(id).Select(t => Offer(shop, t, p)),
            });
        }));

        // The same request id answers as the first time, without charging again.
        app.MapPost("/api/app/coupon-types/{id:int}/buy", (HttpContext c, int id, BuyBody body) => shop.Authorized(c, p =>
            body.RequestId is { } request
                ? purchases.GetOrAdd((string)p["username"]! + request, _ => Buy(shop, p, id))
                : Shop.Error(422, "คำขอซื้อไม่ถูกต้อง")));

        app.MapGet("/api/app/coupons", (HttpContext c) => shop.Authorized(c, p => Results.Json(new
        {
            coupons = shop.Held(p).Select(h => new
            {
                name = (string)h.Type["name"]!,
                zone = (string)shop.Data["zones"]!.AsArray().First(z => (int)z!["id"]! == (int)h.Type["zone_id"]!)!["name"]!,
                includes_peak = (bool)h.Type["includes_peak"]!, waiting = false,
                starts_at = $"{Thai_(h.Bought):dd/MM/yyyy HH:mm}", ends_at = $"{Thai_(h.Ends):dd/MM/yyyy HH:mm}",
                seconds_left = h.SecondsLeft,
            }),
            peak = "ช่วงพีค 18:00–23:00 ทุกวัน: คูปองที่ไม่รวมช่วงพีคจะหยุดนับ และคิดค่าเล่นตามราคาพีค",
        })));

        app.MapPost("/api/app/credit-code", (HttpContext c, CodeBody body) => shop.Authorized(c, p =>
        {
            var code = new string((body.Code ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
            var known = shop.Data["credit_codes"]!.AsArray().FirstOrDefault(k =>
                new string(((string)k!["code"]!).Where(char.IsLetterOrDigit).ToArray()) == code);
            if (known is null) return Shop.Error(422, "ไม่พบโค้ดนี้ กรุณาตรวจสอบอีกครั้ง");
            if (!usedCodes.TryAdd(code, true)) return Shop.Error(422, "โค้ดนี้ถูกใช้ไปแล้ว");
            var amount = (decimal)known["amount"]!;
            p["balance"] = (decimal)p["balance"]! + amount;
            return Results.Json(new { amount, balance = (decimal)p["balance"]! });
        }));

        app.MapGet("/api/app/history", (HttpContext c) => shop.Authorized(c, p => Results.Json(new
        {
            rentals = shop.History.Where(h => h.Session.Username == (string)p["username"]!).AsEnumerable().Reverse().Take(20).Select(h => new
            {
                date = $"{Thai_(h.Session.Started):dd/MM/yyyy}", start = $"{Thai_(h.Session.Started):HH:mm}", end = $"{Thai_(h.Ended):HH:mm}",
                open = false, status = "จบแล้ว", pc = h.Session.Pc, zone = (string)h.Session.Zone["name"]!,
                minutes = h.Minutes, total = h.Total,
            }),
        })));

        app.MapPost("/api/app/web-link", (HttpContext c, LinkBody body) => shop.Authorized(c, p =>
        {
            var ticket = Shop.NewToken();
            tickets[ticket] = ((string)p["username"]!, body.To ?? "");
            return Results.Json(new { url = shop.Url(c, "/w/" + ticket) });
        }));

        // --- site pages ---

        app.MapGet("/w/{ticket}", (HttpContext c, string ticket) =>
        {
            if (!tickets.TryRemove(ticket, out var link)) return Shop.Page("ลิงก์หมดอายุ", "<p>ลิงก์นี้ใช้ไปแล้ว กรุณาเปิดใหม่จากโปรแกรม</p>", 410);
            c.Response.Cookies.Append(SignIn.SiteCookie, link.User, new CookieOptions { HttpOnly = true, Path = "/" });
            return Results.Redirect(link.To switch
            {
                "topup" => "/topup/" + Random.Shared.Next(100000, 999999),
                "market" => "/market",
                "history" => "/dashboard",
                _ => "/" + WebUtility.UrlEncode(link.To),
            });
        });

        app.MapGet("/topup/{order}", (string order) => Shop.Page("เติมเงิน",
            $"<section data-status=\"pending\"><p>คำสั่งเติมเงิน #{WebUtility.HtmlEncode(order)}</p>" +
            "<p>สถานะ: รอชำระเงิน — ระบบชำระเงินจำลองนี้ไม่รับชำระจริง</p></section><a href=\"/dashboard\">กลับ</a>"));

        app.MapGet("/market", (HttpContext c, string? bought) =>
        {
            var status = bought is null ? "" : "<p role=\"status\">ซื้อคูปองสำเร็จ</p>";
            var offers = string.Join("", shop.Data["coupon_types"]!.AsArray().Select(t =>
                $"<li>{WebUtility.HtmlEncode((string)t!["name"]!)} · {(decimal)t["price"]!:0.##} เครดิต " +
                $"<a href=\"/market/buy/{(int)t["id"]!}\">ซื้อ</a></li>"));
            return Shop.Page("ตลาดคูปอง", $"{status}<ul>{offers}</ul>");
        });

        app.MapGet("/market/buy/{id:int}", (HttpContext c, int id) =>
        {
            if (c.Request.Cookies[SignIn.SiteCookie] is not { } user) return Shop.Page("เข้าสู่ระบบ", "<p>กรุณาเปิดหน้านี้จากโปรแกรม</p>", 401);
            var result = Buy(shop, shop.Player(user), id);
            return result is not IStatusCodeHttpResult { StatusCode: >= 400 }
                ? Results.Redirect("/market?bought=" + id)
                : Shop.Page("ซื้อคูปองไม่สำเร็จ", "<p>เครดิตไม่พอหรือคูปองนี้ซื้อไม่ได้ตอนนี้</p><a href=\"/market\">กลับ</a>", 422);
        });

        app.MapGet("/download", () => Shop.Page("ดาวน์โหลด", "<p>ดาวน์โหลดโปรแกรม ZB Cloud Cafe เวอร์ชันล่าสุด</p><a href=\"/api/app/version\">ข้อมูลเวอร์ชัน</a>"));
        app.MapGet("/dashboard", () => Shop.Page("บัญชีของฉัน", "<p>บัญชีของฉัน</p>"));
    }

    private static DateTime Thai_(DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(utc, Thai);

    private static string Hours(int seconds) => $"{seconds / 3600} ชม. {seconds % 3600 / 60} นาที";

    private static object Offer(Shop shop, JsonObject t, JsonObject p)
    {
        var price = (decimal)t["price"]!;
        var balance = (decimal)p["balance"]!;
        return new
        {
            coupon_type_id = (int)t["id"]!, name = (string)t["name"]!, price, price_text = price.ToString("#,0.##", CultureInfo.InvariantCulture),
            tags = t["tags"]!.DeepClone(), summary = (string)t["summary"]!, rules = t["rules"]!.DeepClone(),
            blocked = (string?)t["blocked"], affordable = balance >= price, short_by = balance >= price ? (decimal?)null : price - balance,
            renewing = shop.Held(p).Any(h => h.Type == t),
        };
    }

    private static IResult Buy(Shop shop, JsonObject p, int id)
    {
        lock (shop)
        {
            if (shop.Data["coupon_types"]!.AsArray().FirstOrDefault(t => (int)t!["id"]! == id) is not JsonObject type)
                return Shop.Error(404, "ไม่พบคูปองนี้");
            if ((string?)type["blocked"] is { } blocked) return Shop.Error(422, blocked);
            var price = (decimal)type["price"]!;
            if ((decimal)p["balance"]! < price) return Shop.Error(422, $"เครดิตไม่พอ ขาดอีก {price - (decimal)p["balance"]!:0.##} เครดิต");
            p["balance"] = (decimal)p["balance"]! - price;
            var held = shop.Held(p).FirstOrDefault(h => h.Type == type);
            var seconds = (int)type["hours"]! * 3600;
            if (held is not null)
            {
                held.SecondsLeft += seconds;
                held.Ends = DateTime.UtcNow.AddDays((int)type["days"]!);
            }
            else
            {
                shop.Held(p).Add(new HeldCoupon { Type = type, SecondsLeft = seconds, Bought = DateTime.UtcNow, Ends = DateTime.UtcNow.AddDays((int)type["days"]!) });
            }
            return Results.Json(new { balance = (decimal)p["balance"]!, coupon_count = shop.Held(p).Count });
        }
    }

    private sealed record BuyBody(int? ZoneId, string? RequestId, bool Activate);
    private sealed record CodeBody(string? Code);
    private sealed record LinkBody(string? To);
}
