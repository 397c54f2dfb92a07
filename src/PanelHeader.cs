/*
 * A label docked to the top of a side panel, with a fixed 26-pixel height, the theme header colour
 * and a bold 9-point font.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Inventory
{
    /// <summary>Заголовок боковой панели.</summary>
    public class PanelHeader : Label
    {
        public PanelHeader(string text)
        {
            Text = text; Dock = DockStyle.Top; Height = 26; TextAlign = ContentAlignment.MiddleLeft;
            Padding = new Padding(8, 0, 0, 0); BackColor = Theme.Header; ForeColor = Color.FromArgb(40, 50, 60);
            Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        }
    }
}
