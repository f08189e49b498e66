using System.Net;
using System.Net.Sockets;
using DraveVel.App.Api;
using DraveVel.Shared;

namespace DraveVel.App;

public sealed class SessionOrchestrator
{
    readonly ApiClient _api;
    readonly ServicePipeClient _service;
    readonly MoonlightLauncher _moonlight;
    readonly bool _lanTestMode;
    int? _tunnelForSession;

    public MicSender Mic { get; } = new();

    /// <summary>
    /// In LAN test mode the tunnel is unused.
    /// </summary>
    public SessionOrchestrator(ApiClient api, ServicePipeClient service, MoonlightLauncher moonlight, bool lanTestMode = false)
    {
        _lanTestMode = lanTestMode;
        _api = api;
        _service = service;
        _moonlight = moonlight;
        Mic.Failed += message => MicError = message;
    }

    /// <summary>
    /// Raised with a line of player-facing text as each step starts.
    /// </summary>
    public event Action<string>? Progress;

    /// <summary>
    /// Whether the process running our streaming client is actually running.
    /// </summary>
    public bool IsStreaming => _moonlight.IsStreaming;

    /// <summary>
    /// Process id of the streaming client, for finding its window.
    /// </summary>
    public int? StreamProcessId => _moonlight.StreamProcessId;

    public async Task EnsureTunnelAsync(Session session, CancellationToken ct)
    {
        // In LAN test mode there is no service and tunnel; the host is reached directly.
        if (_lanTestMode) return;

        // The service is checked first so a missing or broken service is reported before any VPN
        // config is fetched.
        var status = await _service.StatusAsync(ct);
        if (!status.Ok)
            throw new ApiException(ServiceError(status.Error));

        // A tunnel that is already up for this session is kept; only a different
        // session brings a new one up.
        if (_tunnelForSession == session.Id && status.State == "up")
            return;

        Progress?.Invoke("กำลังเชื่อมต่อ VPN…");
        var wireguard = await _api.WireGuardAsync(ct);
        var response = await _service.UpAsync(wireguard.Config, ct);
        if (!response.Ok)
            throw new ApiException(ServiceError(response.Error));
        // Recorded only after the service confirms, so a failed bring-up is retried on the next
        // call.
        _tunnelForSession = session.Id;
    }

    /// <summary>
    /// Polls the host until its Sunshine responds on the VPN, or the session's countdown runs out.
    /// </summary>
    public async Task WaitForHostAsync(Session session, CancellationToken ct)
    {
        Progress?.Invoke($"กำลังเปิดเครื่อง {session.Pc.Name}…");

        var start = DateTime.UtcNow;
        // Without a countdown from the server, a fresh boot is allowed for.
        var deadline = start.AddSeconds(Math.Max(60, session.ConnectSecondsLeft ?? 420));

        while (DateTime.UtcNow < deadline)
        {
            if (await CanReachAsync(session.Pc.Host, session.Pc.Port, ct))
                return;
            // Each attempt waits up to 2 seconds in CanReachAsync plus this 3 seconds, so roughly
            // one try per 3 to 5 seconds.
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
        }

        throw new ApiException("เครื่องในร้านยังไม่ตอบสนอง กรุณาลองใหม่ หรือติดต่อร้าน");
    }

    /// <summary>
    /// Connect + make sure the host is awake + pair + start streaming.
    /// </summary>
    public async Task PlayAsync(Session session, CancellationToken ct)
    {
        await EnsureTunnelAsync(session, ct);
        await WaitForHostAsync(session, ct);

        if (_moonlight.NeedsPreparing)
        {
            Progress?.Invoke("กำลังเตรียม Moonlight (ครั้งแรกเท่านั้น)…");
            await _moonlight.PrepareAsync();
        }

        // Pairing is per pc: when this one is not paired, earlier pairings are forgotten and
        // pairing is tried, and tried once more if it fails.
        if (!_moonlight.IsPaired(session.Pc.Host, session.Id))
        {
            // Pairings kept for a different pc are forgotten before pairing with this one.
            _moonlight.ForgetPairings();
            Progress?.Invoke("กำลังจับคู่กับเครื่อง…");
            if (!await TryPairAsync(session, ct))
            {
                Progress?.Invoke("กำลังจับคู่กับเครื่องอีกครั้ง…");
                _moonlight.ForgetPairings();
                if (!await TryPairAsync(session, ct))
                    throw new ApiException("จับคู่กับเครื่องไม่สำเร็จ กรุณากด \"จับคู่ Moonlight ใหม่\" ด้านล่าง");
            }
        }

        Progress?.Invoke("กำลังเปิดหน้าจอเกม…");
        // Only a stream that is not already running restarts the idle clock.
        if (!_moonlight.IsStreaming) StreamOpenedUtc = DateTime.UtcNow;
        _moonlight.StartStream(session.Pc.Host);
        Progress?.Invoke("พร้อมเล่น 🎮" + StartMic(session));
    }

