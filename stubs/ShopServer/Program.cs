// STAND-IN for the shop's server: the /api/app/* calls the app makes, in the snake_case JSON that
// ApiClient reads, and the site pages LoginWindow walks. State is kept in memory, seeded from
// shop-data.json (or the file given as --data). Errors come as the real server sends them: a JSON
// body {"message": "..."} in Thai, and 401 for a missing or unknown token. Sign-in on the site is a
// plain stand-in: it signs in the first player of the data file.
//   dotnet run --project stubs/ShopServer -- --urls http://localhost:8000 [--data FILE]
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using ShopServer;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

// The data file and the files it names: --data is absolute or from the project root (five up from
// bin/Debug/net10.0); by default this folder's shop-data.json.
var dataPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../..", app.Configuration["data"] ?? "stubs/ShopServer/shop-data.json"));
var shop = new Shop(JsonNode.Parse(File.ReadAllText(dataPath))!.AsObject(), Path.GetDirectoryName(dataPath)!);

app.MapSignIn(shop);
app.MapSessions(shop);
app.MapCoupons(shop);

app.MapGet("/api/app/version", (HttpContext c) =>
{
    var v = shop.Data["version"]!;
    var installer = shop.FilePath((string)v["installer"]!);
    return Results.Json(new
    {
        latest = (string)v["latest"]!,
        minimum = (string)v["minimum"]!,
        download_url = shop.Url(c, "/files/" + Path.GetFileName(installer)),
        social_logins = v["social_logins"]!.AsArray().Select(s => (string)s!).ToList(),
        sha256 = File.Exists(installer) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installer))) : null,
    });
});

app.MapGet("/api/app/me", (HttpContext c) => shop.Authorized(c, p => Results.Json(shop.Me(p))));

app.MapGet("/api/app/announcements", (HttpContext c) => shop.Authorized(c, _ => Results.Json(new
{
    announcements = shop.Data["announcements"]!.AsArray().Select(a => new
    {
        id = (int)a!["id"]!,
        version = (string)a["version"]!,
        title = (string)a["title"]!,
        body = (string)a["body"]!,
        image_url = a["image"] is { } image ? shop.Url(c, "/files/" + (string)image!) : null,
        link_url = a["link_url"] is { } link ? shop.Url(c, (string)link!) : null,
        link_label = (string?)a["link_label"],
    }),
})));

app.MapPost("/api/app/logout", (HttpContext c) => shop.Authorized(c, player =>
{
    shop.Tokens.TryRemove(Shop.BearerToken(c)!, out _);
    return Results.Json(new { ok = true });
}));

// The news picture and the installer, from the data file's folder.
app.MapGet("/files/{name}", (string name) =>
{
    var installer = shop.FilePath((string)shop.Data["version"]!["installer"]!);
    var path = Path.GetFileName(installer) == name ? installer : shop.FilePath(Path.GetFileName(name));
    return File.Exists(path)
        ? Results.File(path, name.EndsWith(".png") ? "image/png" : "application/octet-stream")
        : Shop.Error(404, "ไม่พบไฟล์");
});

app.MapGet("/news/{id}", (int id) => Shop.Page("ข่าวจากร้าน", $"<p>ข่าวที่ {id}</p>"));

app.Run();
