/*
 * A horizontal slider painted by hand, holding an integer Value clamped to Minimum..Maximum and
 * raising ValueChanged only on real changes. A left press starts a drag, and every mouse move
 * while dragging maps the pointer's X to a value through MoveTo. Arrow keys step the value by one.
 * OnPaint converts the value to Fraction to place the filled track, thumb and focus halo. The
 * Minimum and Maximum setters keep _min <= _max and push the current value back through the
 * clamping setter.
 */
using System.Drawing.Drawing2D;

namespace DraveVel.App.UI;

/// <summary>
/// แถบเลื่อนแบบมืด วาดเองทั้งหมด ใช้แทน <see cref="TrackBar"/>
/// </summary>
public sealed class DarkSlider : Control
{
    private int _min;
    private int _max = 100;
    private int _value;
    private bool _drag;
    private bool _hover;

    public event EventHandler? ValueChanged;

    public DarkSlider()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable
               | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Height = 30;
        TabStop = true;
    }

    public int Minimum
    {
        get => _min;
        set
        {
            _min = value;
            // Raising the minimum above the maximum pulls the maximum up with it.
            _max = Math.Max(_max, value);
            // Reapplies the clamp. For example, value 5 with Minimum set to 10 becomes 10 and
            // raises ValueChanged.
            Value = _value;
            Invalidate();
        }
    }

    public int Maximum
    {
        get => _max;
        set
        {
            // A maximum below the minimum is raised to the minimum.
            _max = Math.Max(value, _min);
            Value = _value;
            Invalidate();
        }
    }

    public int Value
    {
        get => _value;
        set
        {
            // Math.Clamp throws if min > max; the range setters never allow that.
            int clamped = Math.Clamp(value, _min, _max);
            if (clamped == _value) return;
            _value = clamped;
            Invalidate();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Thumb radius: 9 logical pixels scaled to DPI.
    /// </summary>
    private float Thumb => this.LogicalToDeviceUnits(9);

    /// <summary>
    /// Ranges from 0 to 1. For example, min 0, max 200 and value 50 give 0.25. An empty range gives
    /// 0 instead of dividing by zero.
    /// </summary>
    private float Fraction
        => _max == _min ? 0f : (_value - _min) / (float)(_max - _min);

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        Invalidate();
        base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        Invalidate();
        base.OnLostFocus(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only the left button on an enabled control starts a drag.
        if (e.Button != MouseButtons.Left || !Enabled)
            return;

        Focus();
        // While _drag is set, OnMouseMove keeps moving the value; OnMouseUp clears it.
        _drag = true;
        MoveTo(e.X);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_drag)
            MoveTo(e.X);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _drag = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    /// <summary>
    /// Without this, Left and Right would move focus instead of reaching OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
        => keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Goes through the setter, so stepping past either end is clamped and raises no event.
        if (e.KeyCode is Keys.Left or Keys.Down) Value--;
        else if (e.KeyCode is Keys.Right or Keys.Up) Value++;
    }

    private void MoveTo(int x)
    {
        float thumb = Thumb;
        float usable = Width - thumb * 2;
        // Too narrow to map a position, so the press is ignored.
        if (usable <= 0) return;
        // With Width 218 and thumb 9, usable is 200, so x = 109 gives round(100/200 × 100) = 50 on
        // a 0..100 range. Points beyond the ends produce out-of-range values that the setter
        // clamps.
        Value = _min + (int)Math.Round(((x - thumb) / usable) * (_max - _min));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        int trackHeight = this.LogicalToDeviceUnits(6);
        // The track is inset by the thumb radius plus 2 on each side, so a full thumb at either
        // end stays inside the control.
        float left = Thumb + 2;
        float width = Width - (Thumb + 2) * 2;
        float cy = Height / 2f;

        var trackRect = new RectangleF(left, cy - trackHeight / 2f, width, trackHeight);
        using (GraphicsPath track = Theme.RoundRect(trackRect, trackHeight / 2f))
        using (var backdrop = new SolidBrush(Color.FromArgb(45, 45, 52)))
            g.FillPath(backdrop, track);

        // fillEnd is also the thumb's centre.
        float fillEnd = left + width * Fraction;
        // A fill under one pixel, such as at the minimum, is skipped. The gradient spans the whole
        // track, so a given point keeps its colour whatever the value.
        if (fillEnd - left > 1f)
        {
            using GraphicsPath fill = Theme.RoundRect(new RectangleF(left, trackRect.Y, fillEnd - left, trackHeight), trackHeight / 2f);
            using Brush brush = Enabled
                ? new LinearGradientBrush(new RectangleF(left - 1, trackRect.Y, width + 2, trackHeight),
                    Theme.AccentFrom, Theme.AccentTo, LinearGradientMode.Horizontal)
                : new SolidBrush(Theme.Border);
            g.FillPath(brush, fill);
        }

        // Thumb radius grows 10% while hovered or dragged.
        float thumb = Thumb * (_drag || _hover ? 1.1f : 1f);
        // The halo, 4 pixels wider than the thumb, shows only when focused or dragging and
        // enabled.
        if ((Focused || _drag) && Enabled)
        {
            using var halo = new SolidBrush(Color.FromArgb(60, Theme.Accent));
            g.FillEllipse(halo, fillEnd - thumb - 4, cy - thumb - 4, (thumb + 4) * 2, (thumb + 4) * 2);
        }

        // A white disc with an accent ring; disabled uses the muted and border colours.
        using (var thumbBrush = new SolidBrush(Enabled ? Color.White : Theme.Muted))
            g.FillEllipse(thumbBrush, fillEnd - thumb, cy - thumb, thumb * 2, thumb * 2);
        using (var ring = new Pen(Enabled ? Theme.Accent : Theme.Border, 2))
            g.DrawEllipse(ring, fillEnd - thumb, cy - thumb, thumb * 2, thumb * 2);
    }
}
