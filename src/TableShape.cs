/*
 * Builds a floor, apartment and room schedule from the document's counted rooms and draws it as a
 * grid. Rows groups rooms by floor, then apartment, then room number. Draw, GetBounds, Explode and
 * ExportDxf each recompute the rows and prepend the fixed header, and the cell-drawing paths use
 * the same column fractions. Explode turns the current contents into separate rectangle and text
 * shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.ComponentModel;
using System.Xml.Linq;

namespace Inventory
{
    /// <summary>Таблица помещений/квартир/этажей — формируется автоматически.</summary>
    public class TableShape : Shape
    {
        /// <summary>
        /// Heads and Cols each have six entries, matching the six strings in every row built by
        /// Rows. The Cols fractions add up to 1, so with Width 150 the columns are 33, 16.5, 33,
        /// 15, 18 and 34.5 wide.
        /// </summary>
        static readonly string[] Heads = { "Описание", "Тип", "Назначение", "Номер", "Площадь", "Осн./Вспом." };
        static readonly float[] Cols = { 0.22f, 0.11f, 0.22f, 0.10f, 0.12f, 0.23f };

        public TableShape() { Layer = "Оформление"; RowHeight = 4.2f; Width = 150f; LineWidth = 0.18f; FloorFilter = ""; }

        [Category("Геометрия")] public float X { get; set; }
        [Category("Геометрия")] public float Y { get; set; }
        [Category("Таблица"), DisplayName("Ширина, мм")] public float Width { get; set; }
        [Category("Таблица"), DisplayName("Высота строки, мм")] public float RowHeight { get; set; }
        [Category("Таблица"), DisplayName("Только этаж (пусто = все)")] public string FloorFilter { get; set; }

        public override string Kind { get { return "Таблица помещений"; } }
        public override int Z { get { return 85; } }

        /// <summary>
        /// Only rooms with Counts set are listed, and a null floor or apartment is grouped as an
        /// empty string. Floors and apartments are ordered by Reports.NumKey, and rooms by NumKey
        /// of their number. A non-empty FloorFilter keeps only the floor that matches it exactly.
        /// </summary>
        List<string[]> Rows(PlanDocument d)
        {
            var res = new List<string[]>();
            if (d == null) return res;
            var rooms = d.AllShapesDeep().OfType<RoomShape>().Where(r => r.Counts).ToList();
            foreach (var fl in rooms.Select(r => r.Floor ?? "").Distinct().OrderBy(Reports.NumKey))
            {
                if (!string.IsNullOrEmpty(FloorFilter) && fl != FloorFilter) continue;
                var fr = rooms.Where(r => (r.Floor ?? "") == fl).ToList();
                // Floor and apartment totals leave out rooms with IsSummer set, while each room
                // row still shows its own area.
                res.Add(new[] { "Этаж №" + fl, "", "", fl, Fmt.Area(fr.Where(r => !r.IsSummer).Sum(r => r.Area)), "" });
                foreach (var apt in fr.Select(r => r.Apartment ?? "").Distinct().OrderBy(Reports.NumKey))
                {
                    var rs = fr.Where(r => (r.Apartment ?? "") == apt).OrderBy(r => Reports.NumKey(r.Number)).ToList();
                    // Rooms without an apartment get no apartment header and follow the floor row
                    // directly; the header takes Living from the first room in number order.
                    if (!string.IsNullOrEmpty(apt))
                        res.Add(new[] { "Квартира №" + apt, rs[0].Living.ToString(), "", apt, Fmt.Area(rs.Where(r => !r.IsSummer).Sum(r => r.Area)), "Основная" });
                    foreach (var r in rs)
                        res.Add(new[] { "Комната №" + r.Number, r.Living.ToString(), r.Purpose, r.Number, Fmt.Area(r.Area), r.MainAux.ToString() });
                }
            }
            return res;
        }

        public override void Draw(Graphics g, RenderCtx c)
        {
            // Uses the render context's document when it has one, and otherwise
            // PlanDocument.Current.
            var rows = Rows(c.Doc ?? PlanDocument.Current);
            rows.Insert(0, Heads);
            // Text height is 55% of the row height, for example 2.31 with the default 4.2.
            float h = RowHeight * 0.55f;
            var f = Fonts.Get("Arial", h, false);
            var fb = Fonts.Get("Arial", h, true);
            using (var p = c.Pen(Color, LineWidth))
            using (var sb = c.Brush(Color))
            using (var pb = new SolidBrush(c.PageColor))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            {
                // The page-coloured fill under the whole table hides plan content behind the
                // cells.
                g.FillRectangle(pb, X, Y, Width, RowHeight * rows.Count);
                for (int i = 0; i < rows.Count; i++)
                {
                    float y = Y + i * RowHeight, x = X;
                    for (int j = 0; j < Cols.Length; j++)
                    {
                        float w = Cols[j] * Width;
                        g.DrawRectangle(p, x, y, w, RowHeight);
                        // Cell text is centred and kept to one line with an ellipsis, inside a 0.3
                        // inset on each side; the header row is bold.
                        g.DrawString(rows[i][j] ?? "", i == 0 ? fb : f, sb, new RectangleF(x + 0.3f, y, w - 0.6f, RowHeight), sf);
                        x += w;
                    }
                }
            }
        }

        /// <summary>
        /// The height covers the header plus the generated rows, so the bounds change as rooms are
        /// added or removed.
        /// </summary>
        public override RectangleF GetBounds() { return new RectangleF(X, Y, Width, RowHeight * (Rows(PlanDocument.Current).Count + 1)); }

        /// <summary>Расчленение в обычные примитивы — каждое ведомство дальше правит ячейки без дополнительных таблиц.</summary>
        public override List<Shape> Explode()
        {
            var rows = Rows(PlanDocument.Current);
            rows.Insert(0, Heads);
            var res = new List<Shape>();
            float h = RowHeight * 0.55f;
            for (int i = 0; i < rows.Count; i++)
            {
                float x = X, y = Y + i * RowHeight;
                for (int j = 0; j < Cols.Length; j++)
                {
                    float w = Cols[j] * Width;
                    // Each cell becomes a white-filled rectangle, and cells with empty text get no
                    // text shape.
                    res.Add(new RectShape { X = x, Y = y, W = w, H = RowHeight, Color = Color, LineWidth = LineWidth, Layer = Layer, Filled = true, FillColor = Color.White });
                    string s = rows[i][j] ?? "";
                    if (s.Length > 0)
                    {
                        float th = Fonts.Measure(s, "Arial", h, i == 0).Height;
                        // Y is offset by half the spare height, (RowHeight - th)/2, to centre the
                        // measured text in the cell.
                        res.Add(new TextShape { Text = s, X = x + w / 2, Y = y + (RowHeight - th) / 2, Height = h, Bold = i == 0, Align = TextAlign.По_центру, Color = Color, Layer = Layer });
                    }
                    x += w;
                }
            }
            return res;
        }

        public override float Distance(PointF p) { return Geo.DistRect(p, GetBounds(), true); }
        public override void Move(float dx, float dy) { X += dx; Y += dy; }
        /// <summary>
        /// Rotation leaves the table unchanged; only Move repositions it.
        /// </summary>
        public override void RotateAround(PointF c, float deg) { }

        public override void ExportDxf(DxfWriter w)
        {
            var rows = Rows(PlanDocument.Current);
            rows.Insert(0, Heads);
            for (int i = 0; i < rows.Count; i++)
            {
                float x = X;
                for (int j = 0; j < Cols.Length; j++)
                {
                    float rw = Cols[j] * Width;
                    w.Rect(new RectangleF(x, Y + i * RowHeight, rw, RowHeight), Layer, Color);
                    // DXF text is placed 0.5 from the cell's left edge and three quarters of the
                    // way down the row, at 40% of the row height.
                    w.Text(new PointF(x + 0.5f, Y + (i + 0.75f) * RowHeight), RowHeight * 0.4f, rows[i][j], Layer, 0, Color);
                    x += rw;
                }
            }
        }
    }
}
