/*
 * These tests drive the signed-in main window against FakeShop, each inside Ui.Run so that every
 * control is built and clicked on the shared UI thread and the forms left open are disposed
 * afterwards. A modal dialog blocks the call that opens it, so each test first sets up
 * Ui.OnDialog, whose timer reads or answers the dialog and closes it so that the blocked click
 * returns. Ui.WaitUntil pumps messages until the expected text shows, because the fake's replies
 * arrive asynchronously. Assertions then check both the visible text and the requests the fake
 * recorded.
 */
using DraveVel.App;
using DraveVel.App.Api;
using DraveVel.App.UI;

namespace DraveVel.Tests;

/// <summary>Coupons, top-up, credit codes, history and the shop's pages, through the main window's menu and cards.</summary>
[Collection("app data")]
public class ShopTests
{
    [Fact]
    public void A_zone_coupon_is_bought_after_confirming_and_the_panel_and_header_follow() => Ui.Run(() =>
    {
        using var shop = new FakeShop();
        using var form = shop.SignedIn();
        // The count in the button's text must appear before the click, or Find would have no
        // button to find.
        Ui.WaitUntil(() => Ui.Shows(form, "คูปองโซนนี้ (1)"), "the zone's coupons button");
        Ui.Find<PillButton>(form, "คูปองโซนนี้").PerformClick();
        Ui.WaitUntil(() => Ui.All(form).OfType<CouponPanel>().Any(), "the coupon panel");

        string? confirmed = null;
        // Joining every control's text with "|" before accepting keeps the dialog's order, so the
        // next assertion checks that name, zone and type come in sequence.
        using (Ui.OnDialog<CouponConfirmDialog>(d => { confirmed = string.Join("|", Ui.All(d).Select(c => c.Text)); d.DialogResult = DialogResult.OK; }))
        {
            Ui.Find<PillButton>(form, "ซื้อ 50 เครดิต").PerformClick();
            Ui.WaitUntil(() => Ui.Shows(form, "ต่ออายุ 50 เครดิต"), "the refreshed panel");
        }
        Assert.Contains("VIP 3 ชม.|โซน|VIP", confirmed);
        // Starting from 1,234.5, buying for 50 leaves 1,184.5, and the confirm dialog already
        // shows that figure.
        Assert.Contains("1,184.5", confirmed); // credit after buying
        Assert.True(Ui.Shows(form, "1,184.5 เครดิต"));
        Assert.True(Ui.Shows(form, "4 คูปอง"));
        Assert.True(Ui.Shows(form, "คูปองที่ใช้อยู่: VIP 3 ชม."));
        // The regex needs zone 2, a 36-character lowercase GUID as request_id, and activate true.
        // Single also proves that exactly one purchase was sent.
        Assert.Matches("\"zone_id\":2,\"request_id\":\"[0-9a-f-]{36}\",\"activate\":true", shop.Purchases.Single());

        // PerformClick returns only once the cancelled dialog has closed, so no wait is needed
        // before counting purchases.
        using (Ui.OnDialog<CouponConfirmDialog>(d => d.DialogResult = DialogResult.Cancel))
            Ui.Find<PillButton>(form, "ต่ออายุ 50 เครดิต").PerformClick();
        Assert.Single(shop.Purchases); // cancelled: nothing bought
        Ui.Find<PillButton>(form, "✕").PerformClick();
        Ui.WaitUntil(() => !Ui.All(form).OfType<CouponPanel>().Any(), "the panel closed");
    });

