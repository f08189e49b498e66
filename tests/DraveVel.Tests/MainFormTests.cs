/*
 * Drives MainForm end to end against a FakeShop server. Each test opens the window on the shop's
 * URL, steers it through its controls with the Ui helpers, and then checks both the screen text
 * and the requests the shop recorded. TokenStore and NewsSeenStore are files on disk that the app
 * also reads, so each test sets them before opening a window. The "app data" collection stops
 * xUnit from running these tests in parallel with others that use the same data folder. The tests
 * cover sign-in, the account header, sign-out and revocation, the update dialog and the news
 * dialog.
 */
using System.IO;
using DraveVel.App;
using DraveVel.App.UI;

namespace DraveVel.Tests;

/// <summary>The sign-in, account, update and news jobs, through the main window as Program opens it.</summary>
[Collection("app data")]
public class MainFormTests
{
    /// <summary>
    /// Only ServerUrl is set, and Show starts the window's start-up work: the token check, the
    /// update check and the news check. Callers own the returned form and dispose it.
    /// </summary>
    private static MainForm Open(FakeShop shop)
    {
        var form = new MainForm(new AppSettings { ServerUrl = shop.Url });
        form.Show();
        return form;
    }

    /// <summary>
    /// Waits for exactly two InputBox controls, then takes the first as the user name and the
    /// second as the password. The button is found by its label, so renaming it breaks every test
    /// that signs in this way.
    /// </summary>
    private static void SignInWithPassword(MainForm form, string password)
    {
        Ui.WaitUntil(() => Ui.All(form).OfType<InputBox>().Count() == 2, "the sign-in screen");
        var boxes = Ui.All(form).OfType<InputBox>().ToList();
        boxes[0].Text = "somchai";
        boxes[1].Text = password;
        Ui.All(form).OfType<PillButton>().First(b => b.Text == "เข้าสู่ระบบ").PerformClick();
    }

    /// <summary>
    /// Stores announcement "n-1" as seen so that its dialog does not open over the screens under
    /// test. The news test is the one test that does not call this.
    /// </summary>
    private static void CloseNews() => NewsSeenStore.Add("n-1");

    [Fact]
    public void Start_resumes_a_saved_token_or_shows_sign_in() => Ui.Run(() =>
    {
        using var shop = new FakeShop();
        CloseNews();
        // With no token saved the window must stop at sign-in. After FakeShop.Token is saved, a
        // second window must skip sign-in and greet the account.
        TokenStore.Clear();
        using (var form = Open(shop))
            Ui.WaitUntil(() => Ui.All(form).OfType<InputBox>().Any(), "the sign-in screen without a token");

        TokenStore.Save(FakeShop.Token);
        using (var form = Open(shop))
            Ui.WaitUntil(() => Ui.Shows(form, "สวัสดี somchai"), "the home screen with the saved token");
        // The account request proves that the saved token was sent to the server, not just read
        // from disk.
        Assert.Contains("GET /api/app/me", shop.Requests);
    });

    [Fact]
    public void Header_shows_the_account() => Ui.Run(() =>
    {
        using var shop = new FakeShop();
        CloseNews();
        TokenStore.Save(FakeShop.Token);
        using var form = Open(shop);
        // The expected balance text uses a thousands separator and one decimal place.
        Ui.WaitUntil(() => Ui.Shows(form, "1,234.5 เครดิต"), "the balance");
        Assert.True(Ui.Shows(form, "somchai"));
        Assert.True(Ui.Shows(form, "3 คูปอง"));
        // Single throws if the header ever holds more than one StatusPill.
        Assert.Equal("พร้อมเล่น", Ui.All(form).OfType<StatusPill>().Single().Text);
    });

