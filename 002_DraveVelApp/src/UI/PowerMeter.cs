/*
 * Paints twenty rounded bars with a word right-aligned after them; Level sets how many bars from
 * the left are lit, each coloured by its position along an accent–violet–amber gradient, the rest
 * dimmed.
 */
namespace DraveVel.App.UI;

/// <summary>A row of bars, coloured along a gradient, with a word beside them.</summary>
public sealed class PowerMeter : Control
{
    public int Level { get; set; }

    private const int Bars = 20;
    private static readonly Color Violet = Color.FromArgb(139, 92, 246);
    private static readonly Color Amber = Color.FromArgb(251, 191, 36);

    /// <summary>How many of the 20 bars the level lights.</summary>
    private int Lit => Level switch
    {
        1 => 10,
        2 => 12,
        3 => 15,
        4 => 18,
        >= 5 => Bars,
        _ => 0,
    };

    public string Word { get; set; } = "";

    public PowerMeter()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        ForeColor = Theme.Gold;
        Font = Theme.Font(8.5f, FontStyle.Bold);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float s = this.DeviceDpi / 96f;
        var wordSize = TextRenderer.MeasureText(g, Word, Font, Size.Empty, TextFormatFlags.NoPadding);
        // The bar area is the width less the word and a scaled 10-pixel gap; barWidth splits it
        // among 20 bars after 19 gaps of 3, e.g. 300 at 96 dpi gives (300 - 57) / 20 = 12.15.
        float bars = Width - wordSize.Width - 10 * s;
        float gap = 3 * s;
        float barWidth = (bars - gap * (Bars - 1)) / Bars;
        float middle = (Height - 10 * s) / 2;
        using var dim = new SolidBrush(Theme.Mix(Theme.Surface, Color.White, 0.08f));

        for (int i = 0; i < Bars; i++)
        {
            var bar = new RectangleF(i * (barWidth + gap), middle, barWidth, 10 * s);
            // Every bar has the same width, so a control too narrow for positive widths draws no
            // bars at all.
            if (bar.Width <= 0) break;
            using var path = Theme.RoundRect(bar, 2 * s);
            if (i >= Lit)
            {
                g.FillPath(dim, path);
                continue;
            }
            // Position runs 0 to 1 across all 20 bars, not only the lit ones, so a bar keeps its
            // colour at every level.
            using var fill = new SolidBrush(ColorAt(i / (float)(Bars - 1)));
            g.FillPath(fill, path);
        }
        TextRenderer.DrawText(g, Word, Font, new Point(Width - wordSize.Width, (Height - wordSize.Height) / 2),
            ForeColor, TextFormatFlags.NoPadding);
    }

    /// <summary>
    /// The first 65% blends accent to violet and the rest violet to amber; t = 0.825 gives (0.825 -
    /// 0.65) / 0.35 = 0.5, halfway from violet to amber.
    /// </summary>
    private static Color ColorAt(float t) =>
        t <= 0.65f
            ? Theme.Mix(Theme.Accent, Violet, t / 0.65f)
            : Theme.Mix(Violet, Amber, (t - 0.65f) / 0.35f);
}
