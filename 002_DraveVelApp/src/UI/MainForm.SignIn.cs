/*
 * Builds the sign-in card and runs its two ways in: a name and password sent straight to the API,
 * or a device-code sign-in in which the site approves a short code while this polls for a token.
 * Both hand the token to CompleteSignInAsync. Both flows write the card's one status line through
 * SignInMessage. _deviceLogin holds the running device sign-in's cancellation, and _pollNow the
 * current wait, which ActivateFromLink completes to poll at once.
 */
using DraveVel.App.Api;

namespace DraveVel.App.UI;

/// <summary>The sign-in screen: name and password, or the shop's site through LoginWindow.</summary>
public sealed partial class MainForm
{
    private const int CardWidth = 420;

    /// <summary>Set by the update check; its SocialLogins decide the site sign-in buttons.</summary>
    private VersionInfo? _version;

    private Label? _signInMessage;
    /// <summary>
    /// Cancellation for the device sign-in in progress; a new one cancels the previous, and closing
    /// the LoginWindow early cancels it too.
    /// </summary>
    private CancellationTokenSource? _deviceLogin;
    /// <summary>
    /// A new source is made for every wait, so completing it cuts short only the wait now running.
    /// </summary>
    private TaskCompletionSource<bool>? _pollNow;

    private void ShowSignIn(string? message = null)
    {
        var screen = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
        var card = new RoundedPanel { FillColor = Theme.Surface, BorderColor = Theme.Border, Radius = 16, Width = CardWidth };
        const int pad = 28, inner = CardWidth - pad * 2;

        var title = Theme.Label("เข้าสู่ระบบ", 17f, null, FontStyle.Bold);
        title.Location = new Point(pad, 24);
        var login = new InputBox("ชื่อผู้ใช้หรืออีเมล", password: false) { Bounds = new Rectangle(pad, 72, inner, 46) };
        var password = new InputBox("รหัสผ่าน", password: true) { Bounds = new Rectangle(pad, login.Bottom + 10, inner, 46) };
        var submit = Theme.Button("เข้าสู่ระบบ", primary: true, width: inner, height: 44);
        submit.Location = new Point(pad, password.Bottom + 16);
        submit.Click += async (_, _) => await PasswordSignInAsync(login.Text.Trim(), password.Text, submit);
        password.Box.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            submit.PerformClick();
        };

        _signInMessage = Theme.Label(message ?? "", 9.5f, Theme.Danger);
        // Height 0 sets no height limit, so long messages wrap at the inner width.
        _signInMessage.MaximumSize = new Size(inner, 0);
        _signInMessage.Location = new Point(pad, submit.Bottom + 10);

        var divider = new Divider { Text = "หรือ", Bounds = new Rectangle(pad, submit.Bottom + 52, inner, 20) };
        card.Controls.AddRange([title, login, password, submit, _signInMessage, divider]);

        var y = divider.Bottom + 14;
        // One button per entry in SocialLogins, stacked 10 apart; with no update info or no
        // entries, the register link follows the divider.
        foreach (var via in _version?.SocialLogins ?? [])
        {
            var button = SocialButton(via, inner);
            button.Location = new Point(pad, y);
            card.Controls.Add(button);
            y = button.Bottom + 10;
        }

        var register = new LinkLabel
        {
            Text = "ยังไม่มีบัญชี? สมัครสมาชิก", AutoSize = true, Font = Theme.Font(9.5f),
            LinkColor = Theme.AccentHover, ActiveLinkColor = Theme.AccentTo, BackColor = Color.Transparent,
            Location = new Point(pad, y + 6),
        };
        register.LinkClicked += async (_, _) => await DeviceSignInAsync("register");
        card.Controls.Add(register);
        card.Height = register.Bottom + 24;