    [Fact]
    public void Password_sign_in_shows_the_servers_refusal_then_saves_the_token() => Ui.Run(() =>
    {
        using var shop = new FakeShop();
        CloseNews();
        TokenStore.Clear();
        using var form = Open(shop);
        // A refused password must leave no token on disk. The same window is then reused, so after
        // a refusal the form must still accept a second attempt.
        SignInWithPassword(form, "wrong");
        Ui.WaitUntil(() => Ui.Shows(form, "ชื่อผู้ใช้หรือรหัสผ่านไม่ถูกต้อง"), "the refusal");
        Assert.Null(TokenStore.Load());

        SignInWithPassword(form, "zb1234");
        Ui.WaitUntil(() => Ui.Shows(form, "สวัสดี somchai"), "signed in");
        Assert.Equal(FakeShop.Token, TokenStore.Load());
    });

    [Fact]
    public void Site_sign_in_approves_the_device_in_LoginWindow_and_polls_the_token() => Ui.Run(() =>
    {
        using var shop = new FakeShop();
        CloseNews();
        TokenStore.Clear();
        using var form = Open(shop);
        // The site buttons load after the window opens, so the test waits for one whose label
        // contains "Discord" before clicking it.
        Ui.WaitUntil(() => Ui.All(form).OfType<PillButton>().Any(b => b.Text.Contains("Discord")), "the site buttons");
        Ui.All(form).OfType<PillButton>().First(b => b.Text.Contains("Discord")).PerformClick();

        // The timeout is 30 seconds because this path runs through LoginWindow, which approves the
        // device, and then through the window polling for the token.
        Ui.WaitUntil(() => Ui.Shows(form, "สวัสดี somchai"), "signed in through the site", 30);
        // The device id must reach the shop in the request header.
        Assert.Equal("dev-1", shop.DeviceHeader);
        Assert.Contains("GET /dashboard", shop.Requests); // the landing page, sent on to /app/link
        Assert.Equal(FakeShop.Token, TokenStore.Load());
        // LoginWindow must have closed by the time the token arrives.
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is LoginWindow);
    });

    [Fact]
    public void Sign_out_and_a_revoked_token_return_to_sign_in() => Ui.Run(() =>
    {
        using var shop = new FakeShop();
        CloseNews();
        TokenStore.Save(FakeShop.Token);
        using var form = Open(shop);
        Ui.WaitUntil(() => Ui.Shows(form, "สวัสดี somchai"), "signed in");
        // Signing out from the menu must both post the logout and delete the stored token.
        Ui.Menu(form, "ออกจากระบบ");
        Ui.WaitUntil(() => Ui.All(form).OfType<InputBox>().Any(), "the sign-in screen");
        Assert.Contains("POST /api/app/logout", shop.Requests);
        Assert.Null(TokenStore.Load());

        SignInWithPassword(form, "zb1234");
        Ui.WaitUntil(() => Ui.Shows(form, "สวัสดี somchai"), "signed in again");
        // TokenRevoked makes the shop refuse the token, and ActivateFromLink starts the re-check.
        // A refused token must send the user back to sign-in and delete the stored copy.
        shop.TokenRevoked = true;
        form.ActivateFromLink(); // re-checks the account
        Ui.WaitUntil(() => Ui.Shows(form, "กรุณาเข้าสู่ระบบอีกครั้ง"), "sent back to sign in");
        Assert.Null(TokenStore.Load());
    });

    [Fact]
    public void An_update_below_latest_can_be_skipped_one_below_minimum_cannot() => Ui.Run(() =>
    {
        // Latest 9.0.0 with the default minimum makes an optional offer. Setting Minimum to 9.0.0
        // later turns the same version into a required one.
        using var shop = new FakeShop { Latest = "9.0.0" };
        CloseNews();
        TokenStore.Clear();
        // Each distinct dialog title is joined with its ControlBox value. "True" marks a dialog
        // the user may close, and "False" marks one they may not.
        var offers = new List<string>();
        var closed = new List<Control>();
        // The download fails its SHA-256 here; its message box is answered and the dialog ends as Abort.
        using var answer = Ui.OnDialog<Form>(d =>
        {
            if (d is UpdateDialog u && !offers.Contains(u.Text + u.ControlBox)) offers.Add(u.Text + u.ControlBox);
            // Fires only in the delayed-download phase, and only once. The dialog's controls are
            // copied out before Close so their text can still be read after the dialog is gone.
            if (d is UpdateDialog && shop.DownloadDelayMs > 0 && closed.Count == 0)
            {
                closed.AddRange(Ui.All(d));
                d.Close();
            }
            // Message boxes are matched by type name and closed at once, so the hash-failure
            // message never blocks the test.
            if (d.GetType().Name.Contains("MessageBox")) d.Close();
        });
        using (var form = Open(shop))
            Ui.WaitUntil(() => Ui.All(form).OfType<InputBox>().Any(), "sign-in after the optional update");

        shop.Minimum = "9.0.0";
        var closing = Open(shop);
        // A required update that fails must close the program instead of reaching sign-in. The
        // window being either disposed or hidden counts as closed.
        Ui.WaitUntil(() => closing.IsDisposed || !closing.Visible, "the program closing without the required update");
        // Exactly two offers, in this order: first the optional one, then the required one.
        Assert.Equal(["ZB Cloud Cafe · อัปเดต 9.0.0True", "ZB Cloud Cafe · อัปเดต 9.0.0False"], offers);
        Assert.Contains("GET /files/setup.exe", shop.Requests);

        // Closed by its title bar while the download still waits for its answer, the dialog ends
        // the download, so the late answer is never read (no progress) nor handed to the installer.
        (shop.Minimum, shop.DownloadDelayMs) = ("1.0.0", 1500);
        using (var form = Open(shop))
        {
            Ui.WaitUntil(() => Ui.All(form).OfType<InputBox>().Any(), "sign-in after the dialog is closed");
            // The test waits 2.5 s, longer than the 1.5 s delay, so the late answer has surely
            // arrived before anything is checked.
            var answered = DateTime.UtcNow.AddSeconds(2.5);
            Ui.WaitUntil(() => DateTime.UtcNow > answered, "the download's answer");
        }
        // The first captured control must still hold the dialog's starting status text.
        Assert.Equal("กำลังอัปเดตโปรแกรมเป็นเวอร์ชัน 9.0.0…", closed[0].Text);
    });

    [Fact]
    public void News_is_shown_once_with_its_picture() => Ui.Run(() =>
    {
        using var shop = new FakeShop();
        // Deleting the seen list makes "n-1" count as new again.
        File.Delete(Path.Combine(AppSettings.DataDir, "news-seen.json"));
        TokenStore.Save(FakeShop.Token);
        var shown = new List<string>();
        using (Ui.OnDialog<Form>(d =>
        {
            // Dialogs without the announcement's title text are ignored.
            if (!Ui.Shows(d, "โซนใหม่")) return;
            var picture = Ui.All(d).OfType<PictureBox>().Single().Image;
            // Records the picture's size and whether two other pieces of text appear, giving for
            // example "40x20 True True".
            shown.Add($"{picture.Width}x{picture.Height} {Ui.Shows(d, "เปิดแล้ว")} {Ui.Shows(d, "อ่านต่อ")}");
            d.Close();
        }))
        {
            using (var form = Open(shop))
                Ui.WaitUntil(() => NewsSeenStore.Load().Contains("n-1"), "the news marked seen");
            using (var form = Open(shop))
            {
                // The second window makes the second announcements request overall. One more
                // second gives a wrongly repeated dialog time to open and be recorded; a single
                // entry in shown proves it did not.
                Ui.WaitUntil(() => shop.Requests.Count(r => r == "GET /api/app/announcements") == 2, "the second check");
                var settled = DateTime.UtcNow.AddSeconds(1);
                Ui.WaitUntil(() => DateTime.UtcNow > settled, "a second for a dialog to open");
            }
        }
        Assert.Equal(["40x20 True True"], shown);
    });
}
