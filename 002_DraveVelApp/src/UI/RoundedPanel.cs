namespace DraveVel.App.UI;

/// <summary>A panel filled as a rounded rectangle, with an optional hairline border.</summary>
public sealed class RoundedPanel : Panel
{
    public Color FillColor { get; set; } = Theme.Surface;

    /// <summary>Color.Empty draws no border.</summary>
    public Color BorderColor { get; set; } = Color.Empty;

    public int Radius { get; set; } = 12;

    public RoundedPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        // With a transparent BackColor the parent's background shows at the corners outside the
        // rounded path.
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The half-pixel inset keeps the antialiased edge and border inside the panel.
        using var path = Theme.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Radius);
        using (var fill = new SolidBrush(FillColor))
            g.FillPath(fill, path);
        if (BorderColor.IsEmpty) return;
        using var pen = new Pen(BorderColor);
        g.DrawPath(pen, path);
    }
}
