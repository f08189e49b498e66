/*
 * A label drawn as a rounded pill whose fill and outline are translucent tints of ForeColor and
 * whose width follows its text. Setting Text resizes the pill, and OnPaint draws the pill and the
 * centred, single-line text.
 */
using System.Drawing.Drawing2D;

namespace DraveVel.App.UI;

/// <summary>
/// ป้ายสถานะ (pill) มีมุมโค้ง สีพื้นและขอบตาม ForeColor
/// </summary>
public sealed class StatusPill : Label
{
    public StatusPill()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
               | ControlStyles.SupportsTransparentBackColor, true);
        // AutoSize is off so the width set in OnTextChanged is kept.
        AutoSize = false;
        BackColor = Color.Transparent;
        Font = Theme.Font(9.5f, FontStyle.Bold);
        Height = 30;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        // Text width plus 28 logical pixels, 14 on each side. For example, 60 pixels of text gives
        // 88 at 100%.
        Width = TextRenderer.MeasureText(Text, Font).Width + this.LogicalToDeviceUnits(28);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using GraphicsPath path = Theme.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Height / 2f);
        // The corner radius of Height/2 gives fully round ends. Alpha 34 tints the fill and alpha
        // 70 the outline.
        using (var fill = new SolidBrush(Color.FromArgb(34, ForeColor)))
        using (var pen = new Pen(Color.FromArgb(70, ForeColor)))
        {
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
        }

        // NoPrefix draws an ampersand literally instead of as a mnemonic underline.
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, ForeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }
}
