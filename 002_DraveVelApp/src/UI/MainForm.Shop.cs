using DraveVel.App.Api;

namespace DraveVel.App.UI;

/// <summary>Coupons, top-up, credit codes, history and the shop's pages, from the ☰ menu and the zone cards.</summary>
public sealed partial class MainForm
{
    private CouponPanel? _couponPanel;

    private void AddShopMenuItems()
    {
        AddMenuItem("คูปองของฉัน", async () => await ShowMyCouponsAsync());
        AddMenuItem("เติมเงิน", async () => await OpenSiteWindowAsync("topup", coupons: false));
        AddMenuItem("ซื้อคูปองบนเว็บ", async () => await OpenSiteWindowAsync("market", coupons: true));
        AddMenuItem("กรอกโค้ดเครดิต", RedeemCode);
        AddMenuItem("ประวัติการเล่น", async () => await ShowHistoryAsync());
        AddMenuItem("ดาวน์โหลด", async () => await OpenPageAsync("download"));
    }

    /// <summary>Any call's failure: a lost sign-in goes back to sign-in, anything else is said in a box.</summary>
    private void Tell(ApiException ex)
    {
        if (!SignedOutBy(ex)) MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private async Task ShowZoneCouponsAsync(Zone zone)
    {
        ZoneCoupons data;
        try
        {
            data = await _api.ZoneCouponsAsync(zone.Id);
        }
        catch (ApiException ex)
        {
            Tell(ex);
            return;
        }
        // Only one coupon panel is open at a time; the old one is removed and disposed first.
        CloseCoupons();
        // Closing goes through BeginInvoke, so the panel is not disposed while its own event
        // handler is still running.
        _couponPanel = new CouponPanel(data, offer => _ = BuyCouponAsync(zone, offer, data.Balance),
            () => _ = OpenSiteWindowAsync("topup", coupons: false), () => BeginInvoke(new Action(CloseCoupons)))
        {
            Dock = DockStyle.Right,
        };
        Controls.Add(_couponPanel);
        _couponPanel.BringToFront();
    }

    private void CloseCoupons()
    {
        if (_couponPanel is null) return;
        Controls.Remove(_couponPanel);
        _couponPanel.Dispose();
        _couponPanel = null;
    }

    private async Task BuyCouponAsync(Zone zone, CouponOffer offer, decimal balance)
    {
        using (var confirm = new CouponConfirmDialog(zone.Name, offer, balance))
            if (confirm.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // A new request id per purchase: a retry of this same call is charged once by the server.
            var bought = await _api.BuyCouponAsync(offer.CouponTypeId, zone.Id, Guid.NewGuid());
            // The account is updated from the purchase's reply rather than fetched again.
            if (_me is { } me) UpdateAccount(me with { Balance = bought.Balance, CouponCount = bought.CouponCount });
        }
        catch (ApiException ex)
        {
            Tell(ex);
        }
        // Reopened with fresh offers and balance only if the panel is still open, after a failure
        // too.
        if (_couponPanel is not null) await ShowZoneCouponsAsync(zone);
    }

    private async Task ShowMyCouponsAsync()
    {
        MyCouponsResponse mine;
        try
        {
            mine = await _api.CouponsAsync();
        }
        catch (ApiException ex)
        {
            Tell(ex);
            return;
        }
        const int w = 520, pad = 24;
        using var dialog = DarkDialog("คูปองของฉัน", autoScroll: true);
        var y = 20;
        void Line(string text, float size, Color color, FontStyle style = FontStyle.Regular, int gap = 4)
        {
            var label = Theme.Label(text, size, color, style);
            label.MaximumSize = new Size(w - pad * 2, 0);
            label.Location = new Point(pad, y);
            dialog.Controls.Add(label);
            // y moves by the wrapped height, so long lines push the next ones down.
            y += label.GetPreferredSize(label.MaximumSize).Height + gap;
        }
        Line("🎟️ คูปองของฉัน", 15f, Theme.Text, FontStyle.Bold, 12);
        if (mine.Coupons.Count == 0) Line("ยังไม่มีคูปอง · ซื้อได้ที่ปุ่มคูปองบนการ์ดโซน", 10f, Theme.Muted, gap: 12);
        foreach (var coupon in mine.Coupons)
        {
            Line($"{coupon.Name} · โซน {coupon.Zone}", 11f, Theme.Gold, FontStyle.Bold);
            var left = TimeSpan.FromSeconds(coupon.SecondsLeft);
            Line($"{(coupon.Waiting ? "รอเริ่มใช้" : "ใช้ได้อยู่")} · {(coupon.IncludesPeak ? "รวมช่วงพีค" : "ไม่รวมช่วงพีค")} · เหลือ {(int)left.TotalHours} ชม. {left.Minutes} นาที", 9.5f, Theme.Text);
            Line($"{coupon.StartsAt ?? "—"} → {coupon.EndsAt ?? "—"}", 9f, Theme.Muted, gap: 14);
        }
        if (mine.Peak is { } peak) Line(peak, 9f, Theme.Warning, gap: 14);
        var close = Theme.Button("ปิด", width: 120, height: 40);
        close.Location = new Point(w - pad - 120, y);
        close.DialogResult = DialogResult.Cancel;
        dialog.Controls.Add(close);
        dialog.CancelButton = close;
        // Capped at 640 px; the dialog scrolls past that.
        dialog.ClientSize = new Size(w, Math.Min(640, y + 40 + 20));
        dialog.ShowDialog(this);
    }

    /// <summary>Top-up, or the site's coupon market, in TopupWindow; the account is read again after.</summary>
    private async Task OpenSiteWindowAsync(string to, bool coupons)
    {
        WebLink link;
        try
        {
            link = await _api.WebLinkAsync(to);
        }
        catch (ApiException ex)
        {
            Tell(ex);
            return;
        }
        using var window = coupons
            ? new TopupWindow(_settings.ServerUrl, link.Url, "ซื้อคูปอง", coupons: true)
            : new TopupWindow(_settings.ServerUrl, link.Url);
        window.ShowDialog(this);
        await RefreshAccountAsync();
        // Paid is checked first; the message tells the new balance read just above.
        if (window.Paid || window.Bought)
            MessageBox.Show(this, (window.Paid ? "✓ เติมเงินสำเร็จ" : "✓ ซื้อคูปองสำเร็จ") + $" · เครดิตตอนนี้ {Theme.Money(_me?.Balance ?? 0)}", Text);
    }

    private void RedeemCode()
    {
        using var dialog = new CreditCodeDialog(code => _api.RedeemCodeAsync(code));
        dialog.ShowDialog(this);
        // The account is changed only when the dialog reports a new balance.
        if (dialog.NewBalance is { } balance && _me is { } me)
            UpdateAccount(me with { Balance = balance });
    }

    private async Task ShowHistoryAsync()
    {
        try
        {
            using var dialog = new HistoryDialog(await _api.HistoryAsync());
            dialog.ShowDialog(this);
        }
        catch (ApiException ex)
        {
            Tell(ex);
        }
    }

    /// <summary>A page of the shop's site, through a single-use link, in the player's browser.</summary>
    private async Task OpenPageAsync(string to)
    {
        try
        {
            OpenBrowser((await _api.WebLinkAsync(to)).Url);
        }
        catch (ApiException ex)
        {
            Tell(ex);
        }
    }
}
