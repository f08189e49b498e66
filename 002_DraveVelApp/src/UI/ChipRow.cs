/*
 * Draws non-blank text labels as rounded pills that flow left to right and wrap to a new row when
 * the next pill would overflow the width. Place is the only layout routine. OnPaint draws its
 * rectangles at the control's own DPI. HeightFor runs the same layout at the screen DPI and unions
 * the rectangles into a height, so the measured height and the painted layout wrap the same way.
 */
namespace DraveVel.App.UI;

/// <summary>Small badge labels laid out left-to-right and wrapped.</summary>
public sealed class ChipRow : Control
{
    private readonly List<string> _chips;

    public ChipRow(IEnumerable<string> chips)
    {
        _chips = chips.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        ForeColor = Theme.Text;
        Font = Theme.Font(8.5f);
    }

    public bool IsEmpty => _chips.Count == 0;

    /// <summary>Height this row needs at the given column width (96-dpi pixels; the panel scales both).</summary>
    public int HeightFor(int width96)
    {
        using var g = Graphics.FromHwnd(IntPtr.Zero);
        float s = g.DpiX / 96f;
        var extent = Extent(g, width96 * s, s);
        // Dividing by the scale returns 96-dpi units; at 144 dpi (s = 1.5), a layout bottom of 45
        // pixels reports 30.
        return (int)Math.Ceiling(extent.Bottom / s);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float s = this.DeviceDpi / 96f;
        using var fill = new SolidBrush(Theme.Mix(Theme.Surface, Color.White, 0.06f));
        using var edge = new Pen(Theme.Mix(Theme.Surface, Color.White, 0.14f));
        foreach (var (rect, text) in Place(g, Width, s))
        {
            using var path = Theme.RoundRect(rect, rect.Height / 2);
            g.FillPath(fill, path);
            g.DrawPath(edge, path);
            TextRenderer.DrawText(g, text, Font, Rectangle.Round(rect), ForeColor,
                TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// With no chips, DefaultIfEmpty supplies an empty rectangle so Aggregate doesn't throw, and
    /// the height comes out as 0.
    /// </summary>
    private RectangleF Extent(Graphics g, float width, float s) =>
        Place(g, width, s).Select(p => p.Rect).DefaultIfEmpty(RectangleF.Empty).Aggregate(RectangleF.Union);

    private List<(RectangleF Rect, string Text)> Place(Graphics g, float width, float s)
    {
        var placed = new List<(RectangleF, string)>();
        float x = 0, y = 0;
        float spacing = 6 * s;
        foreach (var chip in _chips)
        {
            var size = TextRenderer.MeasureText(g, chip, Font, Size.Empty, TextFormatFlags.NoPadding);
            float pillWidth = size.Width + 20 * s;
            float pillHeight = size.Height + 8 * s;
            // The x > 0 test keeps a row's first pill on that row even when it is wider than the
            // width; its rectangle is then clipped to width - 1.
            if (x > 0 && x + pillWidth > width)
            {
                x = 0;
                y += pillHeight + spacing;
            }
            placed.Add((new RectangleF(x, y, Math.Min(pillWidth, width - 1), pillHeight), chip));
            x += pillWidth + spacing;
        }
        return placed;
    }
}
