/*
 * Tests file output and input in a fresh temporary folder for each test. It covers DXF import and
 * export, PNG and PDF export, split printing and the icon writer.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Inventory.Tests
{
    public class OutputTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets a new folder, which Dispose deletes with its contents.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "inv_tests_" + Guid.NewGuid().ToString("N"));
        public OutputTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        string Write(string name, string text) { string p = Path.Combine(dir, name); File.WriteAllText(p, text); return p; }

        /// <summary>
        /// DXF written as group-code and value pairs on separate lines. It holds a closed
        /// LWPOLYLINE on layer Стены with corners (0, 0), (100, 0), (100, 100) and (0, 100), and a
        /// TEXT «Кухня». It has no ENDSEC or EOF, so a test either appends them or keeps the file
        /// truncated.
        /// </summary>
        const string Square = "0\nSECTION\n2\nENTITIES\n"
            + "0\nLWPOLYLINE\n8\nСтены\n90\n4\n70\n1\n10\n0\n20\n0\n10\n100\n20\n0\n10\n100\n20\n100\n10\n0\n20\n100\n"
            + "0\nTEXT\n8\n0\n10\n10\n20\n50\n40\n7\n1\nКухня\n";

        [Fact]
        public void ImportFitsTheDrawingIntoTheAreaWithYDown()
        {
            var g = DxfImport.Import(Write("sq.dxf", Square + "0\nENDSEC\n0\nEOF\n"), new RectangleF(25, 25, 200, 100));
            var sq = Assert.IsType<PolylineShape>(g.Children[0]);
            Assert.True(sq.Closed);
            Assert.Equal("Стены", sq.Layer);
            // The 100 × 100 square fits the 200 × 100 area at scale 1 and is centred across it, at
            // x 75–175. Because Y is flipped, the DXF corner (0, 0) lands at the bottom left, (75,
            // 125).
            Assert.Equal(RectangleF.FromLTRB(75, 25, 175, 125), sq.GetBounds());
            Assert.Equal(new PointF(75, 125), sq.Points[0]);
            var t = Assert.IsType<TextShape>(g.Children[1]);
            Assert.Equal("Кухня", t.Text);
            Assert.Equal(10, t.Height, 3);
            Assert.True(t.Y < 75 && t.Y > 60);
        }

        [Fact]
        public void ImportRejectsAFileThatIsNotDxfAndATruncatedOne()
        {
            // Plain text fails as not DXF, and the square without its closing section fails as
            // truncated.
            var e = Assert.Throws<InvalidDataException>(() => DxfImport.Import(Write("a.dxf", "hello\nworld\n"), new RectangleF(0, 0, 100, 100)));
            Assert.Contains("не является чертежом DXF", e.Message);
            e = Assert.Throws<InvalidDataException>(() => DxfImport.Import(Write("b.dxf", Square), new RectangleF(0, 0, 100, 100)));
            Assert.Contains("обрезан", e.Message);
        }

        [Fact]
        public void ExportedSamplePlanReadsBack()
        {
            var d = SampleBuilder.Build();
            string path = Path.Combine(dir, "plan.dxf");
            DxfWriter.Export(d, path);
            var g = DxfImport.Import(path, new RectangleF(0, 0, d.PageWidth, d.PageHeight));
            Assert.Contains(g.Children.OfType<TextShape>(), t => t.Text == "ПОЭТАЖНЫЙ ПЛАН");
            Assert.Equal(d.Shapes.OfType<WallShape>().Count(), g.Children.Count(s => s.Layer == "Стены"));
            Assert.Equal(13, g.Children.OfType<PolylineShape>().Count(s => s.Layer == "Помещения"));

            var sw = new StringWriter();
            // Writing into a StringWriter lets the test search the raw group-code output for the
            // expected coordinate pairs.
            new TextShape { X = 50, Y = 50, Text = "А\nБ", Height = 10, Rotation = 90 }.ExportDxf(new DxfWriter(sw, 100));
            Assert.Contains("10\r\n29.5\r\n20\r\n50\r\n", sw.ToString());
            new SymbolShape { X = 50, Y = 50, Size = 10, Rotation = 90 }.ExportDxf(new DxfWriter(sw, 100));
            Assert.Contains("10\r\n55\r\n20\r\n62\r\n", sw.ToString());
        }

        [Fact]
        public void SaveImageWritesThePngAtTheAskedResolution()
        {
            var d = SampleBuilder.Build();
            string path = Path.Combine(dir, "plan.png");
            Exporter.SaveImage(d, path, 100, false);
            using (var img = Image.FromFile(path))
            {
                // At 100 dpi, 1654 × 1169 pixels is about 420 × 297 mm.
                Assert.Equal(1654, img.Width);
                Assert.Equal(1169, img.Height);
            }
        }

        [Fact]
        public void SavePdfWritesOnePageWithTheImage()
        {
            string path = Path.Combine(dir, "plan.pdf");
            Exporter.SavePdf(SampleBuilder.Build(), path, 50, true);
            byte[] b = File.ReadAllBytes(path);
            string text = Encoding.ASCII.GetString(b);
            Assert.StartsWith("%PDF-1.4", text);
            Assert.EndsWith("%%EOF\n", text);
            // The media box in points, 1190.55 × 841.89, is the same 420 × 297 mm at 72 points per
            // inch. The first stream must open with the JPEG start marker.
            Assert.Contains("/MediaBox [0 0 1190.55 841.89]", text);
            int img = text.IndexOf("stream\n") + 7;
            Assert.Equal(0xFF, b[img]);
            Assert.Equal(0xD8, b[img + 1]);
        }

        /// <summary>
        /// Exposes the protected print events so a test can run printing without a printer.
        /// </summary>
        class Printer : PlanPrinter
        {
            public Printer(PlanDocument d) : base(d) { }
            public void Begin() { OnBeginPrint(new PrintEventArgs()); }
            public void Page(PrintPageEventArgs e) { OnPrintPage(e); }
        }

        static int Ink(Bitmap b, Rectangle r)
        {
            int n = 0;
            // Counts dark pixels on every second column and row, which samples a quarter of the
            // region.
            for (int x = r.Left; x < r.Right; x += 2)
                for (int y = r.Top; y < r.Bottom; y += 2)
                    if (b.GetPixel(x, y).GetBrightness() < 0.5f) n++;
            return n;
        }

        [Fact]
        public void PrinterSplitsTheSheetIntoTwoPages()
        {
            var p = new Printer(SampleBuilder.Build()) { Cols = 2, Rows = 1 };
            p.Begin();
            var ink = new int[2];
            var more = new bool[2];
            for (int i = 0; i < 2; i++)
                using (var bmp = new Bitmap(827, 1169))
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    var e = new PrintPageEventArgs(g, new Rectangle(0, 0, 827, 1169), new Rectangle(0, 0, 827, 1169), new PageSettings());
                    p.Page(e);
                    more[i] = e.HasMorePages;
                    // правый нижний угол: на второй странице там штамп
                    ink[i] = Ink(bmp, new Rectangle(450, 1000, 300, 140));
                }
            Assert.Equal(new[] { true, false }, more);
            // Math.Max keeps the bound positive when the first page has no ink there; in that case
            // the second page needs more than 10.
            Assert.True(ink[1] > 10 * Math.Max(1, ink[0]));
        }

        [Fact]
        public void IconHoldsEachBitmapAsPngLargestFirst()
        {
            string path = Path.Combine(dir, "app.ico");
            IcoWriter.Write(path, new[] { new Bitmap(16, 16), new Bitmap(256, 256), new Bitmap(32, 32) });
            byte[] b = File.ReadAllBytes(path);
            // In the ICO header the image count is at byte 4, followed by 16-byte entries from
            // byte 6. Each entry opens with its width byte, where 0 means 256, so widths 256, 32
            // and 16 show the largest first.
            Assert.Equal(3, BitConverter.ToInt16(b, 4));
            Assert.Equal(new byte[] { 0, 32, 16 }, new[] { b[6], b[22], b[38] });
            // The data offset sits 12 bytes into the first entry and must point at a PNG
            // signature.
            int offset = BitConverter.ToInt32(b, 6 + 12);
            Assert.Equal(0x89, b[offset]);
            Assert.Equal((byte)'P', b[offset + 1]);
        }
    }
}
