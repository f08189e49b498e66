namespace DraveVel.App.UI;

/// <summary>
/// A dark rounded text field with a placeholder shown while it is empty; Box is the text box itself.
/// </summary>
public sealed class InputBox : Control
{
    public TextBox Box { get; } = new()
    {
        BorderStyle = BorderStyle.None,
        BackColor = Theme.Field,
        ForeColor = Theme.Text,
        Font = Theme.Font(11f),
    };

    private readonly Label _placeholder;

    public InputBox(string placeholder, bool password)
    {
        // User paint with a transparent back color lets the parent show past the rounded corners
        // that OnPaint draws; the double buffering keeps resizes from flickering.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Box.UseSystemPasswordChar = password;
        _placeholder = Theme.Label(placeholder, 11f, Theme.Muted);
        _placeholder.BackColor = Theme.Field;
        _placeholder.Cursor = Cursors.IBeam;
        // A click on the placeholder or the frame is a click into the field.
        _placeholder.MouseDown += (_, _) => Box.Focus();
        MouseDown += (_, _) => Box.Focus();
        // The placeholder shows only while the field is empty; the InputBox raises its own
        // TextChanged, so listeners on it see edits made in Box.
        Box.TextChanged += (_, _) => { _placeholder.Visible = Box.Text.Length == 0; OnTextChanged(EventArgs.Empty); };
        // The frame's color and width follow Box.Focused, so a focus change must repaint it.
        Box.GotFocus += (_, _) => Invalidate();
        Box.LostFocus += (_, _) => Invalidate();
        Controls.Add(_placeholder);
        Controls.Add(Box);
        Height = 46;
    }

    public override string Text
    {
        get => Box.Text;
        set => Box.Text = value;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        var pad = 14;
        // Clamped at zero: a control narrower than twice the padding would otherwise give Box a
        // negative width.
        Box.Bounds = new Rectangle(pad, (Height - Box.PreferredHeight) / 2, Math.Max(0, Width - pad * 2), Box.PreferredHeight);
        _placeholder.Location = new Point(pad - 3, (Height - _placeholder.PreferredHeight) / 2);
        _placeholder.BringToFront();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The half-pixel inset keeps the 1.5 px focus border inside the control's bounds.
        using var path = Theme.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 10);
        using var fill = new SolidBrush(Theme.Field);
        using var pen = new Pen(Box.Focused ? Theme.Accent : Theme.Border, Box.Focused ? 1.5f : 1f);
        g.FillPath(fill, path);
        g.DrawPath(pen, path);
    }
}