    [Fact]
    public void The_offer_button_is_blocked_first_then_short_of_credit_then_buy_or_renew()
    {
        // An offer carries a shortfall of 30 only when it is not affordable; the other fields stay
        // fixed so that just the three flags vary.
        CouponOffer Offer(string? blocked, bool affordable, bool renewing) =>
            new(1, "A", 80, "80", [], "", [], blocked, affordable, affordable ? null : 30, renewing);
        var bought = new List<CouponOffer>();
        var topups = 0;
        Ui.Run(() =>
        {
            using var panel = new CouponPanel(new ZoneCoupons(new ZoneRef(1, "Z"), 50, null,
                    [Offer("หมดแล้ว", false, false), Offer(null, false, true), Offer(null, true, true), Offer(null, true, false)]),
                bought.Add, () => topups++, () => { });
            var buttons = Ui.All(panel).OfType<PillButton>().Where(b => b.Text != "✕").ToList();
            // The order shows the precedence: a blocked reason wins even over a shortfall, and a
            // shortfall wins over renewing.
            Assert.Equal(["หมดแล้ว", "เครดิตไม่พอ (ขาด 30) · เติมเงิน", "ต่ออายุ 80 เครดิต", "ซื้อ 80 เครดิต"], buttons.Select(b => b.Text));
            Assert.False(buttons[0].Enabled);
            // Clicking the disabled button too shows that it raises nothing: only the shortfall
            // button counts a top-up, and the renew and buy buttons give the two purchases.
            foreach (var b in buttons) b.PerformClick();
        });
        Assert.Equal(1, topups);
        Assert.Equal(2, bought.Count);
    }

    [Fact]
    public void My_coupons_show_each_coupon_and_the_peak_rule() => Ui.Run(() =>
    {
        using var shop = new FakeShop();
        using var form = shop.SignedIn();
        string? shown = null;
        using (Ui.OnDialog<Form>(d =>
        {
            // OnDialog<Form> matches every visible form, so the title picks out the coupons
            // window.
            if (!d.Text.Contains("คูปองของฉัน")) return;
            shown = string.Join("|", Ui.All(d).Select(c => c.Text));
            d.Close();
        }))
        {
            Ui.Menu(form, "คูปองของฉัน");
            Ui.WaitUntil(() => shown is not null, "my coupons");
        }
        Assert.Contains("VIP 3 ชม. · โซน VIP|รอเริ่มใช้ · ไม่รวมช่วงพีค · เหลือ 1 ชม. 30 นาที|— → 31/12/2026|ช่วงพีค 18:00–23:00", shown);
    });

    [Fact]
    public void Top_up_and_the_coupon_market_are_read_for_their_outcome_and_the_account_refreshed() => Ui.Run(() =>
    {
        using var shop = new FakeShop();
        using var form = shop.SignedIn();
        var outcomes = new List<string>();
        var words = 0;
        using (Ui.OnDialog<Form>(d =>
        {
            // The timer ticks every 50 ms, so the title is recorded once per window; on close the
            // window's Paid and Bought flags follow it.
            if (d is TopupWindow w && !outcomes.Contains(w.Text)) { outcomes.Add(w.Text); w.FormClosed += (_, _) => outcomes.Add($"{w.Paid} {w.Bought}"); }
            // Message boxes are recognised by their type name, and each one closed counts as the
            // outcome's word.
            if (!d.GetType().Name.Contains("MessageBox")) return;
            words++; // the word on the outcome
            d.Close();
        }))
        {
            Ui.Menu(form, "เติมเงิน");
            Ui.WaitUntil(() => words == 1, "the top-up's word", 20);
            Ui.Menu(form, "ซื้อคูปองบนเว็บ");
            Ui.WaitUntil(() => words == 2, "the market's word", 20);
        }
        Assert.Equal(["ZB Cloud Cafe · เติมเงิน", "True False", "ZB Cloud Cafe · ซื้อคูปอง", "False True"], outcomes);
        // One GET at sign-in and one after each window closes make three.
        Assert.Equal(3, shop.Requests.Count(r => r == "GET /api/app/me")); // at start and after each window
    });

