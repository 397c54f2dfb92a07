/*
 * Keeps the plan's symbol catalogue. The static constructor registers each symbol once, in a fixed
 * order, with its code, name, category and drawing delegate. Get finds a definition by code. Draw
 * maps the definition's 10·Aspect × 10 field onto a target rectangle with a temporary transform
 * and runs the delegate. SquareIcon uses Draw to make a centred icon bitmap. Delegates take their
 * pens and brushes from the RenderCtx, so the page's colour rules apply to symbols too.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Inventory
{
    /// <summary>
    /// Библиотека условных обозначений. Paint рисует знак в поле 10·Aspect × 10 единиц;
    /// Draw вписывает это поле в заданный прямоугольник.
    /// </summary>
    public static class SymbolLib
    {
        /// <summary>
        /// Field initialisers run before the static constructor body, so this list exists before
        /// the first Def call. It holds the definitions in registration order, which All, Get and
        /// the code list follow.
        /// </summary>
        static readonly List<SymbolDef> defs = new List<SymbolDef>();

        /// <summary>
        /// Every category used in the registrations below is one of these five.
        /// </summary>
        public static readonly string[] Categories = { "Сантехника", "Кухня", "Инженерное оборудование", "Благоустройство", "Обозначения" };
        public static IEnumerable<SymbolDef> All { get { return defs; } }

        static void Def(string code, string name, string cat, float aspect, float size, Action<Graphics, RenderCtx> paint)
        {
            defs.Add(new SymbolDef { Code = code, Name = name, Category = cat, Aspect = aspect, DefaultSize = size, Paint = paint });
        }

        /// <summary>
        /// Gives a black pen or brush from the context and disposes it once the delegate returns.
        /// Widths are in field units, so they scale with the symbol under Draw's transform.
        /// </summary>
        static void Line(Graphics g, RenderCtx c, float w, Action<Pen> draw) { using (var p = c.Pen(Color.Black, w)) draw(p); }
        static void Fill(Graphics g, RenderCtx c, Action<Brush> draw) { using (var b = c.Brush(Color.Black)) draw(b); }

        static SymbolLib()
        {
            // Aspect 2.4 gives a 24 × 10 field, which the outer rectangle fills exactly; the other
            // frames are sized the same way, such as 6.5 × 10 for WC and 20 × 10 for SHIELD.
            Def("BATH", "Ванна", "Сантехника", 2.4f, 7, (g, c) => Line(g, c, 0.4f, p =>
            {
                g.DrawRectangle(p, 0, 0, 24, 10);
                g.DrawEllipse(p, 1.5f, 1.5f, 21, 7);
                g.DrawEllipse(p, 19.5f, 4.3f, 1.4f, 1.4f);
            }));
            Def("WC", "Унитаз", "Сантехника", 0.65f, 6, (g, c) => Line(g, c, 0.4f, p =>
            {
                g.DrawRectangle(p, 0, 0, 6.5f, 2.5f);
                g.DrawEllipse(p, 0.5f, 2.5f, 5.5f, 7.5f);
            }));
            Def("SINK", "Раковина", "Сантехника", 1.2f, 4.5f, (g, c) => Line(g, c, 0.5f, p =>
            {
                g.DrawRectangle(p, 0, 0, 12, 10);
                g.DrawEllipse(p, 1.5f, 1.5f, 9, 7);
                g.DrawEllipse(p, 5.4f, 4.4f, 1.2f, 1.2f);
            }));
            Def("KSINK", "Мойка", "Кухня", 1.6f, 6, (g, c) => Line(g, c, 0.4f, p =>
            {
                g.DrawRectangle(p, 0, 0, 16, 10);
                g.DrawRectangle(p, 1, 1, 7, 8);
                for (int i = 0; i < 4; i++) g.DrawLine(p, 10, 2 + i * 2, 15, 2 + i * 2);
            }));
            Def("STOVE4", "Плита (4 конфорки)", "Кухня", 1, 6, (g, c) => Line(g, c, 0.4f, p =>
            {
                g.DrawRectangle(p, 0, 0, 10, 10);
                foreach (float x in new[] { 3f, 7f }) foreach (float y in new[] { 3f, 7f }) g.DrawEllipse(p, x - 1.6f, y - 1.6f, 3.2f, 3.2f);
            }));
            Def("RISER", "Стояк", "Инженерное оборудование", 1, 2.5f, (g, c) =>
            {
                Fill(g, c, b => g.FillEllipse(b, 2.5f, 2.5f, 5, 5));
                Line(g, c, 0.8f, p => g.DrawEllipse(p, 0.5f, 0.5f, 9, 9));
            });
            Def("SHIELD", "Электрощит", "Инженерное оборудование", 2, 2.5f, (g, c) =>
            {
                Fill(g, c, b => g.FillPolygon(b, new[] { new PointF(0, 10), new PointF(20, 0), new PointF(20, 10) }));
                Line(g, c, 0.8f, p => g.DrawRectangle(p, 0, 0, 20, 10));
            });
            Def("TREE", "Дерево", "Благоустройство", 1, 9, (g, c) => Line(g, c, 0.3f, p =>
            {
                g.DrawEllipse(p, 0.5f, 0.5f, 9, 9);
                g.DrawLine(p, 5, 3.5f, 5, 6.5f); g.DrawLine(p, 3.5f, 5, 6.5f, 5);
            }));
            Def("FENCEPOST", "Столб", "Благоустройство", 1, 3, (g, c) => Fill(g, c, b => g.FillRectangle(b, 2, 2, 6, 6)));
            Def("NORTH", "Север", "Обозначения", 0.6f, 14, (g, c) =>
            {
                // The points are the tip, the right barb, the inner notch and the left barb. Only
                // the left half (tip, notch, left barb) is filled, and the letter is centred below
                // the barbs at x 3. The whole outline is then stroked over it.
                var arrow = new[] { new PointF(3, 0), new PointF(6, 7), new PointF(3, 5.5f), new PointF(0, 7) };
                Fill(g, c, b =>
                {
                    g.FillPolygon(b, new[] { arrow[0], arrow[2], arrow[3] });
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center })
                        g.DrawString("С", Fonts.Get("Arial", 2.6f, true), b, 3, 7.2f, sf);
                });
                Line(g, c, 0.25f, p => g.DrawPolygon(p, arrow));
            });
            Def("ENTRY", "Вход", "Обозначения", 1, 5, (g, c) => Fill(g, c, b => g.FillPolygon(b, new[] { new PointF(0, 0), new PointF(10, 0), new PointF(5, 10) })));
        }

        /// <summary>
        /// Returns the first definition with exactly this code, compared case-sensitively, or null
        /// when none matches.
        /// </summary>
        public static SymbolDef Get(string code) { return defs.FirstOrDefault(d => d.Code == code); }

        /// <summary>Рисует знак, вписывая его поле в r; неизвестный код — пустая рамка.</summary>
        public static void Draw(Graphics g, string code, RectangleF r, RenderCtx c)
        {
            var d = Get(code);
            // An unknown code leaves a thin red frame over r and returns before any transform is
            // changed.
            if (d == null) { using (var p = c.Pen(Color.Red, 0.2f)) g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height); return; }
            // Each axis is scaled on its own: BATH in a 48 × 20 rectangle gets 48 / 24 = 2 and 20
            // / 10 = 2, and a rectangle of another ratio stretches the symbol. Restoring the saved
            // state gives the caller back its transform.
            GraphicsState st = g.Save();
            g.TranslateTransform(r.X, r.Y);
            g.ScaleTransform(r.Width / (10 * d.Aspect), r.Height / 10);
            d.Paint(g, c);
            g.Restore(st);
        }

        /// <summary>Новая квадратная пиктограмма знака (освобождает вызывающий).</summary>
        public static Bitmap SquareIcon(string code, int px)
        {
            var bmp = new Bitmap(px, px);
            var d = Get(code);
            // For an unknown code the bitmap is returned with nothing drawn on it.
            if (d == null) return bmp;
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // поле знака вписывается в квадрат с полем в 1/8 размера
                float box = px * 0.75f, h = d.Aspect > 1 ? box / d.Aspect : box, w = h * d.Aspect;
                // The longer side takes three quarters of px. For px 32 and BATH, box is 24, h =
                // 24 / 2.4 = 10 and w = 24, so the rectangle is (4, 11, 24, 10).
                Draw(g, code, new RectangleF((px - w) / 2, (px - h) / 2, w, h), new RenderCtx());
            }
            return bmp;
        }
    }
}
