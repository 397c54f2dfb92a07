/*
 * Shows a generated HTML report in an embedded browser and saves it in several formats, with a
 * dialog that picks the report to build. The dialog lists the built-in reports followed by HTML
 * templates from the template folder. For the selected entry it builds the HTML, and renders a
 * plan image if the report needs one. It then opens the viewer modally. The viewer writes the
 * HTML, with a demo watermark added, to a temp file and shows that file. Saving reads the temp
 * file back, so exports carry the watermark and a copy of the plan image.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Windows.Forms;

namespace Inventory
{
    /// <summary>Встроенный предпросмотр готового документа + сохранение.</summary>
    public class ReportViewer : Form
    {
        private readonly WebBrowser web = new WebBrowser
        {
            Dock = DockStyle.Fill,
            IsWebBrowserContextMenuEnabled = true,
            ScriptErrorsSuppressed = true
        };
        /// <summary>
        /// Temp file that holds the watermarked HTML; the browser displays it and SaveAs reads it
        /// back.
        /// </summary>
        private readonly string htmlPath;
        /// <summary>
        /// Path of the rendered plan image, or null when the report has none; SaveAs copies this
        /// file next to the export.
        /// </summary>
        private readonly string imagePath;
        private readonly string title;

        public ReportViewer(string title, string html, string imagePath)
        {
            this.title = title;
            this.imagePath = imagePath;
            Text = "Предварительный просмотр — " + title;
            Width = 1100;
            Height = 820;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9f);

            string dir = Path.Combine(Path.GetTempPath(), "InventoryReports");
            Directory.CreateDirectory(dir);
            // The name includes the current tick count, so each preview normally gets its own file
            // in the shared temp folder.
            htmlPath = Path.Combine(dir, "report_" + DateTime.Now.Ticks + ".html");
            File.WriteAllText(htmlPath, html, Encoding.UTF8);

            var ts = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Renderer = new FlatRenderer(), ImageScalingSize = new Size(24, 24), Padding = new Padding(4) };
            // Creates a 24px icon-and-text button and appends it to the toolbar, so buttons appear
            // in the order of the calls below.
            Func<string, string, EventHandler, ToolStripButton> B = delegate(string t, string ic, EventHandler h)
            {
                var bt = new ToolStripButton(t, Icons.Get(ic, 24), h) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
                ts.Items.Add(bt); return bt;
            };
            B("Купить полную версию", "buy", delegate { Demo.OpenBuyPage(); });
            B("Печать и экспорт в Word/Excel — в полной версии", "help", delegate { Demo.ShowBuy(this, "Печать и экспорт отчётов"); });
            B("Сохранить HTML", "save", delegate { SaveAs("Страница HTML (*.html)|*.html", ".html"); });
            B("В Word", "doc", delegate { SaveAs("Документ Word (*.doc)|*.doc", ".doc"); });
            B("В Excel", "xls", delegate { SaveAs("Книга Excel (*.xls)|*.xls", ".xls"); });
            // The browser's context menu and keyboard shortcuts are turned off here, after the
            // initializer enabled the menu, so these settings are the ones that apply.
            web.IsWebBrowserContextMenuEnabled = false;
            web.WebBrowserShortcutsEnabled = false;
            // The overlay is inserted only where the literal "</body>" appears; HTML without that
            // tag is shown without a watermark. pointer-events:none lets clicks pass through to
            // the report.
            string wmHtml = html.Replace("</body>",
                "<div style=\"position:fixed;left:0;right:0;top:40%;text-align:center;font:bold 72px Segoe UI,Arial;color:rgba(200,0,0,.13);transform:rotate(-20deg);pointer-events:none\">ДЕМО-ВЕРСИЯ<br><span style=\"font-size:24px\">shop.example</span></div></body>");
            File.WriteAllText(htmlPath, wmHtml, Encoding.UTF8);
            ts.Items.Add(new ToolStripSeparator());
            B("Закрыть", "delete", delegate { Close(); });

            // The browser is added before the toolbar, so the top-docked toolbar takes its strip
            // first and the browser fills the remaining area.
            Controls.Add(web);
            Controls.Add(ts);
            web.Navigate(htmlPath);
        }

        private void SaveAs(string filter, string ext)
        {
            // When the Block check returns true, nothing is written and no dialog is shown.
            if (Demo.Block(this, "Экспорт отчётов")) return;
            using (var d = new SaveFileDialog { Filter = filter, FileName = title + ext })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // Reads the watermarked temp copy, not the constructor's html argument.
                string html = File.ReadAllText(htmlPath, Encoding.UTF8);
                // планы-картинки копируем рядом с отчётом, чтобы они не терялись
                if (!string.IsNullOrEmpty(imagePath) && File.Exists(imagePath))
                {
                    // The image is named after the chosen file. For example, saving to a folder as
                    // "Акт.doc" writes "Акт_план.png" into the same folder.
                    string pic = Path.GetFileNameWithoutExtension(d.FileName) + "_план.png";
                    File.Copy(imagePath, Path.Combine(Path.GetDirectoryName(d.FileName), pic), true);
                    // Both the HTML-encoded and the raw forms of the absolute image path are
                    // replaced with the bare file name, so the saved page loads the copied image
                    // from its own folder.
                    html = html.Replace(WebUtility.HtmlEncode(imagePath), pic).Replace(imagePath, pic);
                }
                // For .doc and .xls, office namespace declarations are added to the root element.
                // This matches only a bare "<html>" tag; a root tag with attributes is left
                // unchanged.
                if (ext != ".html")
                    html = html.Replace("<html>", "<html xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\" xmlns:w=\"urn:schemas-microsoft-com:office:word\">");
                File.WriteAllText(d.FileName, html, Encoding.UTF8);
                // Opens the saved file with its associated program; any failure to launch is
                // ignored.
                try { System.Diagnostics.Process.Start(d.FileName); } catch { }
            }
        }
    }

    public class ReportDialog : Form
    {
        private readonly ListBox list = new ListBox { Left = 12, Top = 30, Width = 330, Height = 260, IntegralHeight = false };
        private readonly PlanDocument doc;
        private readonly Func<string> renderPlan;
        /// <summary>
        /// Built-in entries come first in the list, so their positions match the case indexes in
        /// Make.
        /// </summary>
        private static readonly string[] BuiltIn =
        {
            "Технический паспорт (шаблон)",
            "Экспликация к поэтажному плану жилого дома (шаблон)",
            "Экспликация нежилых помещений (шаблон)",
            "Каталог координат земельного участка (шаблон)",
            "Ведомость инженерных сетей и колодцев (шаблон)",
            "Площади элементов (шаблон)",
            "Отчёт по атрибутам (шаблон)"
        };

        public ReportDialog(PlanDocument d, Func<string> renderPlanImage)
        {
            doc = d; renderPlan = renderPlanImage;
            Text = "Отчёт"; Width = 640; Height = 390;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 9f); ShowInTaskbar = false;
            Controls.Add(new Label { Text = "Шаблоны", Left = 12, Top = 10, Width = 200 });
            Controls.Add(list);
            Fill();
            var ok = new Button { Text = "Сформировать отчёт", Left = 12, Top = 298, Width = 330, Height = 28 };
            ok.Click += delegate { Make(); };
            list.DoubleClick += delegate { Make(); };
            Controls.Add(ok);

            // Left edge of the right-hand button column that mk fills.
            int x = 360;
            Func<string, int, EventHandler, Button> mk = delegate(string t, int y, EventHandler h)
            {
                var b = new Button { Text = t, Left = x, Top = y, Width = 250, Height = 28 };
                b.Click += h; Controls.Add(b); return b;
            };
            mk("Редактировать шаблон отчёта", 30, delegate { EditTemplate(); });
            mk("Создать шаблон отчёта", 64, delegate { CreateTemplate(); });
            mk("Открыть папку шаблонов", 98, delegate { try { System.Diagnostics.Process.Start(Reports.TemplateDir); } catch { } });
            Controls.Add(new Label
            {
                Left = x, Top = 140, Width = 250, Height = 150, ForeColor = Color.DimGray,
                Text = "Пользовательский шаблон — это HTML-файл с полями:\n" +
                       Reports.Tokens.Replace(" ", "  ")
            });
            mk("Закрыть", 298, delegate { Close(); });
            // Preselects the first entry so that Make and EditTemplate have a selection right
            // away.
            if (list.Items.Count > 0) list.SelectedIndex = 0;
        }

        private void Fill()
        {
            list.Items.Clear();
            foreach (string b in BuiltIn) list.Items.Add(b);
            try
            {
                // Errors reading the template folder are swallowed, leaving only the built-in
                // entries. User templates are added sorted by path under a "Пользовательский: "
                // prefix.
                foreach (string f in Directory.GetFiles(Reports.TemplateDir, "*.htm*").OrderBy(x => x))
                    list.Items.Add("Пользовательский: " + Path.GetFileNameWithoutExtension(f));
            }
            catch { }
        }

        private string UserFile(string item)
        {
            // Strips the list prefix and returns the first matching .htm or .html file, or null if
            // none is found.
            string name = item.Substring("Пользовательский: ".Length);
            return Directory.GetFiles(Reports.TemplateDir, name + ".htm*").FirstOrDefault();
        }

        private void Make()
        {
            string item = list.SelectedItem as string;
            if (item == null) return;
            Cursor = Cursors.WaitCursor;
            try
            {
                string planImage = null, html, title = item.Replace(" (шаблон)", "");
                // User entries are not in BuiltIn, so IndexOf returns -1 and they fall to the
                // default case. For example, "Площади элементов (шаблон)" gives index 5 and the
                // title "Площади элементов".
                int bi = Array.IndexOf(BuiltIn, item);
                switch (bi)
                {
                    // Only the technical passport and templates containing {{PLAN_IMAGE}} render
                    // the plan. Its path goes to the viewer so that saving can copy the image.
                    case 0: planImage = renderPlan(); html = Reports.TechPassport(doc, planImage); break;
                    case 1: html = Reports.Explication(doc); break;
                    case 2: html = Reports.ExplicationNonResidential(doc); break;
                    case 3: html = Reports.Coords(doc); break;
                    case 4: html = Reports.NetworksReport(doc); break;
                    case 5: html = Reports.AreasReport(doc); break;
                    case 6: html = Reports.AttributesReport(doc); break;
                    default:
                        string f = UserFile(item);
                        string tpl = File.ReadAllText(f, Encoding.UTF8);
                        if (tpl.Contains("{{PLAN_IMAGE}}")) planImage = renderPlan();
                        html = Reports.ApplyTemplate(tpl, doc, planImage);
                        // A user template's title is its file name rather than the list text.
                        title = Path.GetFileNameWithoutExtension(f);
                        break;
                }
                using (var v = new ReportViewer(title, html, planImage)) v.ShowDialog(this);
            }
            catch (Exception ex)
            {
                // Any exception during building, including failure to read a template file, is
                // reported here, and the cursor is reset in finally.
                MessageBox.Show(this, "Ошибка формирования отчёта:\n" + ex.Message, "Отчёт");
            }
            finally { Cursor = Cursors.Default; }
        }

        private void EditTemplate()
        {
            string item = list.SelectedItem as string;
            // Only entries with the user prefix map to files; built-in reports are generated in
            // code.
            if (item == null || !item.StartsWith("Пользовательский: "))
            {
                MessageBox.Show(this, "Встроенные шаблоны не редактируются. Создайте пользовательский шаблон кнопкой «Создать шаблон отчёта».", "Отчёт");
                return;
            }
            try { System.Diagnostics.Process.Start("notepad.exe", "\"" + UserFile(item) + "\""); } catch { }
        }

        private void CreateTemplate()
        {
            string name = Dialogs.InputText("Новый шаблон", "Имя шаблона:", "Мой отчёт", false);
            if (string.IsNullOrWhiteSpace(name)) return;
            // Characters not allowed in file names become '_'. For example, "Отчёт/2" gives the
            // file "Отчёт_2.html".
            foreach (char ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
            string path = Path.Combine(Reports.TemplateDir, name + ".html");
            string src = Directory.GetFiles(Reports.TemplateDir, "Справка о площади.htm*").FirstOrDefault();
            // Seeds the new file from the "Справка о площади" template if it exists, otherwise
            // from a minimal page with {{ADDRESS}}. An existing file with the same name is
            // overwritten.
            File.WriteAllText(path, src != null ? File.ReadAllText(src, Encoding.UTF8) : "<html><body>{{ADDRESS}}</body></html>", Encoding.UTF8);
            Fill();
            // This matches the text that Fill gives the new file, because stripping ".html"
            // returns the typed name.
            list.SelectedItem = "Пользовательский: " + name;
            try { System.Diagnostics.Process.Start("notepad.exe", "\"" + path + "\""); } catch { }
        }
    }
}
