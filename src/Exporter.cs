/*
 * Rasterizes the page through the document's own Render onto a white bitmap whose size comes from
 * the page size and the chosen dpi. SaveImage writes that bitmap as PNG, JPEG or BMP. SavePdf
 * encodes it as JPEG and wraps it in a one-page PDF that it writes itself with hand-built objects,
 * offsets and xref. Because both paths use Render, they share the same scale, anti-aliasing and
 * mono setting.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace Inventory
{
    /// <summary>Лист в растр (PNG, JPEG, BMP) и в одностраничный PDF с этим растром.</summary>
    public static class Exporter
    {
        static Bitmap Render(PlanDocument doc, float dpi, bool color)
        {
            // k is pixels per millimetre, for example 11.81 at 300 dpi, which turns a 210×297 page
            // into 2480×3508 pixels. Max(1,…) keeps the bitmap valid for a zero-sized page.
            float k = dpi / 25.4f;
            var bmp = new Bitmap(Math.Max(1, (int)Math.Round(doc.PageWidth * k)), Math.Max(1, (int)Math.Round(doc.PageHeight * k)));
            // The stored resolution lets viewers map the pixels back to the page size.
            bmp.SetResolution(dpi, dpi);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                // After the scale, Render draws in page millimetres.
                g.ScaleTransform(k, k);
                doc.Render(g, new RenderCtx { Doc = doc, Mono = !color });
            }
            return bmp;
        }

        public static void SaveImage(PlanDocument doc, string path, float dpi, bool color)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // Any extension other than jpg, jpeg or bmp, including none at all, is saved as PNG.
            ImageFormat f = ext == ".jpg" || ext == ".jpeg" ? ImageFormat.Jpeg : ext == ".bmp" ? ImageFormat.Bmp : ImageFormat.Png;
            using (var bmp = Render(doc, dpi, color)) bmp.Save(path, f);
        }

        /// <summary>PDF из одной страницы размером с лист; на ней — растр листа в JPEG.</summary>
        public static void SavePdf(PlanDocument doc, string path, float dpi, bool color)
        {
            byte[] jpg; int pw, ph;
            using (var bmp = Render(doc, dpi, color))
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Jpeg);
                jpg = ms.ToArray(); pw = bmp.Width; ph = bmp.Height;
            }
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Millimetres are converted to points: 210 mm gives 595.28.
            string w = (doc.PageWidth / 25.4f * 72).ToString("0.##", inv), h = (doc.PageHeight / 25.4f * 72).ToString("0.##", inv);
            // The cm matrix stretches the image's unit square to the full page, so the raster
            // fills the MediaBox at any pixel size.
            string content = "q " + w + " 0 0 " + h + " 0 0 cm /Im0 Do Q";
            using (var fs = File.Create(path))
            {
                // The index is the object number. Slot 0 stays unused because object 0 is the free
                // entry in the xref.
                var offsets = new long[6];
                Action<string> put = s => { var b = Encoding.ASCII.GetBytes(s); fs.Write(b, 0, b.Length); };
                put("%PDF-1.4\n");
                offsets[1] = fs.Position; put("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
                offsets[2] = fs.Position; put("2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n");
                offsets[3] = fs.Position; put("3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + w + " " + h + "] /Resources << /XObject << /Im0 4 0 R >> >> /Contents 5 0 R >>\nendobj\n");
                offsets[4] = fs.Position; put("4 0 obj\n<< /Type /XObject /Subtype /Image /Width " + pw + " /Height " + ph
                    + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpg.Length + " >>\nstream\n");
                fs.Write(jpg, 0, jpg.Length);
                put("\nendstream\nendobj\n");
                // The content is ASCII, so its character count equals the byte count that /Length
                // requires.
                offsets[5] = fs.Position; put("5 0 obj\n<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream\nendobj\n");
                long xref = fs.Position;
                // Each xref entry is exactly 20 bytes: a 10-digit offset, a generation number, a
                // type and a newline that includes the trailing space.
                put("xref\n0 6\n0000000000 65535 f \n");
                for (int i = 1; i < 6; i++) put(offsets[i].ToString("D10") + " 00000 n \n");
                // startxref gives the byte offset of the xref table, which was taken before the
                // table was written.
                put("trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            }
        }
    }
}
