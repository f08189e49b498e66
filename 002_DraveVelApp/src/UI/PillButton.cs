/*
 * A Button that paints itself as a rounded pill whose fill depends on Kind, enabled state and the
 * pointer. Each change to hover or press repaints. OnPaint clears to the colour behind the button
 * so the corners match their parent, then fills the shape and draws the text centred.
 */
namespace DraveVel.App.UI;

public enum PillKind { Primary, Secondary, Success, Ghost }

/// <summary>A rounded button drawn in the theme's colours; still a Button, so dialogs can use it.</summary>
public sealed class PillButton : Button
{
    private bool _hover;
    private bool _down;

    public PillKind Kind { get; set; } = PillKind.Primary;

    public int Radius { get; set; } = 12;

    public PillButton()
    {
        // UserPaint with AllPaintingInWmPaint makes OnPaint draw the whole button; ResizeRedraw
        // repaints on every size change.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        ForeColor = Color.White;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        Font = Theme.Font(10f, FontStyle.Bold);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also drops the pressed look, since the release may come outside.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); base.OnEnabledChanged(e); }

    /// <summary>The colour the corners show: the nearest parent that paints an opaque one.</summary>
    private Color Behind()
    {
        // A RoundedPanel answers with its FillColor, the colour inside its corners; any other
        // parent counts only when fully opaque.
        for (var p = Parent; p is not null; p = p.Parent)
        {
            if (p is RoundedPanel rounded) return rounded.FillColor;
            if (p.BackColor.A == 255) return p.BackColor;
        }
        return Theme.Background;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Behind());
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var bounds = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using var path = Theme.RoundRect(bounds, Radius);
        // Hover lightens and a press darkens whatever the kind fills with.
        var shade = !Enabled ? 0f : _down ? -0.12f : _hover ? 0.12f : 0f;
        Color Shade(Color c) => shade >= 0 ? Theme.Mix(c, Color.White, shade) : Theme.Mix(c, Color.Black, -shade);

        var text = ForeColor;
        if (!Enabled)
        {
            using var fill = new SolidBrush(Theme.Field);
            using var pen = new Pen(Theme.Border);
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
            text = Theme.Muted;
        }
        else if (Kind == PillKind.Primary)
        {
            using var fill = new LinearGradientBrush(bounds, Shade(Theme.AccentFrom), Shade(Theme.AccentTo), LinearGradientMode.Horizontal);
            g.FillPath(fill, path);
        }
        else if (Kind == PillKind.Success)
        {
            using var fill = new SolidBrush(Shade(Theme.Success));
            g.FillPath(fill, path);
        }
        else if (Kind == PillKind.Secondary)
        {
            using var fill = new SolidBrush(Shade(Theme.Surface));
            using var pen = new Pen(_hover ? Theme.Mix(Theme.Border, Color.White, 0.2f) : Theme.Border);
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
            // The default white text is swapped for Theme.Text on the surface fill; any other set
            // colour is kept.
            if (text == Color.White) text = Theme.Text;
        }
        else if (_hover || _down)
        {
            using var fill = new SolidBrush(Color.FromArgb(_down ? 50 : 30, Color.White));
            g.FillPath(fill, path);
        }

        // NoPrefix draws an & as itself; EndEllipsis cuts long text.
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
