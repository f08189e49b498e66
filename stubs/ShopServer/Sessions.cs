// STAND-IN for the shop's server: zones, and the paid session on one of their PCs. A started session
// is "starting" for ConnectSeconds, then "active"; its time and price grow with the clock at the
// zone's rate and come off the balance at stop. Every PC is the one PC stand-in at the data's
// pc.host, on its Sunshine and mic ports. Two calls serve the other stand-ins and the README:
// GET /stub/pc?host=H (the session on that host: the PIN the app submitted, the mic key) and
// POST /stub/leave-screen (the shop asks the player's app to leave the screen).
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ShopServer;

public sealed class PlaySession
{
    public required int Id;
    public required string Username, Pc;
    public required JsonObject Zone;
    public required decimal Rate;
    public required DateTime Started;
    public required string MicKey, PrivateKey;
    public string? Pin;
    /// <summary>The coupon that made this session free when it started; its seconds are used first.</summary>
    public HeldCoupon? Coupon;
    public DateTime? LeaveScreenAt;
}

public static class Sessions
{
    public const int ConnectSeconds = 15;
    private static int _nextId = 100;

    public static void MapSessions(this WebApplication app, Shop shop)
    {
        app.MapGet("/api/app/zones", (HttpContext c) => shop.Authorized(c, p =>
        {
            var peak = IsPeak(shop);
            return Results.Json(new { zones = shop.Data["zones"]!.AsArray().Select(z => ZoneJson(shop, z!.AsObject(), p, peak)), is_peak = peak });
        }));

        app.MapPost("/api/app/zones/{id:int}/start", (HttpContext c, int id) => shop.Authorized(c, p =>
        {
            var user = (string)p["username"]!;
            if (shop.Sessions.ContainsKey(user)) return Shop.Error(409, "คุณมีเซสชันที่กำลังเล่นอยู่แล้ว");
            if (shop.Data["zones"]!.AsArray().FirstOrDefault(z => (int)z!["id"]! == id) is not JsonObject zone)
                return Shop.Error(404, "ไม่พบโซนนี้");
            var free = FreePcs(shop, zone).FirstOrDefault();
            if (free is null) return Shop.Error(422, "โซนนี้เครื่องเต็ม กรุณาเลือกโซนอื่นหรือรอสักครู่");
            var rate = Rate(zone, IsPeak(shop));
            // At least 15 minutes' worth of credit to start, unless a coupon makes it free.
            if ((decimal)p["balance"]! < rate / 4 && shop.FreeCoupon(p, zone, IsPeak(shop)) is null)
                return Shop.Error(422, $"เครดิตไม่พอ ต้องมีอย่างน้อย {rate / 4:0.##} เครดิตเพื่อเริ่มเล่นโซนนี้ กรุณาเติมเงิน");
            var session = new PlaySession
            {
                Id = Interlocked.Increment(ref _nextId), Username = user, Pc = free, Zone = zone, Rate = rate,
                Started = DateTime.UtcNow, MicKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                PrivateKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                Coupon = shop.FreeCoupon(p, zone, IsPeak(shop)),
            };
            shop.Sessions[user] = session;
            return Results.Json(new { session = shop.SessionJson(session, p) });
        }));

        app.MapGet("/api/app/session", (HttpContext c) => shop.Authorized(c, p =>
            Results.Json(new { session = shop.Sessions.TryGetValue((string)p["username"]!, out var s) ? shop.SessionJson(s, p) : null })));

        app.MapGet("/api/app/session/wireguard", (HttpContext c) => shop.Authorized(c, p =>
        {
            if (!shop.Sessions.TryGetValue((string)p["username"]!, out var s)) return Shop.Error(404, "ไม่มีเซสชันที่กำลังเล่น");
            var host = (string)shop.Data["pc"]!["host"]!;
            var config = $"[Interface]\nPrivateKey = {s.PrivateKey}\nAddress = 10.66.{s.Id % 250}.2/32\n\n" +
                         $"[Peer]\nPublicKey = {Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(s.PrivateKey)))}\n" +
                         $"Endpoint = {host}:51820\nAllowedIPs = {host}/32\nPersistentKeepalive = 25\n";
            return Results.Json(new { tunnel_name = "ZBCloudCafe", config });
        }));

        app.MapPost("/api/app/session/pair", (HttpContext c, PairBody body) => shop.Authorized(c, p =>
        {
            if (!shop.Sessions.TryGetValue((string)p["username"]!, out var s)) return Shop.Error(404, "ไม่มีเซสชันที่กำลังเล่น");
            if (body.Pin is not { Length: 4 } pin || !pin.All(char.IsDigit)) return Shop.Error(422, "รหัสจับคู่ไม่ถูกต้อง");
            s.Pin = pin;
            return Results.Json(new { ok = true });
        }));

        app.MapPost("/api/app/session/stop", (HttpContext c) => shop.Authorized(c, p =>
        {
            if (!shop.Sessions.TryRemove((string)p["username"]!, out var s)) return Shop.Error(404, "ไม่มีเซสชันที่กำลังเล่น");
            var ended = shop.SessionJson(s, p);
            var (seconds, total) = Used(s);
            if (s.Coupon is { } coupon) coupon.SecondsLeft = Math.Max(0, coupon.SecondsLeft - seconds);
            p["balance"] = (decimal)p["balance"]! - total;
            var minutes = (int)Math.Ceiling(seconds / 60.0);
            shop.History.Add((s, DateTime.UtcNow, minutes, total));
            return Results.Json(new { session = ended, ended = new { minutes, total_price = total }, balance = (decimal)p["balance"]! });
        }));

        // --- for the other stand-ins and the README ---

        app.MapGet("/stub/pc", (string host) =>
        {
            var s = shop.Sessions.Values.FirstOrDefault(s => (string)shop.Data["pc"]!["host"]! == host);
            return Results.Json(new { session_id = s?.Id, pin = s?.Pin, mic_key = s?.MicKey });
        });
        app.MapPost("/stub/leave-screen", () =>
        {
            foreach (var s in shop.Sessions.Values) s.LeaveScreenAt = DateTime.UtcNow;
            return Results.Json(new { asked = shop.Sessions.Count });
        });
    }

