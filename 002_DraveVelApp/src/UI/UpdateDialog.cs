/*
 * Modal dialog that downloads an update installer with progress, runs it, and reports through
 * DialogResult: OK once the installer ran, Cancel when the user skipped or closed it, and Abort
 * after a warning box on failure. One CancellationTokenSource ties both the skip button and
 * closing the window to the download. Progress callbacks update the percentage label and repaint
 * the hand-drawn bar. When skipping is not allowed, both the skip button and the title-bar close
 * box are hidden.
 */
using DraveVel.Shared;

namespace DraveVel.App.UI;

/// <summary>
/// Progress while the new installer downloads. It owns the whole job — start, poll, stream, and hand off
/// to the installer — so a failure says something the user can act on instead of vanishing.
/// </summary>
public sealed class UpdateDialog : Form
{
    private readonly Uri _url;
    private readonly string _sha256;
    private readonly Label _text;
    private readonly Label _note;
    private readonly Panel _bar;
    private readonly PillButton _cancel;
    private readonly CancellationTokenSource _cts = new();
    private int _percent;
    private readonly string _version;
    private bool _preview;

    public UpdateDialog(Uri url, string sha256, string version, bool allowSkip = true)
    {
        _url = url;
        _sha256 = sha256;
        _text = Theme.Label("กำลังดาวน์โหลดเวอร์ชันใหม่…", 10.5f, null, FontStyle.Bold);
        _note = Theme.Label("อัปเดตก่อนเข้าใช้งาน · โหลดเสร็จ Windows จะถามสิทธิ์ 1 ครั้ง\nกด Yes แล้วรอสักครู่ โปรแกรมจะเปิดขึ้นมาใหม่เอง", 9, Theme.Muted);
        _bar = new Panel { BackColor = Color.Transparent };
        _cancel = Theme.Button("ยกเลิก", false, 120, 38);
        _text.Text = $"กำลังอัปเดตโปรแกรมเป็นเวอร์ชัน {version}…";
        _cancel.Text = "ข้ามไปก่อน";
        _cancel.Visible = allowSkip;
        ControlBox = allowSkip;
        _version = version;
        Text = $"ZB Cloud Cafe · อัปเดต {version}";
        Icon = Theme.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(460, 190);
        BackColor = Theme.Surface;
        ForeColor = Theme.Text;
        Font = Theme.Font(10);

        _text.Location = new Point(24, 22);
        _note.Location = new Point(24, 104);
        _note.MaximumSize = new Size(412, 0);
        _bar.Bounds = new Rectangle(24, 62, 412, 18);
        _bar.Paint += PaintBar;
        _cancel.Location = new Point(316, 140);
        _cancel.Click += (_, _) => _cts.Cancel();
        // Closing by the title bar ends the download too, so nothing of it runs after the dialog.
        FormClosed += (_, _) => _cts.Cancel();
        Controls.AddRange([_text, _bar, _note, _cancel]);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.UseDarkTitleBar(this);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (_preview) return;
        // A Progress<int> created on the UI thread posts its callbacks back to that thread, so the
        // labels can be changed directly; values are clamped to 0–100 first.
        var progress = new Progress<int>(p =>
        {
            _percent = Math.Clamp(p, 0, 100);
            _text.Text = $"กำลังอัปเดตโปรแกรมเป็นเวอร์ชัน {_version}… {_percent}%";
            _bar.Invalidate();
        });
        try
        {
            string installer = await AppUpdater.DownloadAsync(_url, _sha256, progress, _cts.Token);
            _text.Text = "กำลังเริ่มติดตั้ง…";
            // Disabled before the hand-off, because RunInstaller takes no token and a skip could
            // no longer stop it.
            _cancel.Enabled = false;
            // A true result closes the dialog with OK; false falls through to the permission
            // warning.
            if (AppUpdater.RunInstaller(installer, _sha256))
            {
                DialogResult = DialogResult.OK;
                return;
            }
            // The installer is still sitting in the data folder: nothing to retry, just nothing to run.
            Fail("ยังไม่ได้อัปเดต: ต้องกด Yes ตอน Windows ถามสิทธิ์ผู้ดูแล ลองใหม่ได้ตอนเปิดโปรแกรมครั้งหน้า");
        }
        catch (OperationCanceledException)
        {
            // Reached when the skip button or closing the window cancels the token.
            DialogResult = DialogResult.Cancel;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Only these four exception types become a message to the user; any other exception
            // propagates from this async void handler.
            Fail("อัปเดตไม่สำเร็จ: " + ex.Message + "\nลองใหม่ หรือดาวน์โหลดจากหน้าเว็บร้าน (เมนู ดาวน์โหลด)");
        }
    }

    private void Fail(string message)
    {
        MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // Abort lets the caller tell a failure from a skip, which ends in Cancel.
        DialogResult = DialogResult.Abort;
    }

    private void PaintBar(object? _, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var bounds = new RectangleF(0, 0, _bar.Width - 1, _bar.Height - 1);
        using (var track = Theme.RoundRect(bounds, bounds.Height / 2))
        using (var trackBrush = new SolidBrush(Theme.Field))
            g.FillPath(trackBrush, track);
        if (_percent <= 0) return;
        // The fill is never narrower than the track height, so it keeps round ends; 3% of a
        // 411-wide track is 12.33, raised to 17.
        var fill = new RectangleF(0, 0, Math.Max(bounds.Height, bounds.Width * _percent / 100f), bounds.Height);
        using var path = Theme.RoundRect(fill, bounds.Height / 2);
        using var brush = new LinearGradientBrush(fill, Theme.AccentFrom, Theme.AccentTo, LinearGradientMode.Horizontal);
        g.FillPath(brush, path);
    }

    protected override void Dispose(bool disposing)
    {
        // The token source is disposed together with the form.
        if (disposing) _cts.Dispose();
        base.Dispose(disposing);
    }
}
