/*
 * Builds a scrollable slide-over that lists one zone's coupon offers, plus a modal dialog that
 * confirms a single purchase. The panel constructor lays controls out top to bottom with a running
 * y cursor: title and close button, a balance hint, an optional card for the coupon already in
 * use, then either an empty-state label or one card per offer, and finally a footer. Each offer
 * card picks one action button from the offer's state and sends clicks to the caller's buy or
 * topup callback. The confirm dialog shows the offer's details and the balance after purchase, and
 * reports the choice only through DialogResult OK or Cancel.
 */
using DraveVel.App.Api;

namespace DraveVel.App.UI;

/// <summary>
/// Slide-over for "what coupons does this zone have, and what do they cost". Every price and
/// rule shown here is what the shop configured; we format it, we never make one up.
/// </summary>
public sealed class CouponPanel : Panel
{
    /// <summary>
    /// Inner works out to 430 - 2*20 = 390 px, the content width that cards and wrapped labels use.
    /// </summary>
    public const int PanelWidth = 430;
    private const int Pad = 20;
    private const int Inner = PanelWidth - Pad * 2;

    /// <summary>
    /// Set once from the data's zone in the constructor, so a holder of the panel can tell which
    /// zone it shows.
    /// </summary>
    public int ZoneId { get; }

    public CouponPanel(
        ZoneCoupons data,
        Action<CouponOffer> buy,
        Action topup,
        Action close)
    {
        ZoneId = data.Zone.Id;
        Width = PanelWidth;
        // Content height grows with the number of offers and rules, so the panel scrolls instead
        // of clipping; the bottom padding keeps the footer off the edge.
        AutoScroll = true;
        BackColor = Color.FromArgb(14, 14, 14);
        ForeColor = Theme.Text;
        Padding = new Padding(0, 0, 0, 16);

        // Hairline along the left edge so the slide-over reads as a separate panel.
        Paint += (_, e) =>
        {
            using var line = new Pen(Theme.Border);
            e.Graphics.DrawLine(line, 0, 0, 0, Height);
        };

        var title = Theme.Label($"🎟️ คูปอง {data.Zone.Name}", 14f, null, FontStyle.Bold);
        title.Location = new Point(Pad, 18);
        // Capping the title at 390 - 44 = 346 px makes long zone names wrap before they reach the
        // 36-px close button at x = 20 + 390 - 36 = 374.
        title.MaximumSize = new Size(Inner - 44, 0);

        var closeButton = new PillButton
        {
            Text = "✕",
            Kind = PillKind.Ghost,
            Font = Theme.Font(11f, FontStyle.Bold),
            Size = new Size(36, 36),
            Radius = 10,
            Location = new Point(Pad + Inner - 36, 14),
        };
        closeButton.Click += (_, _) => close();

        var hint = Theme.Label(
            $"เครดิตของคุณ {Theme.Money(data.Balance)} · ซื้อแล้วใช้ได้ทันที · ดูได้ที่ ☰ เมนู → คูปองของฉัน",
            9f, Theme.Muted);
        hint.MaximumSize = new Size(Inner, 0);
        // Bottom measures the wrapped title height, so the hint stays below a title that runs to
        // two lines.
        hint.Location = new Point(Pad, Bottom(title) + 6);

        Controls.AddRange([title, closeButton, hint]);

        var y = Bottom(hint) + 14;

        // What the machine is already doing in this zone, so "have we got time left" is visible.
        var mine = data.Mine;
        // A null Mine means no coupon is active in this zone, so the status card is skipped and y
        // stays where the hint ended.
        if (mine is not null)
        {
            var card = new RoundedPanel
            {
                FillColor = Color.FromArgb(14, 52, 40),
                BorderColor = Color.FromArgb(110, Theme.Success),
                Radius = 12,
                Location = new Point(Pad, y),
                Width = Inner,
            };
            var status = Theme.Label($"✅ คูปองที่ใช้อยู่: {mine.Name}", 10f, Theme.Success, FontStyle.Bold);
            status.MaximumSize = new Size(Inner - 24, 0);
            status.Location = new Point(12, 10);

            var detail = Theme.Label(mine.Text, 9f, Color.FromArgb(200, 240, 225));
            detail.MaximumSize = new Size(Inner - 24, 0);
            detail.Location = new Point(12, Bottom(status) + 4);

            card.Controls.AddRange([status, detail]);
            // The card takes its height from its wrapped detail text plus a 10-px margin, so long
            // coupon descriptions are never cut off.
            card.Height = Bottom(detail) + 10;

            Controls.Add(card);
            y = card.Bottom + 12;
        }

        // With no offers, only this label is added; the loop below then runs zero times and the
        // footer follows it.
        if (data.Offers.Count == 0)
        {
            var none = Theme.Label("ตอนนี้โซนนี้ยังไม่มีคูปองขาย", 10.5f, Theme.Muted);
            none.Location = new Point(Pad, y + 8);
            Controls.Add(none);
            y = Bottom(none) + 8;
        }

        foreach (var offer in data.Offers)
        {
            var card = OfferCard(offer, buy, topup);
            card.Location = new Point(Pad, y);
            Controls.Add(card);
            y = card.Bottom + 12;
        }

        var footer = Theme.Label("ราคาและเงื่อนไขทั้งหมดมาจากร้าน · กดซื้อแล้วจะถามยืนยันอีกครั้งก่อนตัดเครดิต",
                                 8.5f, Color.FromArgb(115, 115, 115));
        footer.MaximumSize = new Size(Inner, 0);
        footer.Location = new Point(Pad, y + 2);
        Controls.Add(footer);
    }

