/*
 * Hosts the server's sign-in pages in an embedded WebView2 window and links the signed-in account
 * to a device code. The window opens either the given verification page or a start path built from
 * the server URL. Navigation handlers keep browsing on the server's origin or Discord hosts. Other
 * links go to the system browser, and Google sign-in continues there with a notice shown. After a
 * same-origin landing page loads, the window moves to the link page. Once that page loads, it
 * sends one request that carries the device code in a header.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DraveVel.App.UI;

public sealed class LoginWindow : Form
{
    private readonly Uri _server;
    private readonly string _userCode;
    private readonly string _deviceCode;
    private readonly string _firstUrl;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Theme.Background };
    private readonly Label _notice = Theme.Label("", 9.5f, Theme.Warning);
    /// <summary>
    /// This flag is set before the device request goes out, so later completed navigations,
    /// including that request's own, do not send it again.
    /// </summary>
    private bool _deviceApprovalSent;

    public LoginWindow(string serverUrl, string verificationUrl, string userCode, string deviceCode, string? via = null)
    {
        _server = new Uri(serverUrl);
        _userCode = userCode;
        _deviceCode = deviceCode;
        // When via is given, a start URL built from it replaces the verification URL; for example,
        // via "register" yields /app/link/start/register?code=... and also selects the
        // registration title.
        _firstUrl = via is null ? verificationUrl : StartUrl(serverUrl, via, userCode);
        Text = via == "register" ? "ZB Cloud Cafe · สมัครสมาชิก" : "ZB Cloud Cafe · เข้าสู่ระบบ";
        Icon = Theme.AppIcon;
        Size = new Size(520, 820);
        MinimumSize = new Size(420, 600);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Background;
        var topBar = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = Theme.Surface, Padding = new Padding(12, 6, 12, 0) };
        topBar.Controls.Add(_notice);
        Controls.Add(_web);
        Controls.Add(topBar);
    }

    public static bool IsAvailable()
    {
        try
        {
            // When no runtime is installed, this call throws WebView2RuntimeNotFoundException,
            // which is caught below and reported as false.
            return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch (WebView2RuntimeNotFoundException)
        {
            return false;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.UseDarkTitleBar(this);
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The browser profile is stored in a WebView2 folder under the app data directory, so
        // cookies and saved passwords carry over between runs.
        var environment = await CoreWebView2Environment.CreateAsync(null,
            Path.Combine(AppSettings.DataDir, "WebView2"));
        await _web.EnsureCoreWebView2Async(environment);
        var core = _web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = true;
        // Popups never open a second web window; their URI goes to OpenExternal, which ignores
        // anything that is not http or https.
        core.NewWindowRequested += (_, args) => { args.Handled = true; OpenExternal(args.Uri); };
        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += OnNavigationCompleted;
        core.Navigate(_firstUrl);
    }

    public static string StartUrl(string serverUrl, string via, string userCode) =>
        new Uri(new Uri(serverUrl), "/app/link/start/" + via + "?code=" + Uri.EscapeDataString(userCode)).AbsoluteUri;

    // External safety rule: Google authentication opens the user's real browser.
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // A target that does not parse as an absolute URI is cancelled outright.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target))
        {
            e.Cancel = true;
            return;
        }
        if (SameOrigin(target))
        {
            // Same-origin pages load normally except /auth/google paths, which restart in the
            // external browser through the google start URL.
            if (target.AbsolutePath.StartsWith("/auth/google", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                ContinueInBrowser("Google ต้องเข้าสู่ระบบผ่านเบราว์เซอร์ — เปิดให้แล้ว ทำต่อในเบราว์เซอร์ได้เลย");
            }
            return;
        }
        if (target.Host.Equals("discord.com", StringComparison.OrdinalIgnoreCase)
            || target.Host.EndsWith(".discord.com", StringComparison.OrdinalIgnoreCase))
        {
            return; // Discord account login inside WebView is acceptable
        }
        // Every other host is blocked here. Hosts containing "google" get the browser notice, and
        // the rest open externally.
        e.Cancel = true;
        if (target.Host.Contains("google", StringComparison.OrdinalIgnoreCase))
            ContinueInBrowser("Google ต้องเข้าสู่ระบบผ่านเบราว์เซอร์ — เปิดให้แล้ว ทำต่อในเบราว์เซอร์ได้เลย");
        else
            OpenExternal(target.AbsoluteUri);
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (_deviceApprovalSent)
            return;
        // This check reads the window's current Source rather than the event, and it skips
        // off-origin pages such as Discord.
        if (!Uri.TryCreate(_web.Source?.AbsoluteUri, UriKind.Absolute, out var uri) || !SameOrigin(uri))
            return;
        var path = uri.AbsolutePath.TrimEnd('/');
        // Trimming '/' turns the root "/" into an empty path, so the home page, /market,
        // /dashboard and any /topup page all redirect to the link page.
        if (path.Length == 0 || path == "/market" || path == "/dashboard" || path.StartsWith("/topup", StringComparison.OrdinalIgnoreCase))
        {
            _web.CoreWebView2.Navigate(new Uri(_server, "/app/link?code=" + Uri.EscapeDataString(_userCode)).AbsoluteUri);
            return;
        }
        if (path.Equals("/app/link", StringComparison.OrdinalIgnoreCase))
        {
            _deviceApprovalSent = true;
            var url = new Uri(_server, "/app/link/device?code=" + Uri.EscapeDataString(_userCode)).AbsoluteUri;
            var core = _web.CoreWebView2;
            // The device code is sent only as a request header, never in the URL.
            var request = core.Environment.CreateWebResourceRequest(url, "GET", null, "X-DraveVel-Device: " + _deviceCode);
            core.NavigateWithWebResourceRequest(request);
        }
    }

    private void ContinueInBrowser(string message)
    {
        _notice.Text = message;
        // The google start URL is opened in place of the cancelled target, so the external flow
        // keeps the user code.
        OpenExternal(StartUrl(_server.AbsoluteUri, "google", _userCode));
    }

    private bool SameOrigin(Uri uri) =>
        uri.Scheme == _server.Scheme && uri.Host.Equals(_server.Host, StringComparison.OrdinalIgnoreCase) && uri.Port == _server.Port;

    private static void OpenExternal(string? url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            // With UseShellExecute set, the URL goes to the user's default browser.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
