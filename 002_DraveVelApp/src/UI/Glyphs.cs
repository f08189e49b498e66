namespace DraveVel.App.UI;

/// <summary>Recognisable brand marks drawn from paths — no image assets, no emoji.</summary>
public static class Glyphs
{
    /// <summary>The four-coloured G, as a ring with the right side open and a blue bar from the middle.</summary>
    public static void Google(Graphics g, Rectangle r)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The stroke is a fifth of the box, and the ring is inset by half a stroke so the pen
        // stays inside the rectangle.
        float w = r.Width * 0.2f;
        var ring = RectangleF.Inflate(r, -w / 2, -w / 2);
        void Arc(Color c, float start, float sweep)
        {
            using var pen = new Pen(c, w);
            g.DrawArc(pen, ring, start, sweep);
        }
        // GDI+ angles run clockwise from three o'clock; the four arcs cover 0–320 degrees, leaving
        // 320–360 open above the bar.
        Arc(Color.FromArgb(234, 67, 53), 200, 120);    // red, top
        Arc(Color.FromArgb(251, 188, 5), 140, 60);     // yellow, left
        Arc(Color.FromArgb(52, 168, 83), 40, 100);     // green, bottom
        Arc(Color.FromArgb(66, 133, 244), 0, 40);      // blue, right
        using var barBrush = new SolidBrush(Color.FromArgb(66, 133, 244));
        // The bar runs from the centre to the right edge at the height of the ring's open side,
        // one stroke thick.
        g.FillRectangle(barBrush, r.X + r.Width / 2f, r.Y + r.Height / 2f - w / 2, r.Width / 2f, w);
    }

    public static void Discord(Graphics g, Rectangle r)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var fill = new SolidBrush(Color.FromArgb(88, 101, 242));
        // The body is the middle 70% of the height, rounded at 30% of the height, and is disposed
        // before the eyes are drawn.
        using (var body = Theme.RoundRect(new RectangleF(r.X, r.Y + r.Height * 0.15f, r.Width, r.Height * 0.7f), r.Height * 0.3f))
            g.FillPath(fill, body);
        using var eye = new SolidBrush(Color.White);
        float eyeSize = r.Width * 0.18f;
        g.FillEllipse(eye, r.X + r.Width * 0.27f, r.Y + r.Height * 0.4f, eyeSize, eyeSize);
        g.FillEllipse(eye, r.X + r.Width * 0.55f, r.Y + r.Height * 0.4f, eyeSize, eyeSize);
    }
}