    private static RoundedPanel OfferCard(CouponOffer offer, Action<CouponOffer> buy, Action topup)
    {
        var card = new RoundedPanel
        {
            FillColor = Color.FromArgb(24, 24, 24),
            BorderColor = Color.FromArgb(90, Theme.Gold),
            Radius = 14,
            Width = Inner,
        };
        // Width for text and the button inside a card: the 14-px left margin plus 344 leaves 32 px
        // to the right of the 390-px card.
        const int inner = 344;

        var name = Theme.Label(offer.Name, 11.5f, null, FontStyle.Bold);
        name.MaximumSize = new Size(inner - 110, 0);
        name.Location = new Point(14, 12);

        var price = Theme.Label($"{offer.PriceText} เครดิต", 12.5f, Theme.Gold, FontStyle.Bold);
        // Right-aligns the price, so x = 390 - 14 - width; a 100-px price starts at 276, which the
        // name's 234-px cap keeps clear of.
        price.Location = new Point(card.Width - 14 - price.PreferredWidth, 12);

        card.Controls.AddRange([name, price]);

        // The tag row starts under whichever of name or price ends lower, since either one can
        // wrap or use the larger font.
        int y = Math.Max(Bottom(name), Bottom(price)) + 6;

        // Tags (play / lock / sale …).
        var x = 14;
        foreach (var tag in offer.Tags)
        {
            var chip = Theme.Label(tag.Text, 8.5f, TagColor(tag.Kind), FontStyle.Bold);
            // Starts a new row 20 px lower when the chip would pass the 376-px right margin; for
            // example, x = 300 with a 90-px chip gives 390 > 376. The x > 14 test keeps a chip
            // that is wider than a whole row from first producing an empty row.
            if (x + chip.PreferredWidth > card.Width - 14 && x > 14)
            {
                x = 14;
                y += 20;
            }
            chip.Location = new Point(x, y);
            card.Controls.Add(chip);
            x += chip.PreferredWidth + 10;
        }
        if (offer.Tags.Count > 0)
        {
            // Moves past the last tag row only when chips were drawn, so a card without tags has
            // no blank gap.
            y += 22;
        }

        // What it gives + the rules, both straight from the shop's own config.
        var summary = Theme.Label(offer.Summary, 9.5f, Theme.Text);
        summary.MaximumSize = new Size(inner, 0);
        summary.Location = new Point(14, y);
        card.Controls.Add(summary);
        y = Bottom(summary) + 8;

        var rulesTitle = Theme.Label("เงื่อนไข", 8.5f, Theme.Muted, FontStyle.Bold);
        rulesTitle.Location = new Point(14, y);
        card.Controls.Add(rulesTitle);
        y = Bottom(rulesTitle) + 2;

        foreach (var rule in offer.Rules)
        {
            var line = Theme.Label("• " + rule, 9f, Color.FromArgb(200, 200, 200));
            line.MaximumSize = new Size(inner, 0);
            line.Location = new Point(14, y);
            card.Controls.Add(line);
            y = Bottom(line) + 2;
        }

        var blocked = offer.Blocked;
        PillButton action;
        // Order of cases: a blocked reason wins over affordability, and it is shown as a disabled
        // button so neither callback can fire.
        if (blocked is not null)
        {
            action = new PillButton { Text = blocked, Kind = PillKind.Secondary, Enabled = false };
        }
        else if (!offer.Affordable)
        {
            // When the offer is unaffordable, the button shows the shortfall (0 if ShortBy is
            // null), and clicking it calls topup instead of buy.
            action = new PillButton
            {
                Text = $"เครดิตไม่พอ (ขาด {Theme.Money(offer.ShortBy ?? 0)}) · เติมเงิน",
                Kind = PillKind.Success,
                ForeColor = Color.Black,
            };
            action.Click += (_, _) => topup();
        }
        else
        {
            action = new PillButton
            {
                Text = $"{(offer.Renewing ? "ต่ออายุ" : "ซื้อ")} {offer.PriceText} เครดิต",
                Kind = PillKind.Primary,
            };
            action.Click += (_, _) => buy(offer);
        }
        action.Font = Theme.Font(10f, FontStyle.Bold);
        action.Radius = 10;
        // The button spans the same 344 px as the text and sits 8 px below the last rule, or below
        // the rules heading when there are none.
        action.Bounds = new Rectangle(14, y + 8, inner, 40);
        card.Controls.Add(action);

        card.Height = action.Bottom + 14;
        return card;
    }

