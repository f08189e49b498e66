/*
 * A dark drop-down that keeps an Items list and a selected index, and paints its own box, text and
 * arrow. A left click, or Enter, Space or F4, calls ShowList. ShowList builds a new
 * ContextMenuStrip each time, checks the current entry, and sets SelectedIndex when an entry is
 * clicked. Up and Down change the index directly without opening anything. The _open flag is set
 * while the popup is showing and cleared by the menu's Closed event; it blocks a second popup and
 * switches the border and arrow to their open look. ListRenderer paints the popup's background,
 * border, highlighted and checked rows, and text.
 */
using System.Drawing.Drawing2D;

namespace DraveVel.App.UI;

/// <summary>
/// ดรอปดาวน์แบบมืด วาดเองทั้งหมด รายการเปิดเป็นเมนูป๊อปอัป
/// </summary>
public sealed class DarkSelect : Control
{
    /// <summary>
    /// Raised only when the stored index really changes. This holds whether the change comes from
    /// the keyboard, a menu click or code.
    /// </summary>
    public event EventHandler? SelectedIndexChanged;

    /// <summary>
    /// Entries are shown through ToString. Changing this list neither repaints nor rechecks
    /// _selected, which is why SelectedItem guards its range.
    /// </summary>
    public List<object> Items { get; } = new();

    /// <summary>
    /// -1 means nothing is selected.
    /// </summary>
    private int _selected = -1;
    private bool _hover;
    /// <summary>
    /// True only while the popup menu is on screen.
    /// </summary>
    private bool _open;

