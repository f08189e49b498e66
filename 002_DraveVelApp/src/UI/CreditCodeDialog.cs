/*
 * Shows a dialog where the user types a credit code and redeems it through a callback that the
 * caller supplies. Clicking the use button or pressing Enter runs SubmitAsync, which trims the
 * code, awaits the callback and writes the outcome into a result label. On success it records
 * NewBalance and clears the input, while the dialog stays open for another code. A busy flag and
 * the disabled button allow only one redemption at a time.
 */
using System.Text.Json;
using DraveVel.App.Api;

namespace DraveVel.App.UI;

/// <summary>
/// Redeem a credit code.
///
/// On success the dialog shows the new balance and stays open, so more than one code can be
/// used back-to-back; the code text is cleared each time.
/// </summary>
public sealed class CreditCodeDialog : Form
{
    private const int W = 440;
    private const int Pad = 24;

    /// <summary>
    /// Gets the trimmed code; its CodeRedeemed supplies Amount and Balance, and the type of
    /// exception it throws decides which error text is shown.
    /// </summary>
    private readonly Func<string, Task<CodeRedeemed>> _redeem;

    private readonly InputBox _input = new("เช่น ZB-7KQ4-M9XT", password: false);
    private readonly Label _result = Theme.Label("", 9.5f);
    private readonly PillButton _ok;

    private bool _busy;

    /// <summary>New balance after the most recent successful redemption, if any.</summary>
    public decimal? NewBalance { get; private set; }

    public CreditCodeDialog(Func<string, Task<CodeRedeemed>> redeem)
    {
        static int BottomOf(Label l) => l.Top + l.GetPreferredSize(l.MaximumSize).Height;

        _redeem = redeem;

        Text = "ZB Cloud Cafe · กรอกโค้ดเครดิต";
        Icon = Theme.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Font(10f);

        var title = Theme.Label("🎁 กรอกโค้ดเครดิต", 15f, null, FontStyle.Bold);
        title.Location = new Point(Pad, 18);

        _input.Bounds = new Rectangle(Pad, 62, W - Pad * 2, 46);
        _input.Box.MaxLength = 60;
        // The text box forces upper case as the user types and caps input at 60 characters.
        _input.Box.CharacterCasing = CharacterCasing.Upper;

        var hint = Theme.Label(
            "ตัวเล็ก/ใหญ่ ขีด หรือเว้นวรรค ไม่มีผล · เครดิตโปร ใช้เล่นได้ แลกคืนเป็นเงินไม่ได้",
            8.5f, Theme.Muted);
        hint.MaximumSize = new Size(W - Pad * 2, 0);
        hint.Location = new Point(Pad, _input.Bottom + 6);

        _result.MaximumSize = new Size(W - Pad * 2, 0);
        _result.Location = new Point(Pad, BottomOf(hint) + 10);

        // Leaves a fixed 48 px under the result label, which starts empty and gets its text only
        // after a submit.
        var y = _result.Top + 48;

        var close = Theme.Button("ปิด", width: 130, height: 42);
        close.Location = new Point(Pad, y);
        close.Click += (_, _) => Close();

        _ok = Theme.Button("ใช้โค้ด", primary: true, width: W - Pad * 2 - 140, height: 42);
        _ok.Location = new Point(Pad + 140, y);
        _ok.Click += async (_, _) => await SubmitAsync();

        Controls.AddRange([title, _input, hint, _result, close, _ok]);
        // Enter submits through the same handler as clicking the button.
        AcceptButton = _ok;
        CancelButton = close;
        ClientSize = new Size(W, y + 42 + 20);
        Shown += (_, _) => _input.Box.Focus();
    }

    private async Task SubmitAsync()
    {
        var code = _input.Text.Trim();
        // Ignores blank input and any repeat click or Enter while an earlier redemption is still
        // awaited.
        if (_busy || code == "")
        {
            return;
        }

        _busy = true;
        _ok.Enabled = false;
        _result.ForeColor = Theme.Muted;
        _result.Text = "กำลังตรวจโค้ด…";

        try
        {
            // The await resumes on the UI thread, so the label and input updates that follow run
            // where WinForms requires.
            var r = await _redeem(code);
            NewBalance = r.Balance;
            _result.ForeColor = Theme.Success;
            _result.Text = $"✓ ได้รับ {Theme.Money(r.Amount)} เครดิต · เครดิตตอนนี้ {Theme.Money(r.Balance)}";
            _input.Text = "";
        }
        catch (ApiException e)
        {
            _result.ForeColor = Theme.Danger;
            _result.Text = $"✕ {e.Message}";
        }
        catch (Exception e) when (e is JsonException or HttpRequestException or TaskCanceledException)
        {
            _result.ForeColor = Theme.Danger;
            _result.Text = "✕ ตรวจโค้ดไม่สำเร็จ ลองใหม่อีกครั้ง";
        }
        finally
        {
            // Runs after success or failure, so a further code can be tried.
            _busy = false;
            _ok.Enabled = true;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.UseDarkTitleBar(this);
    }
}