    /// <summary>
    /// Measures with GetPreferredSize under the control's MaximumSize, so wrapped labels report
    /// their full multi-line height; a zero MaximumSize height leaves the height unbounded.
    /// </summary>
    private static int Bottom(Control c) => c.Top + c.GetPreferredSize(c.MaximumSize).Height;

    /// <summary>
    /// lock, stock and zone share the gold color; any kind not listed falls back to a light neutral
    /// color.
    /// </summary>
    private static Color TagColor(string kind) => kind switch
    {
        "play" => Theme.Success,
        "lock" => Theme.Gold,
        "stock" => Theme.Gold,
        "sale" => Theme.Danger,
        "zone" => Theme.Gold,
        _ => Color.FromArgb(199, 210, 254),
    };
}

/// <summary>The "are you sure" step before spending a coupon's worth of credit.</summary>
public sealed class CouponConfirmDialog : Form
{
    private const int W = 480;
    private const int Pad = 24;

    /// <summary>
    /// The dialog deducts no credit itself; the caller acts on the DialogResult that the two
    /// buttons set.
    /// </summary>
    public CouponConfirmDialog(string zone, CouponOffer offer, decimal balance)
    {
        Text = "ZB Cloud Cafe · ยืนยันซื้อคูปอง";
        Icon = Theme.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Font(10f);

        var title = Theme.Label(offer.Renewing ? "ยืนยันต่ออายุคูปอง" : "ยืนยันซื้อคูปอง", 15f, null, FontStyle.Bold);
        title.Location = new Point(Pad, 18);
        Controls.Add(title);

        var y = 62;
        // Each row puts a label on the left and a right-aligned value, and the price row is gold
        // and bold. The last row is the balance minus the price, e.g. 100 - 35 = 65.
        foreach (var (label, value, gold) in new[]
                 {
                     ("คูปอง", offer.Name, false),
                     ("โซน", zone, false),
                     ("ราคา", $"{offer.PriceText} เครดิต", true),
                     ("เครดิตหลังซื้อ", Theme.Money(balance - offer.Price), false),
                 })
        {
            var l = Theme.Label(label, 10f, Theme.Muted);
            l.Location = new Point(Pad, y);
            var v = Theme.Label(value, 10f, gold ? Theme.Gold : Theme.Text, gold ? FontStyle.Bold : FontStyle.Regular);
            // Values wrap at 480 - 48 - 130 = 302 px, which leaves a 130-px column for the labels.
            v.MaximumSize = new Size(W - Pad * 2 - 130, 0);
            // Right-aligns the value so it ends at 456, the right padding edge.
            v.Location = new Point(W - Pad - v.GetPreferredSize(v.MaximumSize).Width, y);
            Controls.AddRange([l, v]);
            // Each row advances at least 26 px, and more when a long value wraps.
            y += Math.Max(26, v.GetPreferredSize(v.MaximumSize).Height + 8);
        }

        var rulesTitle = Theme.Label("เงื่อนไขของคูปองนี้", 9.5f, Theme.Muted, FontStyle.Bold);
        rulesTitle.Location = new Point(Pad, y + 6);
        Controls.Add(rulesTitle);
        y += 32;

        var rules = new Panel
        {
            Location = new Point(Pad, y),
            Width = W - Pad * 2,
            AutoScroll = true,
            BackColor = Theme.Surface,
        };
        // A separate y cursor inside the rules panel, which can scroll on its own.
        var ry = 10;
        foreach (var rule in offer.Rules)
        {
            var line = Theme.Label("• " + rule, 9f, Color.FromArgb(210, 210, 210));
            line.MaximumSize = new Size(rules.Width - 36, 0);
            line.Location = new Point(12, ry);
            rules.Controls.Add(line);
            ry += line.GetPreferredSize(line.MaximumSize).Height + 3;
        }
        // Keep the box from eating the whole dialog when a coupon has many rules; it scrolls.
        rules.Height = Math.Min(240, ry + 8);
        Controls.Add(rules);
        // Layout goes on from the panel's clamped height, not from the full rules height, so the
        // buttons stay on screen.
        y = rules.Bottom + 10;

        var consent = Theme.Label(
            "กด \"ยืนยันซื้อ\" = ยอมรับเงื่อนไขด้านบน และข้อตกลงการใช้บริการของร้าน · ตัดจากเครดิตทันที",
            8.5f, Theme.Muted);
        consent.MaximumSize = new Size(rules.Width, 0);
        consent.Location = new Point(Pad, y);
        Controls.Add(consent);
        y += consent.GetPreferredSize(consent.MaximumSize).Height + 14;

        var cancel = Theme.Button("ยกเลิก", width: 150, height: 42);
        cancel.Location = new Point(Pad, y);
        cancel.DialogResult = DialogResult.Cancel;

        // The OK button runs from x = 184 to 456 (width 480 - 24 - 184 = 272); the cancel button
        // covers 24 to 174.
        var ok = Theme.Button(offer.Renewing ? "ยืนยันต่ออายุ" : "ยืนยันซื้อ", primary: true, width: W - Pad - 184, height: 42);
        ok.Location = new Point(184, y);
        ok.DialogResult = DialogResult.OK;

        Controls.AddRange([cancel, ok]);
        // Escape maps to the cancel button and its Cancel result.
        CancelButton = cancel;
        // Client height is the last row plus the 42-px buttons and a 20-px margin.
        ClientSize = new Size(W, y + 42 + 20);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The dark title bar needs the window handle, so it is applied only after the base handle
        // creation.
        Theme.UseDarkTitleBar(this);
    }
}
