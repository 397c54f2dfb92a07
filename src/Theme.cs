/*
 * Defines a fixed set of named RGB colors, set once at type initialization and readable anywhere
 * as static fields.
 */
namespace Inventory {
    using System.Drawing;
    using System.Windows.Forms;
    
    public static class Theme {
        public static readonly Color Accent = Color.FromArgb(0, 122, 74);
        /// <summary>
        /// Darker shade of Accent: green drops from 122 to 92 and blue from 74 to 56.
        /// </summary>
        public static readonly Color AccentDark = Color.FromArgb(0, 92, 56);
        public static readonly Color RibbonBg = Color.FromArgb(248, 249, 250);
        public static readonly Color Panel = Color.FromArgb(240, 242, 245);
        public static readonly Color Border = Color.FromArgb(205, 210, 216);
        public static readonly Color Header = Color.FromArgb(226, 232, 238);
    }
}
