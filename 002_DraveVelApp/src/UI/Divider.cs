/*
 * Draws a hairline at mid-height with optional text centred in a gap; with no text, the two line
 * halves meet in the middle.
 */
namespace DraveVel.App.UI;

/// <summary>Centered label flanked by hairlines.</summary>
public sealed class Divider : Control
{
    public Divider()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        ForeColor = Color.FromArgb(115, 115, 115);
        Font = Theme.Font(9);
        Height = 20;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var textSize = TextRenderer.MeasureText(Text, Font);
        int mid = Height / 2;
        // The gap is the text width plus 16 pixels; for Width 200 and text 60 wide, gap is 76 and
        // start is 62, so lines run 0–62 and 138–200.
        int gap = string.IsNullOrEmpty(Text) ? 0 : textSize.Width + 16;
        int start = (Width - gap) / 2;
        using var pen = new Pen(Theme.Border);
        e.Graphics.DrawLine(pen, 0, mid, start, mid);
        e.Graphics.DrawLine(pen, Width - start, mid, Width, mid);
        if (gap > 0)
            TextRenderer.DrawText(e.Graphics, Text, Font,
                new Rectangle(start, 0, gap, Height), ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