    async Task<bool> TryPairAsync(Session session, CancellationToken ct)
    {
        try
        {
            return await _moonlight.PairAsync(session.Pc.Host, session.Id,
                pin => _api.SubmitPairingPinAsync(pin, ct), ct);
        }
        catch (ApiException) when (!ct.IsCancellationRequested)
        {
            // A pin the server did not take counts as a failed attempt.
            return false;
        }
    }

    /// <summary>
    /// When the stream currently running was asked for, for the idle check to read.
    /// </summary>
    public DateTime StreamOpenedUtc { get; private set; }

    /// <summary>
    /// Closes the stream when the server says the session is idle, and only then.
    /// </summary>
    public bool LeaveScreenIfAsked(Session session)
    {
        if (session.LeaveScreenSecondsAgo is not { } secondsAgo || !_moonlight.IsStreaming) return false;

        // A request from before this stream, or from too close after it opened, is left alone.
        if (DateTime.UtcNow.AddSeconds(-secondsAgo) < StreamOpenedUtc.AddSeconds(2)) return false;
        // The mic goes to the station this stream reached, so it is stopped with the stream.
        Mic.Stop();
        _moonlight.CloseStream();
        return true;
    }

    /// <summary>
    /// Last mic failure, surfaced once per session in the progress line.
    /// </summary>
    public string? MicError { get; private set; }

    string StartMic(Session session)
    {
        MicError = null;
        var settings = StreamSettings.Load(AppSettings.StreamSettingsPath);
        // Mic is off unless both the local setting and the session allow it; these cases stay
        // silent in the progress line.
        if (!settings.MicEnabled || session.Mic is null) return "";
        var key = session.Mic.Available ? MicProtocol.ParseKey(session.Mic.Key) : null;
        if (key is null || !IPAddress.TryParse(session.Pc.Host, out var host)) return "";
        try
        {
            // A sender still running from an earlier stream is kept.
            if (!Mic.IsSending)
                Mic.Start(settings.MicDeviceId, settings.MicGainPercent, new IPEndPoint(host, session.Mic.Port), key);
            return "";
        }
        catch (InvalidOperationException ex)
        {
            MicError = ex.Message;
            // The text is appended after the ready message, so a mic failure does not stop play.
            return " · ไมค์ยังไม่พร้อม";
        }
    }

    public Task QuitGameAsync(string? host)
    {
        Mic.Stop();
        return host is null ? Task.CompletedTask : _moonlight.QuitAppAsync(host);
    }

    public async Task TearDownAsync()
    {
        Mic.Stop();
        _moonlight.CloseStream();
        // LAN test mode never brought a tunnel up, so it must never be asked to take
        // one down either; the service is not part of this workflow.
        if (!_lanTestMode)
            await _service.DownAsync(default);
        _tunnelForSession = null;
    }

    /// <summary>True when the host's Sunshine accepts a TCP connection.</summary>
    static async Task<bool> CanReachAsync(string host, int port, CancellationToken ct)
    {
        using var client = new TcpClient();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(2));
            await client.ConnectAsync(host, port, timeout.Token);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            return false;
        }
    }

    static string ServiceError(string code) => code switch
    {
        "service_unavailable" or "service_timeout"
            => "บริการ ZB Cloud Cafe ในเครื่องไม่ทำงาน กรุณาติดตั้งแอปใหม่หรือรีสตาร์ทเครื่อง",
        "wireguard_missing"
            => "ไม่พบ WireGuard ในเครื่อง กรุณาติดตั้งแอป ZB Cloud Cafe ใหม่",
        string c when c.StartsWith("invalid_config")
            => "ไฟล์ตั้งค่าการเชื่อมต่อไม่ถูกต้อง กรุณาติดต่อร้าน",
        _ => $"เชื่อมต่อ VPN ไม่สำเร็จ ({code})",
    };
}
