// STAND-IN for the shop's server: its state in memory and the helpers its endpoints share.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ShopServer;

public sealed class Shop(JsonObject data, string dataDir)
{
    public JsonObject Data { get; } = data;

    /// <summary>Signed-in devices: token → username.</summary>
    public ConcurrentDictionary<string, string> Tokens { get; } = new();

    /// <summary>Running sessions by username, and the ones that ended.</summary>
    public ConcurrentDictionary<string, PlaySession> Sessions { get; } = new();
    public List<(PlaySession Session, DateTime Ended, int Minutes, decimal Total)> History { get; } = [];

    /// <summary>Coupons held, by username.</summary>
    private readonly ConcurrentDictionary<string, List<HeldCoupon>> _held = new();

    public List<HeldCoupon> Held(JsonObject player) => _held.GetOrAdd((string)player["username"]!, _ => []);

    public IEnumerable<JsonObject> CouponTypes(int zoneId) =>
        Data["coupon_types"]!.AsArray().Select(t => t!.AsObject()).Where(t => (int)t["zone_id"]! == zoneId);

    /// <summary>The held coupon that makes play free in this zone now, if any.</summary>
    public HeldCoupon? FreeCoupon(JsonObject player, JsonObject zone, bool peak) =>
        Held(player).FirstOrDefault(h => (int)h.Type["zone_id"]! == (int)zone["id"]! && h.SecondsLeft > 0
            && h.Ends > DateTime.UtcNow && (!peak || (bool)h.Type["includes_peak"]!));

    public object SessionJson(PlaySession s, JsonObject player)
    {
        var (seconds, price) = ShopServer.Sessions.Used(s);
        var countdown = ShopServer.Sessions.ConnectSeconds - (int)(DateTime.UtcNow - s.Started).TotalSeconds;
        var remaining = s.Rate == 0 ? 0 : (int)(((decimal)player["balance"]! - price) / s.Rate * 3600);
        var pc = Data["pc"]!;
        return new
        {
            id = s.Id, status = countdown > 0 ? "starting" : "active", status_label = countdown > 0 ? "กำลังเปิดเครื่อง" : "กำลังเล่น",
            pc = new { name = s.Pc, zone = (string)s.Zone["name"]!, host = (string)pc["host"]!, port = (int)pc["sunshine_port"]! },
            vpn_ip = $"10.66.{s.Id % 250}.2", connect_seconds_left = countdown > 0 ? countdown : (int?)null,
            elapsed_seconds = seconds, total_price = price, rate_per_hour = s.Rate, seconds_remaining = Math.Max(0, remaining),
            low_balance = remaining < 600,
            mic = new { available = true, port = (int)pc["mic_port"]!, key = s.MicKey },
            leave_screen_seconds_ago = s.LeaveScreenAt is { } at ? (int)(DateTime.UtcNow - at).TotalSeconds : (int?)null,
            coupon = s.Coupon is { } c ? new
            {
                name = (string)c.Type["name"]!, free_now = c.SecondsLeft > seconds, free_seconds_left = Math.Max(0, c.SecondsLeft - seconds),
                free_until = (string?)null, expires_at = $"{c.Ends:yyyy-MM-dd HH:mm}", includes_peak = (bool)c.Type["includes_peak"]!,
                note = (string?)"เล่นฟรีด้วยคูปอง",
            } : null,
        };
    }

    public JsonObject Player(string username) =>
        Data["players"]!.AsArray().Select(p => p!.AsObject()).First(p => (string)p["username"]! == username);

    public object Me(JsonObject p) => new
    {
        username = (string)p["username"]!,
        email = (string)p["email"]!,
        balance = (decimal)p["balance"]!,
        session = Sessions.TryGetValue((string)p["username"]!, out var s) ? SessionJson(s, p) : null,
        coupon_count = Held(p).Count,
    };

    public string FilePath(string relative) => Path.GetFullPath(Path.Combine(dataDir, relative));

    /// <summary>An absolute URL on the host the caller used, so the app sees its own server.</summary>
    public string Url(HttpContext c, string path) =>
        path.StartsWith("http") ? path : $"{c.Request.Scheme}://{c.Request.Host}{path}";

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public static string? BearerToken(HttpContext c) =>
        c.Request.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ") ? h["Bearer ".Length..] : null;

    /// <summary>Runs the endpoint for the token's player, or answers 401.</summary>
    public IResult Authorized(HttpContext c, Func<JsonObject, IResult> endpoint)
    {
        lock (this)
            return BearerToken(c) is { } token && Tokens.TryGetValue(token, out var user)
                ? endpoint(Player(user))
                : Results.Json(new { message = "Unauthenticated." }, statusCode: 401);
    }

    public static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

    public static IResult Page(string title, string body, int status = 200) => Results.Content(
        $"<!doctype html><html lang=\"th\"><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head>" +
        $"<body><main><h1>{WebUtility.HtmlEncode(title)}</h1>{body}</main></body></html>",
        "text/html; charset=utf-8", statusCode: status);
}
