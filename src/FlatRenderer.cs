/*
 * Gives toolbars, menus and status bars a flat look by overriding the professional colour table.
 * In FlatColors, every gradient begins, passes through and ends on the same colour, mostly taken
 * from Theme, so the gradient looks like a single fill. The renderer draws a one-pixel border only
 * around drop-down menus. Selection, pressed and checked states use close shades of green with
 * Theme.Accent borders.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Inventory
{
    /// <summary>Плоская отрисовка панелей и меню в цветах Theme.</summary>
    public class FlatRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// RoundedEdges set to false removes the rounded corners that the base renderer draws on
        /// strips.
        /// </summary>
        public FlatRenderer() : base(new FlatColors()) { RoundedEdges = false; }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // у меню — тонкая рамка, у панелей рамки нет
            if (e.ToolStrip is ToolStripDropDown)
                using (var p = new Pen(Theme.Border)) e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        class FlatColors : ProfessionalColorTable
        {
            /// <summary>
            /// Each getter reads Theme every time it is called, so the colours follow Theme's
            /// current values at each repaint.
            /// </summary>
            public override Color ToolStripGradientBegin { get { return Theme.RibbonBg; } }
            public override Color ToolStripGradientMiddle { get { return Theme.RibbonBg; } }
            public override Color ToolStripGradientEnd { get { return Theme.RibbonBg; } }
            public override Color StatusStripGradientBegin { get { return Theme.Panel; } }
            public override Color StatusStripGradientEnd { get { return Theme.Panel; } }
            /// <summary>
            /// The drop-down background and all image-margin colours are white, so no separate icon
            /// column shows.
            /// </summary>
            public override Color ToolStripDropDownBackground { get { return Color.White; } }
            public override Color ImageMarginGradientBegin { get { return Color.White; } }
            public override Color ImageMarginGradientMiddle { get { return Color.White; } }
            public override Color ImageMarginGradientEnd { get { return Color.White; } }
            public override Color MenuBorder { get { return Theme.Border; } }
            public override Color MenuItemBorder { get { return Theme.Accent; } }
            /// <summary>
            /// The hover shade is reused for the selected-button fill and highlight.
            /// </summary>
            public override Color MenuItemSelected { get { return Color.FromArgb(220, 240, 230); } }
            public override Color MenuItemSelectedGradientBegin { get { return MenuItemSelected; } }
            public override Color MenuItemSelectedGradientEnd { get { return MenuItemSelected; } }
            public override Color MenuItemPressedGradientBegin { get { return Theme.Header; } }
            public override Color MenuItemPressedGradientEnd { get { return Theme.Header; } }
            public override Color ButtonSelectedBorder { get { return Theme.Accent; } }
            public override Color ButtonSelectedHighlight { get { return MenuItemSelected; } }
            public override Color ButtonSelectedGradientBegin { get { return MenuItemSelected; } }
            public override Color ButtonSelectedGradientMiddle { get { return MenuItemSelected; } }
            public override Color ButtonSelectedGradientEnd { get { return MenuItemSelected; } }
            /// <summary>
            /// The pressed shade (190,225,205) is the darkest, and the checked shade (200,230,212)
            /// sits between pressed and hover.
            /// </summary>
            public override Color ButtonPressedGradientBegin { get { return Color.FromArgb(190, 225, 205); } }
            public override Color ButtonPressedGradientMiddle { get { return ButtonPressedGradientBegin; } }
            public override Color ButtonPressedGradientEnd { get { return ButtonPressedGradientBegin; } }
            public override Color ButtonCheckedGradientBegin { get { return Color.FromArgb(200, 230, 212); } }
            public override Color ButtonCheckedGradientMiddle { get { return ButtonCheckedGradientBegin; } }
            public override Color ButtonCheckedGradientEnd { get { return ButtonCheckedGradientBegin; } }
            public override Color ButtonCheckedHighlight { get { return ButtonCheckedGradientBegin; } }
            /// <summary>
            /// Separators pair a Theme.Border line with a white line.
            /// </summary>
            public override Color SeparatorDark { get { return Theme.Border; } }
            public override Color SeparatorLight { get { return Color.White; } }
        }
    }
}