        screen.Controls.Add(card);
        // The card stays in the middle of the window as it is resized.
        void Center() => card.Location = new Point(Math.Max(0, (screen.Width - card.Width) / 2), Math.Max(16, (screen.Height - card.Height) / 2));
        screen.Resize += (_, _) => Center();
        ShowScreen(screen);
        // With a 1100-wide screen the 420-wide card sits at x = 340; the top is held at least 16
        // down so a tall card never rises past the edge.
        Center();
        // Focus is posted through BeginInvoke so it runs after the new screen is in place.
        BeginInvoke(new Action(() => login.Box.Focus()));
    }

    /// <summary>A site sign-in button: the brand's mark drawn beside its name.</summary>
    private PillButton SocialButton(string via, int width)
    {
        // Only google and discord get a display name and a drawn mark; any other value is shown as
        // given, beside a blank mark.
        var name = via switch { "google" => "Google", "discord" => "Discord", _ => via };
        var button = new PillButton { Text = "เข้าสู่ระบบด้วย " + name, Kind = PillKind.Secondary, Size = new Size(width, 44), Radius = 12 };
        var image = new Bitmap(20, 20);
        using (var g = Graphics.FromImage(image))
        {
            g.Clear(Theme.Surface);
            if (via == "google") Glyphs.Google(g, new Rectangle(1, 1, 18, 18));
            else if (via == "discord") Glyphs.Discord(g, new Rectangle(0, 1, 20, 18));
        }
        var mark = new PictureBox { Image = image, Size = image.Size, Location = new Point(16, 12), BackColor = Theme.Surface, Cursor = Cursors.Hand };
        // The picture takes clicks over its own area, so they are passed on to the button.
        mark.Click += (_, _) => button.PerformClick();
        button.Controls.Add(mark);
        button.Click += async (_, _) => await DeviceSignInAsync(via);
        return button;
    }

    private void SignInMessage(string text, Color color)
    {
        // The async flows may finish after the sign-in screen has been replaced, so a missing or
        // disposed label is skipped.
        if (_signInMessage is null || _signInMessage.IsDisposed) return;
        _signInMessage.ForeColor = color;
        _signInMessage.Text = text;
    }

    private async Task PasswordSignInAsync(string login, string password, PillButton submit)
    {
        // The login was trimmed by the caller, so a login of only spaces counts as empty here.
        if (login == "" || password == "")
        {
            SignInMessage("กรุณากรอกชื่อผู้ใช้และรหัสผ่าน", Theme.Danger);
            return;
        }
        submit.Enabled = false;
        SignInMessage("กำลังเข้าสู่ระบบ…", Theme.Muted);
        try
        {
            var result = await _api.PasswordLoginAsync(login, password, Environment.MachineName);
            if (result.Token is { } token)
                await CompleteSignInAsync(token);
            else
                SignInMessage("เข้าสู่ระบบไม่สำเร็จ กรุณาลองใหม่", Theme.Danger);
        }
        catch (ApiException ex)
        {
            SignInMessage(ex.Message, Theme.Danger);
        }
        finally
        {
            // Going on to the next screen disposes the button, so it is only re-enabled if it
            // still exists.
            if (!submit.IsDisposed) submit.Enabled = true;
        }
    }

    /// <summary>
    /// Sign-in through the shop's site: the site approves this device's code, in LoginWindow where it
    /// can run or else in the browser, while this polls for the token.
    /// </summary>
    private async Task DeviceSignInAsync(string? via)
    {
        _deviceLogin?.Cancel();
        var cts = _deviceLogin = new CancellationTokenSource();
        DeviceLoginStart start;
        try
        {
            start = await _api.StartLoginAsync(Environment.MachineName, cts.Token);
        }
        catch (ApiException ex)
        {
            SignInMessage(ex.Message, Theme.Danger);
            return;
        }

        LoginWindow? window = null;
        if (LoginWindow.IsAvailable())
        {
            window = new LoginWindow(_settings.ServerUrl, start.VerificationUrl, start.UserCode, start.DeviceCode, via);
            // Closing the window before the site approved gives up this sign-in.
            window.FormClosed += (_, _) => { if (_me is null) cts.Cancel(); };
            window.Show(this);
        }
        else
        {
            // Without a via the plain verification page opens; with one, StartUrl builds that
            // site's start page with the user code.
            OpenBrowser(via is null ? start.VerificationUrl : LoginWindow.StartUrl(_settings.ServerUrl, via, start.UserCode));
        }
        SignInMessage($"รอยืนยันการเข้าสู่ระบบบนเว็บร้าน… รหัส {start.UserCode}", Theme.Muted);

        var interval = start.Interval;
        var deadline = DateTime.UtcNow.AddSeconds(start.ExpiresIn);
        try
        {
            while (DateTime.UtcNow < deadline)
            {
                // Returns early when ActivateFromLink completes _pollNow, and throws once cts is
                // cancelled, which ends the loop through the outer catch.
                await WaitOrPollNowAsync(interval, cts.Token);
                TokenResult result;
                try
                {
                    result = await _api.PollTokenAsync(start.DeviceCode, cts.Token);
                }
                catch (Exception ex) when (ex is ApiException || ex is TaskCanceledException && !cts.IsCancellationRequested)
                {
                    // Too many requests, a server fault, offline or slow: wait longer before asking again.
                    interval = Math.Min(Math.Max(interval, 1) * 2, 60);
                    // The wait doubles up to 60 seconds: 5 goes to 10, 20, 40, 60, and 0 becomes
                    // 2. The filter leaves a cancellation by cts to the outer catch.
                    continue;
                }
                if (result.Interval is { } next) interval = next;
                // Both statuses keep polling, at whatever interval the line above left.
                if (result.Status is "pending" or "slow_down") continue;

                if (window is { IsDisposed: false }) window.Close();
                // Only approved with a token signs in; expired gets its own message, any other
                // status a general one.
                if (result is { Status: "approved", Token: { } token })
                    await CompleteSignInAsync(token);
                else
                    SignInMessage(result.Status == "expired" ? "หมดเวลายืนยัน กรุณาเริ่มใหม่" : "การเข้าสู่ระบบไม่สำเร็จ กรุณาเริ่มใหม่", Theme.Danger);
                return;
            }
            if (window is { IsDisposed: false }) window.Close();
            SignInMessage("หมดเวลายืนยัน กรุณาเริ่มใหม่", Theme.Danger);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // An attempt cancelled by a newer one or by closing the window just clears the status
            // line.
            SignInMessage("", Theme.Muted);
        }
    }

    /// <summary>Waits the poll interval, or less when ActivateFromLink asks for a check now.</summary>
    private async Task WaitOrPollNowAsync(int seconds, CancellationToken ct)
    {
        var now = _pollNow = new TaskCompletionSource<bool>();
        await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(seconds), ct), now.Task);
        // WhenAny does not throw for a cancelled delay, so the cancellation is raised here.
        ct.ThrowIfCancellationRequested();
    }
}
