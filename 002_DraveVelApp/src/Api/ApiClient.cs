using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DraveVel.App.Api;

/// <summary>
/// REST client for /api/app/*. JSON is snake_case, so options use SnakeCaseLower.
/// </summary>
public sealed class ApiClient : IDisposable
{
    private readonly HttpClient _http;

    /// <summary>
    /// PropertyNameCaseInsensitive lets PascalCase or mixed-case keys still bind;
    /// AllowReadingFromString accepts numbers the server sends quoted, such as "30" for an
    /// interval.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    /// <summary>Bearer token; null until login completes.</summary>
    public string? Token { get; set; }

    public ApiClient(string serverUrl)
    {
        // The 30-second timeout applies to every call, including image downloads; when it expires
        // without caller cancellation, SendAsync reports it as the slow-server message.
        _http = new HttpClient
        {
            // Always end with the trailing slash so relative paths resolve under /api/app/.
            BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/api/app/"),
            Timeout = TimeSpan.FromSeconds(30)
        };
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("DraveVel", Application.ProductVersion.Split('+')[0]));
    }

    // ----- endpoints -----

    public Task<DeviceLoginStart> StartLoginAsync(string deviceName, CancellationToken ct = default)
        => SendAsync<DeviceLoginStart>(HttpMethod.Post, "login-requests", new { device_name = deviceName }, ct, auth: false);

    public async Task<TokenResult> PollTokenAsync(string deviceCode, CancellationToken ct = default)
    {
        // 202/410 are protocol states (still pending / expired), not errors; raw call so the body stays
        // readable. Only 429 and 5xx count as hard failures for the poller's back-off logic.
        HttpResponseMessage response;
        try
        {
            // This call uses no bearer token, since polling happens before login completes.
            response = await _http.PostAsJsonAsync("token", new { device_code = deviceCode }, Json, ct);
        }
        catch (HttpRequestException)
        {
            // Timeouts and cancellation are not caught here and reach the caller as
            // TaskCanceledException.
            throw new ApiException(OfflineMessage);
        }
        using (response)
        {
            var status = (int)response.StatusCode;
            // 4xx other than 429 falls through to body parsing, so a pending or expired status in
            // the body is read like a success.
            if (status is 429 or >= 500)
                throw new ApiException(await ErrorMessageAsync(response, ct), response.StatusCode);
            // An empty or null JSON body becomes an "invalid" status so the caller always gets a
            // result to switch on.
            return await response.Content.ReadFromJsonAsync<TokenResult>(Json, ct) ?? new TokenResult("invalid", null, null, null);
        }
    }

    public Task<TokenResult> PasswordLoginAsync(string login, string password, string deviceName, CancellationToken ct = default)
        => SendAsync<TokenResult>(HttpMethod.Post, "login", new { login, password, device_name = deviceName }, ct, auth: false);

    public Task<Me> MeAsync(CancellationToken ct = default)
        => SendAsync<Me>(HttpMethod.Get, "me", null, ct);

    public Task<ZonesResponse> ZonesAsync(CancellationToken ct = default)
        => SendAsync<ZonesResponse>(HttpMethod.Get, "zones", null, ct);

    public async Task<Session?> SessionAsync(CancellationToken ct = default)
        => (await SendAsync<SessionEnvelope>(HttpMethod.Get, "session", null, ct)).Session;

    /// <summary>
    /// The null-forgiving operator assumes a successful start always carries a session; a missing
    /// one surfaces later as a null reference.
    /// </summary>
    public async Task<Session> StartAsync(int zoneId, CancellationToken ct = default)
        => (await SendAsync<SessionEnvelope>(HttpMethod.Post, $"zones/{zoneId}/start", null, ct)).Session!;

    public Task<WireGuardConfig> WireGuardAsync(CancellationToken ct = default)
        => SendAsync<WireGuardConfig>(HttpMethod.Get, "session/wireguard", null, ct);

    public Task<StopResponse> StopAsync(CancellationToken ct = default)
        => SendAsync<StopResponse>(HttpMethod.Post, "session/stop", null, ct);

    /// <summary>
    /// The body is read as JsonElement and discarded; only success or failure matters.
    /// </summary>
    public Task SubmitPairingPinAsync(string pin, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "session/pair", new { pin }, ct);

    /// <summary>Single-use store-site ticket; caller opens the returned URL in the system browser.</summary>
    public Task<WebLink> WebLinkAsync(string to, CancellationToken ct = default)
        => SendAsync<WebLink>(HttpMethod.Post, "web-link", new { to }, ct);

    public Task<MyCouponsResponse> CouponsAsync(CancellationToken ct = default)
        => SendAsync<MyCouponsResponse>(HttpMethod.Get, "coupons", null, ct);

    public Task<HistoryResponse> HistoryAsync(CancellationToken ct = default)
        => SendAsync<HistoryResponse>(HttpMethod.Get, "history", null, ct);

    public Task<ZoneCoupons> ZoneCouponsAsync(int zoneId, CancellationToken ct = default)
        => SendAsync<ZoneCoupons>(HttpMethod.Get, $"zones/{zoneId}/coupons", null, ct);

    // request_id makes a retried purchase idempotent server-side (prevents double-charging a timeout).
    public Task<CouponBought> BuyCouponAsync(int couponTypeId, int zoneId, Guid requestId, CancellationToken ct = default)
        => SendAsync<CouponBought>(HttpMethod.Post, $"coupon-types/{couponTypeId}/buy",
            new { zone_id = zoneId, request_id = requestId.ToString(), activate = true }, ct);

    public Task<CodeRedeemed> RedeemCodeAsync(string code, CancellationToken ct = default)
        => SendAsync<CodeRedeemed>(HttpMethod.Post, "credit-code", new { code }, ct);

    public Task<AnnouncementsResponse> AnnouncementsAsync(CancellationToken ct = default)
        => SendAsync<AnnouncementsResponse>(HttpMethod.Get, "announcements", null, ct);

    /// <summary>Best-effort announcement thumbnail. SSRF guard: only absolute URLs on the same
    /// scheme/host/port as the configured server; never throws (nulls on any failure).</summary>
    private const int MaxImageBytes = 8_000_000; // advertised size / defensive re-check (a lying
    // server could otherwise hand BCL a decompression bomb: "800x600 PNG" that's really gigabytes)
    private const int MaxImageSide = 4096;

    public async Task<Image?> ImageAsync(string url, CancellationToken ct = default)
    {
        // Relative URLs are rejected outright, and scheme, host and port must all match
        // BaseAddress, so a default port and the same port given explicitly both compare equal.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != _http.BaseAddress!.Scheme ||
            !uri.Host.Equals(_http.BaseAddress!.Host, StringComparison.OrdinalIgnoreCase) ||
            uri.Port != _http.BaseAddress!.Port)
            return null;
        try
        {
            using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            // A missing Content-Length yields null, and null > MaxImageBytes is false, so that
            // case passes on to the capped read loop.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MaxImageBytes) return null;

            // Buffer under the cap. HTTP/2 can omit Content-Length, so a lying or buggy server could
            // stream infinitely — trusting the advertised length alone is not a size guarantee.
            using var body = await response.Content.ReadAsStreamAsync(ct);
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int n;
            while ((n = await body.ReadAsync(chunk, ct)) > 0)
            {
                // Checked before writing so the buffer never exceeds MaxImageBytes; a body of
                // exactly 8,000,000 bytes is accepted, one byte more returns null.
                if (buffer.Length + n > MaxImageBytes) return null;
                buffer.Write(chunk, 0, n);
            }

            // Rewind before decoding; FromStream reads from the current position.
            buffer.Position = 0;
            using var decoded = Image.FromStream(buffer, useEmbeddedColorManagement: false, validateImageData: true);
            // Each side is capped at 4096, so a 4096x4096 image passes and 4097 wide is rejected.
            if (decoded.Width > MaxImageSide || decoded.Height > MaxImageSide) return null;
            // Copying into a new Bitmap detaches the result from the buffer stream, which is
            // disposed on return; GDI+ images built from a stream need that stream kept open.
            return new Bitmap(decoded);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
                                     or ArgumentException or OutOfMemoryException)
        {
            return null;
        }
    }

    public Task LogoutAsync(CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "logout", null, ct);

    /// <summary>Update check; intentionally unauthenticated (the app polls it even signed-out).</summary>
    public Task<VersionInfo> VersionAsync(CancellationToken ct = default)
        => SendAsync<VersionInfo>(HttpMethod.Get, "version", null, ct, auth: false);

    // ----- core -----

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct, bool auth = true)
    {
        using var request = new HttpRequestMessage(method, path);
        if (auth)
        {
            // Fails before any network traffic, so an authenticated call made while signed out
            // never reaches the server.
            if (string.IsNullOrEmpty(Token))
                throw new UnauthorizedApiException();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }
        if (body is not null)
            request.Content = JsonContent.Create(body, options: Json);

        HttpResponseMessage response;
        try
        {
            // With the default completion option the whole body is buffered before returning, so
            // the timeout also covers the body download.
            response = await _http.SendAsync(request, ct);
        }
        catch (HttpRequestException)
        {
            throw new ApiException(OfflineMessage);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Timeout distinct from user-cancel: plain-language copy instead of the HttpClient slang.
            throw new ApiException("เซิร์ฟเวอร์ตอบช้าเกินไป กรุณาลองใหม่");
        }
        using (response)
        {
            // 401 gets its own exception type ahead of the general failure path so callers can
            // tell an expired sign-in from other errors.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new UnauthorizedApiException();
            if (!response.IsSuccessStatusCode)
                throw new ApiException(await ErrorMessageAsync(response, ct), response.StatusCode);

            // A JSON "null" body comes back as default(T) despite the null-forgiving operator.
            return (await response.Content.ReadFromJsonAsync<T>(Json, ct))!;
        }
    }

    /// <remarks>
    /// The server may return raw English error text; that must never reach the user.
    /// Bodies already in Thai are trusted; otherwise map by status.
    /// </remarks>
    private const string OfflineMessage = "เชื่อมต่อเซิร์ฟเวอร์ร้านไม่ได้ กรุณาตรวจสอบอินเทอร์เน็ต";

    private static async Task<string> ErrorMessageAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var status = (int)response.StatusCode;
        // 503 is mapped before the body is read, so any server text for maintenance is ignored.
        if (status == 503)
            return "ร้านปิดปรับปรุงชั่วคราว กรุณาลองใหม่ภายหลัง";

        string? message = null;
        try
        {
            var body = await response.Content.ReadFromJsonAsync<ErrorBody>(Json, ct);
            message = body?.Message;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Unparseable error body; fall through to the status mapping below.
        }

        // Thai check first so benign English like a plain 404 never reaches the user raw.
        var hasThai = message is not null && Regex.IsMatch(message, @"[\u0E00-\u0E7F]");
        // Non-Thai server text is never shown: 5xx and 429 get their own words, any other status
        // shows its code, e.g. "(404)".
        return hasThai ? message! : status switch
        {
            >= 500 => "เซิร์ฟเวอร์ร้านขัดข้อง กรุณาลองใหม่ภายหลัง",
            429 => "ทำรายการถี่เกินไป กรุณารอสักครู่แล้วลองใหม่",
            _ => $"เกิดข้อผิดพลาด ({status})"
        };
    }

    public void Dispose() => _http.Dispose();
}
