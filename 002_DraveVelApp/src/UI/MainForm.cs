using System.ComponentModel;
using System.Diagnostics;
using DraveVel.App.Api;

namespace DraveVel.App.UI;

/// <summary>
/// The program's one main window; Program creates it and hands a second launch to ActivateFromLink.
/// A header with the account and the ☰ menu sits above a body that shows one screen at a time:
/// sign-in, or the signed-in home.
/// </summary>
public sealed partial class MainForm : Form
{
    private readonly AppSettings _settings;
    private readonly ApiClient _api;

    private readonly Panel _header = new() { Dock = DockStyle.Top, Height = 64, BackColor = Theme.Surface };
    private readonly Panel _body = new() { Dock = DockStyle.Fill, BackColor = Theme.Background, AutoScroll = true };
    private readonly FlowLayoutPanel _account = new()
    {
        Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
        Padding = new Padding(0, 14, 12, 0), BackColor = Color.Transparent, Visible = false,
    };
    private readonly Label _username = Theme.Label("", 10.5f, null, FontStyle.Bold);
    private readonly Label _balance = Theme.Label("", 10.5f, Theme.Gold, FontStyle.Bold);
    private readonly Label _coupons = Theme.Label("", 9.5f, Theme.Muted);
    private readonly StatusPill _status = new() { ForeColor = Theme.Success };
    private readonly PillButton _menuButton = new() { Text = "☰", Kind = PillKind.Ghost, Size = new Size(40, 36), Radius = 10 };
    private readonly ContextMenuStrip _menu = new()
    {
        Renderer = new ToolStripProfessionalRenderer(new DarkMenuColors()), ShowImageMargin = false, Font = Theme.Font(10f),
    };

    /// <summary>The signed-in account; null while signed out.</summary>
    private Me? _me;

    public MainForm(AppSettings settings)
    {
        _settings = settings;
        _api = new ApiClient(settings.ServerUrl);
        _moonlight = new MoonlightLauncher(settings);
        _orchestrator = new SessionOrchestrator(_api, new ServicePipeClient(), _moonlight, settings.LanTestMode);
        _orchestrator.Progress += line => ProgressLine(line, Theme.Muted);
        _screenSwitch = new ScreenSwitchKey(() => _orchestrator.StreamProcessId, FocusTarget);
        _zonesTimer.Tick += async (_, _) => await LoadZonesAsync();
        _sessionTimer.Tick += async (_, _) => await PollSessionAsync();

        Text = "ZB Cloud Cafe";
        Icon = Theme.AppIcon;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1100, 720);
        MinimumSize = new Size(900, 600);
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Font(10f);

        var brand = Theme.Label("ZB Cloud Cafe", 15f, Theme.Text, FontStyle.Bold);
        brand.Location = new Point(20, 18);
        // Opaque labels: Mono leaves ghosts of transparent text that is redrawn.
        foreach (var label in new[] { brand, _username, _balance, _coupons })
        {
            label.Margin = new Padding(10, 9, 4, 0);
            label.BackColor = Theme.Surface;
        }
        _status.Margin = new Padding(8, 3, 4, 0);
        _menuButton.Margin = new Padding(8, 0, 0, 0);
        _menuButton.Click += (_, _) => _menu.Show(_menuButton, new Point(_menuButton.Width - _menu.PreferredSize.Width, _menuButton.Height + 4));
        _account.Controls.AddRange([_menuButton, _status, _coupons, _balance, _username]);
        _header.Controls.AddRange([_account, brand]);
        _header.Paint += (_, e) =>
        {
            using var line = new Pen(Theme.Border);
            e.Graphics.DrawLine(line, 0, _header.Height - 1, _header.Width, _header.Height - 1);
        };
        AddShopMenuItems();
        AddMenuItem("ตั้งค่าภาพและไมค์", ShowSettings);
        AddMenuItem("ออกจากระบบ", async () => await SignOutAsync());

