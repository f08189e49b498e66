using System.Net;
using DraveVel.App.Api;
using DraveVel.Shared;

namespace DraveVel.App.UI;

/// <summary>
/// A running session: started from a zone, watched by polling, played through SessionOrchestrator,
/// and stopped; the station's mouse mode follows through ScreenSwitchKey.
/// </summary>
public sealed partial class MainForm
{
    private Session? _session;
    private bool _playing, _polling;
    private CancellationTokenSource? _play;
    /// <summary>
    /// Poll period of the running session, in milliseconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer _sessionTimer = new() { Interval = 3000 };

    // The session view's parts, made anew with each session screen.
    private Label _sessionTitle = null!, _sessionStatus = null!, _sessionTime = null!, _sessionMoney = null!,
        _sessionRemaining = null!, _sessionNote = null!, _progress = null!;
    private PillButton _playButton = null!, _repairButton = null!, _stopButton = null!, _muteButton = null!;

    private readonly MoonlightLauncher _moonlight;
    private readonly SessionOrchestrator _orchestrator;
    private readonly ScreenSwitchKey _screenSwitch;

    /// <summary>Where the station is asked about the game's focus: the session's PC, under its mic key.</summary>
    private ScreenSwitchKey.FocusTarget? FocusTarget() =>
        _session is { Mic: { } mic } s && IPAddress.TryParse(s.Pc.Host, out var host) && MicProtocol.ParseKey(mic.Key) is { } key
            ? new ScreenSwitchKey.FocusTarget(host, mic.Port, key)
            : null;