    public DarkSelect()
    {
        // OnPaint draws everything without flicker, and Selectable lets the control take focus.
        // SupportsTransparentBackColor must be set before the Transparent BackColor below, because
        // WinForms rejects a transparent BackColor without it.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable
               | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        ForeColor = Theme.Text;
        Font = Theme.Font(10f);
        Cursor = Cursors.Hand;
        Height = 36;
        TabStop = true;
    }

    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // Any out-of-range value maps to -1 and clears the selection. For example, 5 with 3
            // items gives -1, as does -1 coming from IndexOf.
            int index = value >= 0 && value < Items.Count ? value : -1;
            // Setting the current value returns early, so there is no repaint and no
            // SelectedIndexChanged.
            if (index == _selected) return;
            _selected = index;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public object? SelectedItem
    {
        get => _selected >= 0 && _selected < Items.Count ? Items[_selected] : null;
        // IndexOf matches by Equals, so a value not in Items clears the selection and a duplicate
        // selects its first occurrence.
        set => SelectedIndex = value is null ? -1 : Items.IndexOf(value);
    }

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
        if (e.Button == MouseButtons.Left && Enabled)
        {
            Focus();
            ShowList();
        }
    }

    /// <summary>
    /// Up and Down would otherwise be taken by dialog focus navigation; returning true routes them
    /// to OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
        => keyData is Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Down at the last item and Up at index 0 do nothing. From -1, Down selects 0 and Up does
        // nothing. With no items, neither key changes anything.
        if (e.KeyCode is Keys.Enter or Keys.Space or Keys.F4)
            ShowList();
        else if (e.KeyCode == Keys.Down && _selected < Items.Count - 1)
            SelectedIndex = _selected + 1;
        else if (e.KeyCode == Keys.Up && _selected > 0)
            SelectedIndex = _selected - 1;
    }

    private void ShowList()
    {
        // With no items, or with a popup already open, nothing is shown.
        if (Items.Count == 0 || _open) return;

        // MinimumSize keeps the popup at least as wide as the control.
        var menu = new ContextMenuStrip
        {
            Renderer = new ListRenderer(),
            ShowImageMargin = false,
            ShowCheckMargin = false,
            BackColor = Theme.Surface,
            Padding = new Padding(4),
            Font = Font,
            MinimumSize = new Size(Width, 0)
        };

        // Row height is 34 logical pixels scaled to the current DPI, for example 51 at 150%.
        int itemHeight = this.LogicalToDeviceUnits(34);
        for (int i = 0; i < Items.Count; i++)
        {
            // The loop variable is copied so each Click lambda captures its own index; capturing i
            // would give every handler Items.Count.
            int index = i;
            // AutoSize is off, so every row has the fixed height and is 10 logical pixels narrower
            // than the control.
            var item = new ToolStripMenuItem(Items[i].ToString())
            {
                ForeColor = Theme.Text,
                AutoSize = false,
                Size = new Size(Width - this.LogicalToDeviceUnits(10), itemHeight),
                Checked = i == _selected
            };
            // Goes through the setter, so picking the already selected entry raises no event.
            item.Click += (_, _) => SelectedIndex = index;
            menu.Items.Add(item);
        }

        // Set before Show and reset in Closed, so a click or key while the menu is open cannot
        // stack a second menu.
        _open = true;
        Invalidate();
        menu.Closed += (_, _) =>
        {
            _open = false;
            Invalidate();
            // Dispose is posted to run after the Closed handler returns rather than inside the
            // menu's own event.
            BeginInvoke(new Action(menu.Dispose));
        };
        // Opens under the control with a 4 logical pixel gap.
        menu.Show(this, new Point(0, Height + this.LogicalToDeviceUnits(4)));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The path is inset by half a pixel and shrunk by 1.5 so the 1 to 1.5 pixel outline stays
        // inside the client area instead of being clipped on the right and bottom.
        using (GraphicsPath path = Theme.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), this.LogicalToDeviceUnits(10)))
        {
            // The darker hover fill is used only when enabled.
            using (var brush = new SolidBrush(_hover && Enabled ? Color.FromArgb(24, 24, 30) : Theme.Field))
                g.FillPath(brush, path);

            // Border priority runs disabled, then open or focused, then hover, then plain. Only
            // the lit, enabled state gets the thicker 1.5 pen.
            bool lit = _open || Focused;
            using (var pen = new Pen(!Enabled ? Theme.Border : lit ? Theme.Accent : _hover ? Color.FromArgb(90, 90, 100) : Theme.Border,
                       lit && Enabled ? 1.5f : 1f))
                g.DrawPath(pen, path);
        }

        // The text box runs from pad and leaves room for pad, the arrow and a 6 pixel gap. At
        // 100%, a 200 pixel control gives 200 - 24 - 10 - 6 = 160.
        int pad = this.LogicalToDeviceUnits(12);
        int arrow = this.LogicalToDeviceUnits(10);
        TextRenderer.DrawText(g, SelectedItem?.ToString() ?? "",
            Font, new Rectangle(pad, 0, Width - pad * 2 - arrow - 6, Height),
            Enabled ? ForeColor : Theme.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        // ลูกศร (^ เมื่อเปิด  v เมื่อปิด)
        float cx = Width - pad - arrow / 2f;
        // The arrow is centred vertically and sits pad away from the right edge.
        float cy = Height / 2f;
        // half is a quarter of arrow, so the chevron is arrow wide and arrow/2 tall; at 100% that
        // is 10 by 5.
        float half = arrow / 4f;
        using Pen arrowPen = new(!Enabled ? Theme.Border : _open ? Theme.AccentHover : Theme.Muted, 1.6f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        // When open the apex points up (^); when closed it points down (v).
        g.DrawLines(arrowPen, _open
            ? new[] { new PointF(cx - arrow / 2f, cy + half), new PointF(cx, cy - half), new PointF(cx + arrow / 2f, cy + half) }
            : new[] { new PointF(cx - arrow / 2f, cy - half), new PointF(cx, cy + half), new PointF(cx + arrow / 2f, cy - half) });
    }

    /// <summary>
    /// Used only by the popup built in ShowList, whose items are all ToolStripMenuItem.
    /// </summary>
    private sealed class ListRenderer : ToolStripRenderer
    {
        /// <summary>
        /// Fills the whole strip with the surface colour in place of the default renderer's
        /// background.
        /// </summary>
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var brush = new SolidBrush(Theme.Surface);
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using var pen = new Pen(Color.FromArgb(70, 70, 82));
            // Width - 1 and Height - 1 keep the one-pixel frame's right and bottom edges inside
            // the strip.
            e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            var item = (ToolStripMenuItem)e.Item;
            // Rows that are neither hovered nor checked are left unpainted, so the strip
            // background shows through.
            if (!item.Selected && !item.Checked)
                return;

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using GraphicsPath rounded = Theme.RoundRect(
                new RectangleF(1, 1, e.Item.Width - 2, e.Item.Height - 2), 8);
            // A hovered row gets alpha 80; a checked row that is not hovered gets the fainter
            // alpha 32.
            using var brush = new SolidBrush(item.Selected ? Color.FromArgb(80, Theme.Accent) : Color.FromArgb(32, Theme.Accent));
            e.Graphics.FillPath(brush, rounded);

            if (!item.Checked)
                return;

            // เครื่องหมายถูกที่รายการที่เลือกอยู่
            float x = e.Item.Width - 26;
            // The tick starts 26 pixels from the row's right edge, spans 11 pixels, and is centred
            // vertically.
            float y = e.Item.Height / 2f;
            using Pen tick = new(Theme.AccentHover, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            e.Graphics.DrawLines(tick, new[]
            {
                new PointF(x, y), new PointF(x + 4, y + 4), new PointF(x + 11, y - 4)
            });
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            var item = (ToolStripMenuItem)e.Item;
            // Text starts 10 pixels in and stops 30 pixels before the right edge, clear of the
            // tick. Checked text uses the accent colour.
            TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont,
                new Rectangle(10, 0, e.Item.Width - 40, e.Item.Height),
                item.Checked ? Theme.AccentHover : Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
