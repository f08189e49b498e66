/*
 * A fixed-size dialog that shows the rentals in a HistoryResponse as stacked rounded rows inside a
 * scrolling panel. Everything is built in the constructor: the title and subtitle, one
 * RoundedPanel per rental at a running y offset, then a close button whose bottom edge sets the
 * client height.
 */
using DraveVel.App.Api;

namespace DraveVel.App.UI;

/// <summary>
/// หน้าต่างแสดงประวัติการเล่นรอบล่าสุด
/// </summary>
public sealed class HistoryDialog : Form
{
    /// <summary>
    /// Layout constants in 96-DPI units. Rows are RowH apart but RowH - 8 tall, leaving an 8 pixel
    /// gap between them.
    /// </summary>
    private const int W = 600;
    private const int Pad = 24;
    private const int RowH = 58;
    private const int ListH = 420;

    public HistoryDialog(HistoryResponse data)
    {
        // Declares the layout at 96 DPI so Dpi autoscaling enlarges it on higher-DPI screens.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;

        Text = "ZB Cloud Cafe · ประวัติการเล่น";
        Icon = Theme.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Font(10f);

        var title = Theme.Label("🕘 ประวัติการเล่น", 15f, null, FontStyle.Bold);
        title.Location = new Point(Pad, 18);
        var subtitle = Theme.Label("20 รอบล่าสุด · เวลาไทย · ยอดรวมค่าเช่าของแต่ละรอบ (รอบที่ใช้คูปองฟรีจะเป็น 0)",
            9f, Theme.Muted);
        subtitle.Location = new Point(Pad, 54);
        Controls.AddRange(new Control[] { title, subtitle });

        var list = new Panel
        {
            Bounds = new Rectangle(Pad, 84, W - Pad * 2, ListH),
            AutoScroll = true,
            BackColor = Theme.Background
        };

        // With no rentals, only this label appears; the loop below adds nothing.
        if (data.Rentals.Count == 0)
        {
            var empty = Theme.Label("ยังไม่มีประวัติการเล่น", 10.5f, Theme.Muted);
            empty.Location = new Point(0, 10);
            list.Controls.Add(empty);
        }

        int y = 0;
        foreach (HistoryRental rental in data.Rentals)
        {
            // Rows are 22 pixels narrower than the panel, keeping them clear of its vertical
            // scroll bar when AutoScroll shows one.
            var row = new RoundedPanel
            {
                Bounds = new Rectangle(0, y, list.Width - 22, RowH - 8),
                FillColor = Theme.Surface,
                Radius = 12
            };
            // An open rental shows the playing text in place of an end time and uses the success
            // colour. A missing End shows a dash.
            var when = Theme.Label($"{rental.Date}   {rental.Start} → {(rental.Open ? "กำลังเล่น" : rental.End ?? "—")}",
                10.5f, rental.Open ? Theme.Success : Theme.Text, FontStyle.Bold);
            when.Location = new Point(14, 6);
            // Joins PC, zone and status with " · ", dropping null or empty parts; status is left
            // out for open rentals. For example, PC "A1", no zone and status "done" give "A1 ·
            // done".
            var place = Theme.Label(string.Join(" · ", new[] { rental.Pc, rental.Zone, rental.Open ? null : rental.Status }
                .Where(s => !string.IsNullOrEmpty(s))), 9f, Theme.Muted);
            place.Location = new Point(14, 28);
            var amount = Theme.Label(Theme.Money(rental.Total) + " เครดิต", 10.5f, Theme.Gold, FontStyle.Bold);
            // Right-aligned 14 pixels from the row edge using the label's PreferredWidth; the
            // minutes label below does the same.
            amount.Location = new Point(row.Width - 14 - amount.PreferredWidth, 6);
            var minutes = Theme.Label($"{rental.Minutes} นาที", 9f, Theme.Muted);
            minutes.Location = new Point(row.Width - 14 - minutes.PreferredWidth, 28);
            row.Controls.AddRange(new Control[] { when, place, amount, minutes });
            list.Controls.Add(row);
            y += RowH;
        }

        Controls.Add(list);

        var close = Theme.Button("ปิด", false, 110, 38);
        // Placed 14 pixels under the list and right-aligned to the Pad margin.
        close.Location = new Point(W - Pad - 110, list.Bottom + 14);
        close.Click += (_, _) => Close();
        Controls.Add(close);
        // Escape triggers the close button.
        CancelButton = close;
        // Client height follows the button's bottom edge plus 20.
        ClientSize = new Size(W, close.Bottom + 20);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs on every handle creation, so the title bar styling is reapplied if the handle is
        // recreated.
        Theme.UseDarkTitleBar(this);
    }
}