    [Fact]
    public void A_pending_checkout_is_not_paid() => Ui.Run(() =>
    {
        // Every request gets the same pending page, so the checkout never completes.
        using var server = new TestServer((_, _) => (200, "<html><body><section data-status=\"pending\">wait</section><a href=\"/dashboard\">back</a></body></html>"));
        using var window = new TopupWindow(server.Url, server.Url + "/topup/5");
        window.Show();
        Ui.WaitUntil(() => server.Requests.Contains("GET /topup/5"), "the checkout page");
        // Pumping messages for a second gives the window time to react to the page before its
        // state is checked.
        var settled = DateTime.UtcNow.AddSeconds(1);
        Ui.WaitUntil(() => DateTime.UtcNow > settled, "a second");
        Assert.False(window.Paid);
        Assert.True(window.Visible);
    });

    [Fact]
    public void A_credit_code_adds_credit_once_and_a_refused_code_stays_to_be_corrected() => Ui.Run(() =>
    {
        using var shop = new FakeShop();
        using var form = shop.SignedIn();
        var seen = new List<string>();
        using (Ui.OnDialog<CreditCodeDialog>(d =>
        {
            var input = Ui.All(d).OfType<InputBox>().Single();
            var result = Ui.All(d).OfType<Label>().FirstOrDefault(l => l.Text.StartsWith("✓") || l.Text.StartsWith("✕"));
            // seen works as a step counter across repeated ticks: step 0 enters a used code, and
            // each later step acts only once the ✕ or ✓ result label has appeared, so no step runs
            // twice.
            if (seen.Count == 0) { input.Text = "USED-1"; seen.Add(""); Ui.Find<PillButton>(d, "ใช้โค้ด").PerformClick(); }
            else if (seen.Count == 1 && result?.Text.StartsWith("✕") == true) { seen.Add(result.Text + "|" + input.Text); input.Text = "GOOD-2"; Ui.Find<PillButton>(d, "ใช้โค้ด").PerformClick(); }
            else if (seen.Count == 2 && result?.Text.StartsWith("✓") == true) { seen.Add(result.Text + "|" + input.Text); d.Close(); }
        }))
            Ui.Menu(form, "กรอกโค้ดเครดิต");
        // The refused code stays in the box for correcting, while the accepted one clears it;
        // 1,234.5 plus 50 gives 1,284.5.
        Assert.Equal(["", "✕ โค้ดนี้ถูกใช้ไปแล้ว|USED-1", "✓ ได้รับ 50 เครดิต · เครดิตตอนนี้ 1,284.5|"], seen);
        Assert.True(Ui.Shows(form, "1,284.5 เครดิต"));
    });

    [Fact]
    public void History_lists_the_sessions_played() => Ui.Run(() =>
    {
        using var shop = new FakeShop();
        using var form = shop.SignedIn();
        string? shown = null;
        using (Ui.OnDialog<HistoryDialog>(d => { shown = string.Join("|", Ui.All(d).Select(c => c.Text)); d.Close(); }))
        {
            Ui.Menu(form, "ประวัติการเล่น");
            Ui.WaitUntil(() => shown is not null, "the history");
        }
        Assert.Contains("14/12/2026   10:00 → 11:00|VIP-01 · VIP · จบแล้ว|45 เครดิต|60 นาที", shown);
    });

    [Fact]
    public void A_shop_page_opens_through_a_single_use_link() => Ui.Run(() =>
    {
        using var shop = new FakeShop();
        using var form = shop.SignedIn();
        var told = false;
        // No browser here: the window says the link to open instead.
        using (Ui.OnDialog<Form>(d =>
        {
            if (!d.GetType().Name.Contains("MessageBox")) return;
            told = true;
            d.Close();
        }))
        {
            Ui.Menu(form, "ดาวน์โหลด");
            Ui.WaitUntil(() => told, "the page's link");
        }
        // The menu item has to ask the server for a link first, rather than open a fixed address.
        Assert.Contains("POST /api/app/web-link", shop.Requests);
    });
}
