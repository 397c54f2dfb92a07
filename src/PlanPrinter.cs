using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;

namespace Inventory
{
    /// <summary>
    /// Печать листа: Cols × Rows частей, по одной на страницу; каждая часть вписывается
    /// в область печати страницы. Порядок — по строкам, слева направо.
    /// </summary>
    public class PlanPrinter : PrintDocument
    {
        readonly PlanDocument doc;
        int page;

        public PlanPrinter(PlanDocument doc) { this.doc = doc; Cols = 1; Rows = 1; DocumentName = "Поэтажный план"; }

        public int Cols { get; set; }
        public int Rows { get; set; }
        public bool Mono { get; set; }

        protected override void OnBeginPrint(PrintEventArgs e) { page = 0; base.OnBeginPrint(e); }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            int cols = Math.Max(1, Cols), rows = Math.Max(1, Rows);
            float tw = doc.PageWidth / cols, th = doc.PageHeight / rows;
            var tile = new RectangleF(page % cols * tw, page / cols * th, tw, th);
            RectangleF area = e.MarginBounds;
            // единицы страницы — сотые доли дюйма; масштаб — единиц на мм листа
            float k = Math.Min(area.Width / tw, area.Height / th);
            Graphics g = e.Graphics;
            GraphicsState st = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TranslateTransform(area.X, area.Y);
            g.ScaleTransform(k, k);
            g.TranslateTransform(-tile.X, -tile.Y);
            g.SetClip(tile);
            doc.Render(g, new RenderCtx { Doc = doc, Mono = Mono });
            g.Restore(st);
            page++;
            e.HasMorePages = page < cols * rows;
        }
    }
}