    private void ProgressLine(string text, Color color)
    {
        // Progress can be reported off the UI thread, so the call is moved onto it.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => ProgressLine(text, color)));
            return;
        }
        // The label can already be gone once the session view has been replaced by another screen.
        if (_progress is null || _progress.IsDisposed) return;
        _progress.ForeColor = color;
        _progress.Text = text;
    }

    private Control SessionScreen()
    {
        const int pad = 24, inner = 620;
        var screen = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
        var card = new RoundedPanel { FillColor = Theme.Surface, BorderColor = Theme.Border, Radius = 16, Location = new Point(32, 28), Width = inner + pad * 2 };
        _sessionTitle = Theme.Label("", 15f, null, FontStyle.Bold);
        _sessionStatus = Theme.Label("", 10.5f, Theme.Success, FontStyle.Bold);
        _sessionTime = Theme.Label("", 10.5f);
        _sessionMoney = Theme.Label("", 10.5f, Theme.Gold);
        _sessionRemaining = Theme.Label("", 10f);
        _sessionNote = Theme.Label("", 9.5f, Theme.Warning);
        _progress = Theme.Label("", 10f, Theme.Muted);
        var y = 20;
        foreach (var label in new[] { _sessionTitle, _sessionStatus, _sessionTime, _sessionMoney, _sessionRemaining, _sessionNote, _progress })
        {
            label.MaximumSize = new Size(inner, 0);
            label.Location = new Point(pad, y);
            y += label == _sessionTitle ? 40 : label == _progress ? 34 : 28;
            card.Controls.Add(label);
        }

        _playButton = Theme.Button("▶ เล่น", primary: true, width: 150, height: 42);
        _playButton.Click += async (_, _) => await PlayAsync();
        _repairButton = Theme.Button("จับคู่ Moonlight ใหม่", width: 190, height: 42);
        _repairButton.Click += async (_, _) => await RepairAsync();
        var quit = Theme.Button("ออกจากเกม", width: 130, height: 42);
        quit.Click += async (_, _) =>
        {
            await _orchestrator.QuitGameAsync(_session?.Pc.Host);
            ProgressLine("ออกจากเกมแล้ว", Theme.Muted);
            if (_session is { } s) UpdateSession(s);
        };
        _stopButton = Theme.Button("หยุดเล่น", width: 130, height: 42);
        _stopButton.Click += async (_, _) => await StopSessionAsync();
        _muteButton = Theme.Button("", width: 150, height: 36);
        // Below the button row: its top (y + 8), the 42 px buttons, then a 10 px gap.
        _muteButton.Location = new Point(pad, y + 8 + 42 + 10);
        _muteButton.Click += (_, _) =>
        {
            _orchestrator.Mic.Muted = !_orchestrator.Mic.Muted;
            if (_session is { } s) UpdateSession(s);
        };
        card.Controls.Add(_muteButton);
        var x = pad;
        foreach (var button in new[] { _playButton, _repairButton, quit, _stopButton })
        {
            button.Location = new Point(x, y + 8);
            x += button.Width + 10;
            card.Controls.Add(button);
        }
        // Row top offset, buttons, gap, the 36 px mute button, then 24 px bottom margin.
        card.Height = y + 8 + 42 + 10 + 36 + 24;
        screen.Controls.Add(card);
        return screen;
    }

    private void ShowSession(Session session)
    {
        _zonesTimer.Stop();
        // The view is built only when no session is shown yet; later calls just refresh its
        // labels.
        if (_session is null) ShowScreen(SessionScreen());
        UpdateSession(session);
        _sessionTimer.Start();
    }

    private void UpdateSession(Session s)
    {
        _session = s;
        _sessionTitle.Text = $"🖥️ {s.Pc.Name} · โซน {s.Pc.Zone}";
        _sessionStatus.Text = s.StatusLabel + (s.IsStarting && s.ConnectSecondsLeft is { } left ? $" · อีกประมาณ {left} วินาที" : "");
        _sessionStatus.ForeColor = s.IsActive ? Theme.Success : Theme.Warning;
        _sessionTime.Text = "เวลาที่เล่น " + TimeSpan.FromSeconds(s.ElapsedSeconds).ToString(@"hh\:mm\:ss");
        _sessionMoney.Text = $"ค่าเล่น {Theme.Money(s.TotalPrice)} เครดิต · {Theme.Money(s.RatePerHour)} เครดิต/ชม.";
        var remaining = TimeSpan.FromSeconds(s.SecondsRemaining);
        // TotalHours keeps counting past a day: 90,000 s reads 25 ชม. 0 นาที, not 1.
        _sessionRemaining.Text = $"เครดิตพอเล่นอีก {(int)remaining.TotalHours} ชม. {remaining.Minutes} นาที" + (s.LowBalance ? " · เครดิตใกล้หมด กรุณาเติมเงิน" : "");
        _sessionRemaining.ForeColor = s.LowBalance ? Theme.Danger : Theme.Text;
        var notes = new List<string>();
        if (s.Paused) notes.Add("⏸ พักการเล่นอยู่" + (s.PauseReason is { } why ? ": " + why : ""));
        if (s.IdleEndMinutes > 0) notes.Add($"ไม่มีการใช้งาน เซสชันจะจบเองใน {s.IdleEndMinutes} นาที");
        if (s.Coupon is { } coupon)
            notes.Add($"🎟️ {coupon.Name}" + (coupon.FreeNow ? $" · ฟรีอีก {TimeSpan.FromSeconds(coupon.FreeSecondsLeft):h\\:mm\\:ss}" : "") + (coupon.Note is { } n ? " · " + n : ""));
        if (_orchestrator.MicError is { } micError) notes.Add("🎤 " + micError);
        _sessionNote.Text = string.Join("  ", notes);
        _muteButton.Visible = _orchestrator.Mic.IsSending;
        _muteButton.Text = _orchestrator.Mic.Muted ? "🔇 เปิดเสียงไมค์" : "🎤 ปิดเสียงไมค์";

        (_status.Text, _status.ForeColor) = s.Paused ? ("พักอยู่", Theme.Warning)
            : s.IsStarting ? ("กำลังเปิดเครื่อง", Theme.Warning)
            : s.IsActive ? ("กำลังเล่น", Theme.AccentHover)
            : (s.StatusLabel, Theme.Muted);
        _playButton.Visible = !_orchestrator.IsStreaming;
        // Both stay disabled while a play attempt runs, so neither can start a second one.
        _playButton.Enabled = _repairButton.Enabled = !_playing;
    }

    private async Task StartSessionAsync(Zone zone)
    {
        try
        {
            ShowSession(await _api.StartAsync(zone.Id));
        }
        catch (ApiException ex)
        {
            if (!SignedOutBy(ex)) HomeMessage(ex.Message, Theme.Danger);
            return;
        }
        // Reached only when the start call succeeded.
        await PlayAsync();
    }

    private async Task PlayAsync()
    {
        // _playing is set before the first await, so repeated clicks, or a repair during a play,
        // return here.
        if (_session is not { } session || _playing || _orchestrator.IsStreaming) return;
        _playing = true;
        _playButton.Enabled = _repairButton.Enabled = false;
        // Kept in _play so EndSessionAsync can cancel it; the catch below swallows only a
        // cancellation of this token.
        var cts = _play = new CancellationTokenSource();
        try
        {
            await _orchestrator.PlayAsync(session, cts.Token);
        }
        catch (ApiException ex)
        {
            if (!SignedOutBy(ex)) ProgressLine(ex.Message, Theme.Danger);
        }
        catch (InvalidOperationException ex)
        {
            // MoonlightLauncher's own words: Moonlight is missing or would not start.
            ProgressLine(ex.Message, Theme.Danger);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
        }
        finally
        {
            _playing = false;
            // Brings the play and repair buttons back in step with the new state.
            if (_session is { } now) UpdateSession(now);
        }
    }

    private async Task RepairAsync()
    {
        if (_playing) return;
        // The next play has to pair with Moonlight again from the start.
        _moonlight.ForgetPairings();
        await PlayAsync();
    }

    private async Task PollSessionAsync()
    {
        // A poll can outlast the 3 s tick; _polling keeps ticks from overlapping.
        if (_polling || _session is null) return;
        _polling = true;
        try
        {
            var session = await _api.SessionAsync();
            // The session was ended while the call was under way, so its answer is dropped.
            if (_session is null) return;
            // The server has no running session for this account.
            if (session is null)
            {
                await EndSessionAsync("เซสชันจบแล้ว", Theme.Muted);
                return;
            }
            // The mic goes to the station of this stream only: a stream that ended takes it along.
            if (!_orchestrator.IsStreaming) _orchestrator.Mic.Stop();
            UpdateSession(session);
            if (_orchestrator.LeaveScreenIfAsked(session))
                ProgressLine("ร้านขอให้ออกจากหน้าจอ ปิดหน้าจอเกมแล้ว · กด ▶ เล่น เพื่อกลับเข้าเกม", Theme.Warning);
            // The mouse mode follows whether a stream is open and since when.
            _screenSwitch.Update(_orchestrator.IsStreaming, _orchestrator.StreamOpenedUtc);
        }
        catch (ApiException ex)
        {
            // A missed poll is tried again on the next tick; only a lost sign-in ends the view.
            SignedOutBy(ex);
        }
        finally
        {
            _polling = false;
        }
    }

    private async Task StopSessionAsync()
    {
        StopResponse stop;
        // Disabled during the call so a second click cannot send another stop.
        _stopButton.Enabled = false;
        try
        {
            stop = await _api.StopAsync();
        }
        catch (ApiException ex)
        {
            if (!SignedOutBy(ex)) ProgressLine(ex.Message, Theme.Danger);
            return;
        }
        finally
        {
            _stopButton.Enabled = true;
        }
        var balance = stop.Balance is { } b ? $" · คงเหลือ {Theme.Money(b)} เครดิต" : "";
        await EndSessionAsync($"จบการเล่น {stop.Ended.Minutes} นาที · {Theme.Money(stop.Ended.TotalPrice)} เครดิต{balance}", Theme.Success);
    }

    /// <summary>Closes the stream and the tunnel and goes back to the zones.</summary>
    private async Task EndSessionAsync(string message, Color color)
    {
        // _session is cleared first, so a poll still in flight drops its answer instead of
        // redrawing the view.
        _sessionTimer.Stop();
        _session = null;
        _play?.Cancel();
        // With no stream the station's mouse mode is put back before the stream and tunnel are
        // closed.
        _screenSwitch.Update(false, default);
        await _orchestrator.TearDownAsync();
        // No account is signed in any more, so there is no home screen to return to.
        if (_me is null) return;
        ShowScreen(HomeScreen(message, color));
        await RefreshAccountAsync();
    }
}
