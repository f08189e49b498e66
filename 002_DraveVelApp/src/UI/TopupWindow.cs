using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DraveVel.App.UI;

/// <summary>
/// A payment page in its own window. WebView2 starts with no browser chrome — no address bar, no tabs,
/// no history buttons — and its user data folder is private to the program, so it has none of the user's
/// browser sessions. Popups open in the user's own browser; dev tools, context menus, the status bar and
/// autofill are off. Closing the window deletes the cookies.
/// </summary>
public sealed class TopupWindow : Form
{
    private readonly Uri _server;
    private readonly string _url;
    private bool _closing;
    private readonly bool _coupons;
    public bool Paid { get; private set; }
    public bool Bought { get; private set; }

    private readonly WebView2 _web = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = Theme.Background,
    };
    private readonly Label _notice = Theme.Label("", 9.5f, Theme.Success, FontStyle.Bold);

    public TopupWindow(string serverUrl, string signedUrl, string title = "เติมเงิน", bool coupons = false)
    {
        _server = new Uri(serverUrl);
        _url = signedUrl;
        _coupons = coupons;
        Text = "ZB Cloud Cafe · " + title;
        Icon = Theme.AppIcon;
        Size = new Size(560, 860);
        MinimumSize = new Size(420, 600);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Background;

        // The notice bar sits above the web view; the web view fills what is left.
        var bar = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = Theme.Surface, Padding = new Padding(12, 6, 12, 0) };
        bar.Controls.Add(_notice);
        Controls.Add(_web);
        Controls.Add(bar);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.UseDarkTitleBar(this);
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Its own user data folder under the program's data directory keeps this page's cookies
        // and storage apart from the user's browser profiles.
        var env = await CoreWebView2Environment.CreateAsync(null, System.IO.Path.Combine(AppSettings.DataDir, "WebView2-topup"));
        await _web.EnsureCoreWebView2Async(env);
        var core = _web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        // A popup is never a tab of this window — it opens in the user's own browser.
        core.NewWindowRequested += (_, args) => { args.Handled = true; OpenExternal(args.Uri); };
        core.NavigationCompleted += OnNavigationCompleted;
        core.Navigate(_url);
    }

    /// <summary>Once the checkout page has carried us back to an app screen, the window has done its job.</summary>
    private async void OnNavigationCompleted(object? _, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Navigations still finishing while the window closes, or during the 2.5 s delay before
        // closing, must not run the checks again.
        if (_closing) return;
        // Only pages on the configured server's scheme, host and port count as app screens;
        // checkout pages on other origins are ignored here.
        if (!Uri.TryCreate(_web.Source?.AbsoluteUri, UriKind.Absolute, out var uri) || !SameOrigin(uri)) return;
        // Trimming the trailing slash makes the site root come out as "", which the top-up branch
        // treats as an app screen.
        string path = uri.AbsolutePath.TrimEnd('/');

        if (_coupons)
        {
            // A voucher purchase ends on the market page with its status chip saying so.
            if (path != "/market") return;
            string? note;
            try { note = await _web.CoreWebView2.ExecuteScriptAsync("(document.querySelector('main [role=status]')?.textContent ?? '').includes('ซื้อคูปอง')"); }
            catch (InvalidOperationException) { return; }
            // ExecuteScriptAsync returns the result as JSON, so a true boolean comes back as the
            // string "true".
            if (note == "true")
            {
                Bought = true;
                _notice.Text = "✓ ซื้อคูปองสำเร็จ กำลังกลับไปที่โปรแกรม…";
                await Task.Delay(2500);
                Finish();
            }
            return;
        }

        // Any return to an app screen means the checkout is over, success or not.
        if (path is "/market" or "/dashboard" or "")
        {
            Finish();
            return;
        }
        // The checkout page itself reports the outcome in a data attribute.
        if (path.StartsWith("/topup/", StringComparison.OrdinalIgnoreCase))
        {
            string? status;
            try { status = await _web.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-status]')?.dataset.status ?? ''"); }
            catch (InvalidOperationException) { return; }
            // The status comes back as a JSON string with its quotes, hence the Trim.
            if (status?.Trim('"') == "successful")
            {
                Paid = true;
                _notice.Text = "✓ เติมเงินสำเร็จ กำลังกลับไปที่โปรแกรม…";
                await Task.Delay(2500);
                Finish();
            }
        }
    }

    private void Finish()
    {
        // Makes Finish idempotent: a second successful navigation cannot call Close twice.
        if (_closing) return;
        _closing = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _closing = true; // the browser going away must not read as Cancel either
        // CoreWebView2 is null if the window closes before initialisation finishes; cookies are
        // cleared on every close, success or not.
        try { _web.CoreWebView2?.CookieManager.DeleteAllCookies(); }
        catch (InvalidOperationException) { }
        base.OnFormClosing(e);
    }

    private bool SameOrigin(Uri uri) =>
        uri.Scheme == _server.Scheme && uri.Host.Equals(_server.Host, StringComparison.OrdinalIgnoreCase) && uri.Port == _server.Port;

    /// <summary>
    /// Process.Start with UseShellExecute hands the URL to the shell, which would open any scheme;
    /// the http/https check limits what reaches it.
    /// </summary>
    private static void OpenExternal(string url)
    {
        // Only web links, opened in the browser the user chose — never allow follow-through to an OS handler
        // (a checkout popup could in principle point at a UNC path).
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}
