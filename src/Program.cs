/*
 * Chooses what a run does from the command-line arguments, then either writes files and exits or
 * opens the main window. Each file-writing branch needs exactly two arguments, and the second is
 * the output path or folder. The icon branch draws one design at four sizes and passes them to
 * IcoWriter. The render branch builds a document with SampleBuilder and picks an exporter from the
 * output extension. The screenshot branch opens the main form and two dialogs off-screen and saves
 * an image of each. Otherwise the main form opens, given the first argument as a path or null.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Inventory
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // A first argument starting with "--" is dropped along with every other argument.
            if (args.Length > 0 && args[0].StartsWith("--")) args = new string[0];

            if (args.Length == 2 && args[0] == "--make-icon")
            {
                // The icon is drawn on a 32-unit grid and scaled to the requested pixel size.
                Func<int, Bitmap> draw = s =>
                {
                    var bmp = new Bitmap(s, s);
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        // For s = 256 the factor is 8, so the background rectangle at 1..31 covers
                        // pixels 8..248.
                        g.ScaleTransform(s / 32f, s / 32f);
                        using (var bg = new SolidBrush(Color.FromArgb(0, 92, 160)))
                            g.FillRectangle(bg, 1, 1, 30, 30);
                        using (var p = new Pen(Color.White, 2.6f) { LineJoin = LineJoin.Miter })
                        {
                            g.DrawRectangle(p, 6, 6, 20, 20);
                            // The vertical stroke ends at y = 18, where the horizontal stroke
                            // crosses.
                            g.DrawLine(p, 16, 6, 16, 26 - 8);
                            g.DrawLine(p, 6, 18, 26, 18);
                        }
                        using (var ye = new SolidBrush(Color.FromArgb(255, 210, 60)))
                            g.FillRectangle(ye, 7.5f, 7.5f, 7, 9);
                    }
                    return bmp;
                };
                // Bitmaps are passed from largest to smallest.
                IcoWriter.Write(args[1], new[] { draw(256), draw(48), draw(32), draw(16) });
                return;
            }

            if (args.Length == 2 && (args[0] == "--render-sample" || args[0] == "--render-plot"))
            {
                var d = args[0] == "--render-plot" ? SampleBuilder.BuildPlot() : SampleBuilder.Build();
                // Lowercased so that ".PDF" and ".pdf" take the same branch.
                var ext = Path.GetExtension(args[1]).ToLowerInvariant();
                if (ext == ".pdf") Exporter.SavePdf(d, args[1], 200f, false);
                else if (ext == ".dxf") DxfWriter.Export(d, args[1]);
                else if (ext == ".inv") d.Save(args[1]);
                else if (ext == ".html")
                {
                    // For "out.html" this gives "out.plan.png".
                    var png = Path.ChangeExtension(args[1], ".plan.png");
                    Exporter.SaveImage(d, png, 120f, false);
                    // The page refers to the plan image by file name only, so the image must stay
                    // in the same folder as the page.
                    File.WriteAllText(args[1], Reports.TechPassport(d, Path.GetFileName(png)) + "\n<!--coords-->\n", System.Text.Encoding.UTF8);
                    // Companion reports go beside the page, for example "out.coords.html" and
                    // "out.nets.html".
                    File.WriteAllText(Path.ChangeExtension(args[1], ".coords.html"), Reports.Coords(d), System.Text.Encoding.UTF8);
                    File.WriteAllText(Path.ChangeExtension(args[1], ".nets.html"), Reports.NetworksReport(d), System.Text.Encoding.UTF8);
                }
                else Exporter.SaveImage(d, args[1], 150f, false);
                return;
            }

            // SetCompatibleTextRenderingDefault throws once any window has been created, so both
            // calls must stay ahead of every form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 2 && args[0] == "--snap-ui")
            {
                // Скрин главного окна и диалогов для самопроверки верстки.
                var mf = new MainForm(null)
                {
                    StartPosition = FormStartPosition.Manual,
                    Location = new Point(-4000, -4000),
                    WindowState = FormWindowState.Normal,
                    Width = 1500, Height = 900,
                    ShowInTaskbar = false
                };
                // BeginInvoke runs the captures after the Shown handler returns, once the form is
                // up and able to paint.
                mf.Shown += (s, e) => mf.BeginInvoke(new Action(() =>
                {
                    Action<Control, string> pic = (c, name) =>
                    {
                        // Pending messages are processed first so the control has painted before
                        // it is captured.
                        Application.DoEvents();
                        using (var bmp = new Bitmap(c.Width, c.Height))
                        {
                            c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height));
                            bmp.Save(Path.Combine(args[1], name));
                        }
                    };
                    mf.ribbon.Select(2);
                    // Take(1) selects at most one room and selects nothing if the document has
                    // none.
                    mf.canvas.Selection.AddRange(mf.canvas.Doc.Shapes.OfType<RoomShape>().Take(1));
                    mf.OnSelection();
                    pic(mf, "ui_bti.png");
                    var rv = new RoomsForm(mf.canvas)
                    {
                        StartPosition = FormStartPosition.Manual,
                        Location = new Point(-4000, -4000), ShowInTaskbar = false
                    };
                    rv.Show(); Application.DoEvents();
                    pic(rv, "ui_rooms.png");
                    rv.Close();
                    var rd = new ReportDialog(mf.canvas.Doc, () => null)
                    {
                        StartPosition = FormStartPosition.Manual,
                        Location = new Point(-4000, -4000)
                    };
                    rd.Show();
                    pic(rd, "ui_report.png");
                    rd.Close();
                    mf.canvas.Modified = false;
                    mf.Close();
                }));
                Application.Run(mf);
                return;
            }
            // An unhandled exception on the UI thread shows its message in a dialog and does not
            // end the program.
            Application.ThreadException += (s, e) =>
                MessageBox.Show("Ошибка: " + e.Exception.Message, "Инвентаризация", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
        }
    }
}