    private static bool IsPeak(Shop shop)
    {
        var hours = shop.Data["peak_hours"]!.AsArray().Select(h => (int)h!).ToArray();
        return DateTime.Now.Hour >= hours[0] && DateTime.Now.Hour < hours[1];
    }

    private static decimal Rate(JsonObject zone, bool peak) =>
        peak && zone["peak_price_per_hour"] is { } p ? (decimal)p : (decimal)zone["price_per_hour"]!;

    private static IEnumerable<string> FreePcs(Shop shop, JsonObject zone) =>
        zone["pcs"]!.AsArray().Select(p => (string)p!)
            .Except(zone["busy"]?.AsArray().Select(b => (string)b!) ?? [])
            .Except(shop.Sessions.Values.Select(s => s.Pc));

    /// <summary>Seconds played (from the end of the countdown) and their price; a coupon's seconds are free.</summary>
    public static (int Seconds, decimal Price) Used(PlaySession s)
    {
        var seconds = Math.Max(0, (int)(DateTime.UtcNow - s.Started).TotalSeconds - ConnectSeconds);
        var paid = Math.Max(0, seconds - (s.Coupon?.SecondsLeft ?? 0));
        return (seconds, Math.Round(s.Rate * paid / 3600m, 2));
    }

    private static object ZoneJson(Shop shop, JsonObject z, JsonObject player, bool peak)
    {
        var mine = shop.Sessions.TryGetValue((string)player["username"]!, out var s) && s.Zone == z ? new { name = s.Pc } : null;
        return new
        {
            id = (int)z["id"]!, name = (string)z["name"]!, specs = z["specs"]!.AsArray().Select(x => (string)x!),
            price_per_hour = (decimal)z["price_per_hour"]!, peak_price_per_hour = (decimal?)z["peak_price_per_hour"],
            current_price_per_hour = Rate(z, peak), available = FreePcs(shop, z).Count(), total = z["pcs"]!.AsArray().Count,
            listed_price_per_hour = (decimal?)z["listed_price_per_hour"], discount_percent = (int?)z["discount_percent"] ?? 0,
            promotion = (string?)z["promotion"], hardware = z["hardware"]?.DeepClone(),
            highlights = z["highlights"]?.AsArray().Select(x => (string)x!), my_pc = mine,
            coupons_on_sale = shop.CouponTypes((int)z["id"]!).Count(),
        };
    }

    private sealed record PairBody(string? Pin);
}
