/*
 * Builds the signed-in home and keeps its zone cards current. HomeScreen lays out a heading and
 * message line above a scrolling flow panel, then starts a first load and the 30-second timer
 * whose ticks also call LoadZonesAsync. Each load fetches the zones and replaces every card; loads
 * are skipped while signed out, during a session, or once the flow panel is gone. ZoneCard stacks
 * each card's lines top to bottom and sizes the card to fit.
 */
using DraveVel.App.Api;

namespace DraveVel.App.UI;

/// <summary>The signed-in home: a card per zone, refreshed on a timer, each able to start a session.</summary>
public sealed partial class MainForm
{
    private const int ZoneCardWidth = 330;

    private FlowLayoutPanel? _zones;
    private Label? _homeMessage;
    private readonly System.Windows.Forms.Timer _zonesTimer = new() { Interval = 30_000 };
    private readonly ToolTip _tips = new();

    private Control HomeScreen(string? message = null, Color? color = null)
    {
        var home = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
        var welcome = Theme.Label($"สวัสดี {_me?.Username} · เลือกโซนที่จะเล่น", 16f, null, FontStyle.Bold);
        welcome.Location = new Point(32, 24);
        welcome.BackColor = Theme.Background;
        _homeMessage = Theme.Label(message ?? "", 10f, color ?? Theme.Success);
        _homeMessage.BackColor = Theme.Background;
        _homeMessage.Location = new Point(34, 62);
        _zones = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background };
        // The 92 top padding keeps the docked zone list below the heading at y 24 and the message
        // at y 62, which sit on the panel itself.
        home.Padding = new Padding(20, 92, 20, 8);
        home.Controls.AddRange([_zones, welcome, _homeMessage]);
        _ = LoadZonesAsync();
        _zonesTimer.Start();
        return home;
    }

    private void HomeMessage(string text, Color color)
    {
        if (_homeMessage is null || _homeMessage.IsDisposed) return;
        _homeMessage.ForeColor = color;
        _homeMessage.Text = text;
    }

    private async Task LoadZonesAsync()
    {
        if (_me is null || _session is not null || _zones is null || _zones.IsDisposed) return;
        ZonesResponse response;
        try
        {
            response = await _api.ZonesAsync();
        }
        catch (ApiException ex)
        {
            // An expired sign-in goes back to the sign-in screen instead of showing the error.
            if (!SignedOutBy(ex)) HomeMessage(ex.Message, Theme.Danger);
            return;
        }
        // Read again after the await, as the screen may have been replaced while the request ran.
        var zones = _zones;
        if (zones is null || zones.IsDisposed) return;
        Native.SuspendDrawing(zones);
        // Copied to a list first, because disposing a control removes it from the collection being
        // walked.
        foreach (var old in zones.Controls.Cast<Control>().ToList())
            old.Dispose();
        foreach (var zone in response.Zones)
            zones.Controls.Add(ZoneCard(zone, response.IsPeak));
        Native.ResumeDrawing(zones);
    }

    private Control ZoneCard(Zone zone, bool isPeak)
    {
        // inner = 330 - 32 = 298, the width every line and button on the card gets.
        const int pad = 16, inner = ZoneCardWidth - pad * 2;
        var card = new RoundedPanel { FillColor = Theme.Surface, BorderColor = Theme.Border, Radius = 14, Width = ZoneCardWidth, Margin = new Padding(12) };
        var y = 14;
        void Add(Control c, int gap = 6)
        {
            c.Location = new Point(pad, y);
            card.Controls.Add(c);
            // A label's height is measured under its maximum width, so a name that wraps to two
            // lines moves the next line down by both.
            y += (c is Label l ? l.GetPreferredSize(l.MaximumSize).Height : c.Height) + gap;
        }
        Label Line(string text, float size, Color color, FontStyle style = FontStyle.Regular)
        {
            var label = Theme.Label(text, size, color, style);
            label.MaximumSize = new Size(inner, 0);
            return label;
        }

        Add(Line(zone.Name, 14f, Theme.Text, FontStyle.Bold));
        var price = $"{Theme.Money(zone.CurrentPricePerHour)} เครดิต/ชม.";
        if (zone.ListedPricePerHour is { } listed && listed > zone.CurrentPricePerHour) price += $"  (ปกติ {Theme.Money(listed)})";
        if (zone.DiscountPercent > 0) price += $"  -{zone.DiscountPercent}%";
        Add(Line(price, 12f, Theme.Gold, FontStyle.Bold), 2);
        if (zone.Promotion is { } promotion) Add(Line("🏷️ " + promotion, 9f, Theme.Success), 2);
        // The peak line is highlighted when the reply says it is peak time now, otherwise it is a
        // muted note.
        if (zone.PeakPricePerHour is { } peak)
            Add(isPeak ? Line($"⏰ ตอนนี้ช่วงพีค · {Theme.Money(peak)} เครดิต/ชม.", 9f, Theme.Warning)
                       : Line($"ช่วงพีค {Theme.Money(peak)} เครดิต/ชม.", 9f, Theme.Muted), 2);
        Add(Line($"ว่าง {zone.Available}/{zone.Total} เครื่อง", 9.5f, zone.Available > 0 ? Theme.Success : Theme.Danger), 10);

        if (zone.Hardware is { IsEmpty: false } hardware)
        {
            var meter = new PowerMeter { Level = hardware.PowerLevel ?? 0, Word = hardware.PowerWord ?? "", Size = new Size(inner, 22) };
            if (hardware.PowerNote is { } note) _tips.SetToolTip(meter, note);
            Add(meter);
            // Only parts that are given are joined: GPU and RAM alone give two parts separated by
            // a dot.
            var parts = new[] { ("GPU", hardware.Gpu), ("CPU", hardware.Cpu), ("RAM", hardware.Ram), ("สตรีม", hardware.Stream) }
                .Where(p => p.Item2 is not null).Select(p => $"{p.Item1} {p.Item2}");
            Add(Line(string.Join(" · ", parts), 9f, Theme.Muted), 8);
        }
        // Specs and Highlights each get a row, a null Highlights counting as empty; an empty row
        // is left out, and a row's height comes from how its chips wrap at 298.
        foreach (var chips in new[] { zone.Specs, zone.Highlights ?? [] })
        {
            var row = new ChipRow(chips);
            if (row.IsEmpty) continue;
            row.Size = new Size(inner, row.HeightFor(inner));
            Add(row, 8);
        }
        if (zone.MyPc is { } mine) Add(Line("🖥️ เครื่องของคุณ: " + mine.Name, 9.5f, Theme.AccentHover, FontStyle.Bold));

        if (zone.CouponsOnSale > 0)
        {
            var coupons = Theme.Button($"🎟️ คูปองโซนนี้ ({zone.CouponsOnSale})", width: inner, height: 36);
            coupons.Click += async (_, _) => await ShowZoneCouponsAsync(zone);
            Add(coupons, 8);
        }
        var start = Theme.Button("เริ่มเล่น", primary: true, width: inner, height: 40);
        start.Click += async (_, _) => await StartSessionAsync(zone);
        // No gap after the last control; the card adds 16 below it.
        Add(start, 0);
        card.Height = y + 16;
        return card;
    }
}
