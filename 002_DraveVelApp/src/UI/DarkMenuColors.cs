/*
 * Colour table for a ToolStrip professional renderer that paints menus with the theme surface and
 * border colours, and highlights the hovered item with one tint at alpha 40 for its fill and alpha
 * 80 for its border.
 */
namespace DraveVel.App.UI;

internal sealed class DarkMenuColors : ProfessionalColorTable
{
    public override Color MenuItemSelected => Color.FromArgb(40, 99, 102, 241);
    /// <summary>
    /// Equal begin and end colours make the selection gradient a flat fill.
    /// </summary>
    public override Color MenuItemSelectedGradientBegin => MenuItemSelected;
    public override Color MenuItemSelectedGradientEnd => MenuItemSelected;
    public override Color MenuItemBorder => Color.FromArgb(80, 99, 102, 241);
    public override Color MenuBorder => Theme.Border;
    public override Color ToolStripDropDownBackground => Theme.Surface;
    public override Color ImageMarginGradientBegin => Theme.Surface;
    public override Color ImageMarginGradientMiddle => Theme.Surface;
    public override Color ImageMarginGradientEnd => Theme.Surface;
    public override Color SeparatorDark => Theme.Border;
    public override Color SeparatorLight => Theme.Border;
}
