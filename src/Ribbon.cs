/*
 * Builds a ribbon from Windows Forms controls: a tab strip on top and a body panel holding every
 * RibbonPage, with only the selected page visible. AddPage creates a page with its tab and selects
 * the first one. AddGroup puts a captioned group on a page and returns its ToolStrip, and Btn and
 * Drop add large buttons to it with the icon above the text. Each added item resizes its group.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Inventory
{
    /// <summary>Страница ленты: ряд групп.</summary>
    public class RibbonPage : FlowLayoutPanel
    {
        public RibbonPage(string text)
        {
            // Pages start hidden, and Ribbon.Select shows one at a time. With WrapContents off,
            // the groups stay in a single row.
            Text = text; Dock = DockStyle.Fill; WrapContents = false; BackColor = Theme.RibbonBg;
            Padding = new Padding(2, 2, 2, 0); Visible = false;
        }
    }

    /// <summary>Лента: кнопка «Файл» с меню, вкладки страниц и группы крупных кнопок.</summary>
    public class Ribbon : Panel
    {
        readonly ToolStrip tabs;
        readonly Panel body;
        readonly List<RibbonPage> pages = new List<RibbonPage>();
        readonly List<ToolStripButton> tabButtons = new List<ToolStripButton>();

        public Ribbon()
        {
            Dock = DockStyle.Top; Height = 124; BackColor = Theme.RibbonBg;
            tabs = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, Renderer = new FlatRenderer(),
                Padding = new Padding(4, 2, 0, 0), BackColor = Theme.Panel, ShowItemToolTips = false };
            body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.RibbonBg };
            var line = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Theme.Border };
            // The Fill panel is added first so that docking lays it out last, after the top tab
            // strip and the bottom line have taken their space.
            Controls.Add(body);
            Controls.Add(line);
            Controls.Add(tabs);
        }

        public void AddFileButton(string text, ContextMenuStrip menu)
        {
            var b = new ToolStripButton(text) { ForeColor = Color.White, BackColor = Theme.Accent,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold), Margin = new Padding(0, 0, 6, 0), Padding = new Padding(10, 0, 10, 0) };
            // The menu opens under the button, at its left edge and just below the tab strip.
            b.Click += (s, e) => menu.Show(tabs, new Point(b.Bounds.Left, tabs.Height));
            // Inserting at index 0 keeps the file button ahead of any page tabs, whenever it is
            // added.
            tabs.Items.Insert(0, b);
        }

        public RibbonPage AddPage(string text)
        {
            var p = new RibbonPage(text);
            // The index is captured before the page is added, so each tab's click selects its own
            // page.
            int index = pages.Count;
            pages.Add(p);
            body.Controls.Add(p);
            var t = new ToolStripButton(text) { Padding = new Padding(8, 0, 8, 0) };
            t.Click += (s, e) => Select(index);
            tabButtons.Add(t);
            tabs.Items.Add(t);
            if (index == 0) Select(0);
            return p;
        }

        /// <summary>Группа с подписью внизу; кнопки добавляются в возвращаемую панель.</summary>
        public ToolStrip AddGroup(RibbonPage page, string caption)
        {
            var grp = new Panel { Height = 92, Margin = new Padding(0, 0, 1, 0), BackColor = Theme.RibbonBg };
            var ts = new ToolStrip { Dock = DockStyle.None, AutoSize = false, Height = 74, GripStyle = ToolStripGripStyle.Hidden, CanOverflow = false,
                Renderer = new FlatRenderer(), ImageScalingSize = new Size(32, 32), Location = new Point(0, 0), BackColor = Theme.RibbonBg };
            var cap = new Label { Text = caption, Dock = DockStyle.Bottom, Height = 16, TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(100, 110, 120), Font = new Font("Segoe UI", 8f) };
            var sep = new Panel { Dock = DockStyle.Right, Width = 1, BackColor = Theme.Border };
            grp.Controls.Add(ts);
            grp.Controls.Add(cap);
            grp.Controls.Add(sep);
            Action fit = () =>
            {
                // The width sums padding plus 4 and each item's width and margins, adding 16 for a
                // drop-down arrow. The group then takes the larger of that width and the caption
                // width plus 8, plus 4 more.
                int w = ts.Padding.Horizontal + 4;
                // у выпадающей кнопки к ширине добавляется стрелка
                foreach (ToolStripItem it in ts.Items) w += it.Width + it.Margin.Horizontal + (it is ToolStripDropDownButton ? 16 : 0);
                ts.Width = w;
                grp.Width = Math.Max(w, TextRenderer.MeasureText(caption, cap.Font).Width + 8) + 4;
            };
            // Refitting on ItemAdded grows the group as Btn and Drop add buttons, and the call
            // below sizes an empty group to its caption.
            ts.ItemAdded += (s, e) => fit();
            page.Controls.Add(grp);
            fit();
            return ts;
        }

        public void Select(int index)
        {
            // Relies on pages and tabButtons matching index for index, as AddPage keeps them. An
            // index out of range hides every page.
            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].Visible = i == index;
                tabButtons[i].Checked = i == index;
            }
        }

        static void Setup(ToolStripItem b, string text, string icon, string tip)
        {
            b.Text = text;
            b.Image = Icons.Get(icon, 32);
            b.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            b.TextImageRelation = TextImageRelation.ImageAboveText;
            b.ImageScaling = ToolStripItemImageScaling.None;
            b.AutoToolTip = false;
            // Without a tip, the tooltip joins the caption lines: a hyphen before a break is
            // removed and other breaks become spaces, so "Floor-\nplan" becomes "Floorplan".
            b.ToolTipText = tip ?? text.Replace("-\n", "").Replace('\n', ' ');
            // размер задаётся явно: значок над двумя строками подписи
            int w = 0;
            // The button is as wide as its widest caption line plus 10, with at least 40, and
            // always 70 high.
            foreach (string line in text.Split('\n')) w = Math.Max(w, TextRenderer.MeasureText(line, b.Font).Width);
            b.AutoSize = false;
            b.Size = new Size(Math.Max(40, w + 10), 70);
        }

        public static ToolStripButton Btn(ToolStrip g, string text, string icon, EventHandler click, string tip = null)
        {
            var b = new ToolStripButton();
            Setup(b, text, icon, tip);
            b.Click += click;
            g.Items.Add(b);
            return b;
        }

        public static ToolStripDropDownButton Drop(ToolStrip g, string text, string icon, string tip = null)
        {
            var b = new ToolStripDropDownButton();
            Setup(b, text, icon, tip);
            b.DropDown.Renderer = new FlatRenderer();
            g.Items.Add(b);
            return b;
        }
    }
}
