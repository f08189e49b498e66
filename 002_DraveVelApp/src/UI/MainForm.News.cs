using DraveVel.App.Api;

namespace DraveVel.App.UI;

/// <summary>The update check at start, and the shop's news after sign-in.</summary>
public sealed partial class MainForm
{
    private static Version CurrentVersion => Version.Parse(Application.ProductVersion.Split('+')[0]);

    /// <returns>false when the program closes: an update was installed, or one that is required was not.</returns>
    private async Task<bool> CheckUpdateAsync()
    {
        try
        {
            _version = await _api.VersionAsync();
        }
        catch (ApiException)
        {
            // No update check without the server; sign-in reports the server's state itself.
            return true;
        }
        if (!Version.TryParse(_version.Latest, out var latest) || !Version.TryParse(_version.Minimum, out var minimum))
            return true;
        var required = CurrentVersion < minimum;
        if (!required && CurrentVersion >= latest)
            return true;

        using var dialog = new UpdateDialog(new Uri(_version.DownloadUrl), _version.Sha256 ?? "", _version.Latest, allowSkip: !required);
        var result = dialog.ShowDialog(this);
        // A started installer closes and restarts the program; a required update not done leaves
        // nothing this version may do.
        if (result == DialogResult.OK || required)
        {
            Close();
            return false;
        }
        return true;
    }

    /// <summary>Each announcement not seen before is shown once, newest list order.</summary>
    private async Task ShowNewsAsync()
    {
        AnnouncementsResponse news;
        try
        {
            news = await _api.AnnouncementsAsync();
        }
        catch (ApiException ex)
        {
            SignedOutBy(ex);
            return;
        }
        var seen = NewsSeenStore.Load();
        foreach (var item in news.Announcements.Where(a => !seen.Contains(a.Version)))
        {
            using var image = item.ImageUrl is null ? null : await _api.ImageAsync(item.ImageUrl);
            if (_me is null || IsDisposed) return;
            using var dialog = NewsDialog(item, image);
            dialog.ShowDialog(this);
            NewsSeenStore.Add(item.Version);
        }
    }

    private Form NewsDialog(Announcement item, Image? image)
    {
        const int w = 520, pad = 24;
        var dialog = DarkDialog("ข่าวจากร้าน");

        var title = Theme.Label(item.Title, 15f, null, FontStyle.Bold);
        title.MaximumSize = new Size(w - pad * 2, 0);
        title.Location = new Point(pad, 20);
        dialog.Controls.Add(title);
        var y = title.Top + title.GetPreferredSize(title.MaximumSize).Height + 12;

        if (image is not null)
        {
            var height = Math.Min(260, image.Height * (w - pad * 2) / Math.Max(1, image.Width));
            dialog.Controls.Add(new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(pad, y, w - pad * 2, height) });
            y += height + 12;
        }

        var body = Theme.Label(item.Body, 10.5f, Theme.Text);
        body.MaximumSize = new Size(w - pad * 2, 0);
        body.Location = new Point(pad, y);
        dialog.Controls.Add(body);
        y += body.GetPreferredSize(body.MaximumSize).Height + 20;

        var close = Theme.Button("ปิด", width: 120, height: 40);
        close.Location = new Point(w - pad - 120, y);
        close.DialogResult = DialogResult.Cancel;
        dialog.Controls.Add(close);
        dialog.CancelButton = close;
        if (item.LinkUrl is { } link)
        {
            var open = Theme.Button(item.LinkLabel ?? "เปิดดู", primary: true, width: 180, height: 40);
            open.Location = new Point(close.Left - 190, y);
            open.Click += (_, _) => OpenBrowser(link);
            dialog.Controls.Add(open);
        }
        dialog.ClientSize = new Size(w, y + 40 + 20);
        return dialog;
    }
}