        Controls.Add(_body);
        Controls.Add(_header);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.UseDarkTitleBar(this);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (!await CheckUpdateAsync()) return;
        await ResumeAsync();
    }

    /// <summary>
    /// A second launch (or a sign-in finished in the browser) brings this window forward and checks
    /// the sign-in again at once.
    /// </summary>
    public void ActivateFromLink()
    {
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Show();
        BringToFront();
        Activate();
        if (_me is null)
            _pollNow?.TrySetResult(true);
        else
            _ = RefreshAccountAsync();
    }

    /// <summary>Signs in with the saved token when there is one, else shows the sign-in screen.</summary>
    private async Task ResumeAsync()
    {
        if (TokenStore.Load() is { } token)
            await SignInWithAsync(token);
        else
            ShowSignIn();
    }

    private async Task CompleteSignInAsync(string token)
    {
        TokenStore.Save(token);
        await SignInWithAsync(token);
    }

    private async Task SignInWithAsync(string token)
    {
        _api.Token = token;
        try
        {
            ShowSignedIn(await _api.MeAsync());
        }
        catch (ApiException ex)
        {
            if (!SignedOutBy(ex)) ShowSignIn(ex.Message);
        }
    }

    private void ShowSignedIn(Me me)
    {
        UpdateAccount(me);
        if (me.Session is { } session)
            ShowSession(session);
        else
            ShowScreen(HomeScreen());
        _ = ShowNewsAsync();
    }

    private async Task RefreshAccountAsync()
    {
        try
        {
            UpdateAccount(await _api.MeAsync());
        }
        catch (ApiException ex)
        {
            SignedOutBy(ex);
        }
    }

    private void UpdateAccount(Me me)
    {
        _me = me;
        _username.Text = "👤 " + me.Username;
        _balance.Text = Theme.Money(me.Balance) + " เครดิต";
        _coupons.Text = $"🎟️ {me.CouponCount} คูปอง";
        if (_session is null)
        {
            _status.ForeColor = Theme.Success;
            _status.Text = "พร้อมเล่น";
        }
        _account.Visible = true;
    }

    /// <summary>An expired or revoked sign-in, from any call, returns to the sign-in screen.</summary>
    private bool SignedOutBy(Exception ex)
    {
        if (ex is not UnauthorizedApiException) return false;
        SignOutLocally(ex.Message);
        return true;
    }

    private async Task SignOutAsync()
    {
        try
        {
            await _api.LogoutAsync();
        }
        catch (ApiException)
        {
            // Signed out here either way; the server forgets the token on its own in time.
        }
        SignOutLocally(null);
    }

    private void SignOutLocally(string? message)
    {
        _zonesTimer.Stop();
        CloseCoupons();
        if (_session is not null)
        {
            _sessionTimer.Stop();
            _session = null;
            _play?.Cancel();
            _ = _orchestrator.TearDownAsync();
        }
        TokenStore.Clear();
        _api.Token = null;
        _me = null;
        _account.Visible = false;
        ShowSignIn(message);
    }

    private void ShowScreen(Control screen)
    {
        Native.SuspendDrawing(_body);
        foreach (Control old in _body.Controls.Cast<Control>().ToList())
            old.Dispose();
        _body.Controls.Add(screen);
        Native.ResumeDrawing(_body);
    }

    private void AddMenuItem(string text, Action click)
    {
        var item = new ToolStripMenuItem(text) { ForeColor = Theme.Text };
        item.Click += (_, _) => click();
        _menu.Items.Add(item);
    }

    /// <summary>A fixed dialog in the program's dark look, laid out by its caller.</summary>
    private static Form DarkDialog(string title, bool autoScroll = false)
    {
        var dialog = new Form
        {
            Text = "ZB Cloud Cafe · " + title, Icon = Theme.AppIcon, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
            BackColor = Theme.Background, ForeColor = Theme.Text, Font = Theme.Font(10f), AutoScroll = autoScroll,
        };
        dialog.HandleCreated += (_, _) => Theme.UseDarkTitleBar(dialog);
        return dialog;
    }

    /// <summary>Opens a web page in the player's browser; only http and https are handed on.</summary>
    private void OpenBrowser(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return;
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            MessageBox.Show(this, "เปิดเบราว์เซอร์ไม่ได้ กรุณาเปิดลิงก์นี้เอง:\n" + uri.AbsoluteUri, Text);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _deviceLogin?.Cancel();
            _play?.Cancel();
            _zonesTimer.Dispose();
            _sessionTimer.Dispose();
            try
            {
                _screenSwitch.Dispose();
            }
            catch (InvalidCastException)
            {
                // Mono's NativeWindow cannot destroy the handle of a plain (non-control) window; the
                // switch has already stopped asking and let go of its hotkey by then.
            }
            _orchestrator.Mic.Dispose();
            _api.Dispose();
            _menu.Dispose();
        }
        base.Dispose(disposing);
    }
}
