/*
 * Draws a network well as a single-point symbol: a page-coloured disc with an outline and a small
 * centre dot in the network colour, labelled with FullName. Colour and name prefix come from the
 * Networks lookups keyed by Network, so a well matches the pipes of the same kind. Move, rotate
 * and snap act only on the centre X, Y, and the symbol itself never turns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;

namespace Inventory
{
    /// <summary>Колодец / узел сети с маркой (ВК-1, КК-12…).</summary>
    public class WellShape : Shape
    {
        public WellShape()
        {
            Layer = "Инженерные сети";
            Network = NetworkKind.Канализация;
            Number = "1"; Size = 3f; Depth = 2f; Diameter = 1000; RimLevel = 0;
            Material = "Ж/б кольца"; LineWidth = 0.35f;
        }

        [DisplayName("Номер"), Category("Колодец")]
        public string Number { get; set; }
        [DisplayName("Вид сети"), Category("Колодец")]
        public NetworkKind Network { get; set; }
        [DisplayName("Глубина, м"), Category("Колодец")]
        public float Depth { get; set; }
        [DisplayName("Диаметр, мм"), Category("Колодец")]
        public float Diameter { get; set; }
        [DisplayName("Отметка люка, м"), Category("Колодец")]
        public float RimLevel { get; set; }
        [DisplayName("Материал"), Category("Колодец")]
        public string Material { get; set; }
        [DisplayName("X (центр)"), Category("Геометрия")]
        public float X { get; set; }
        [DisplayName("Y (центр)"), Category("Геометрия")]
        public float Y { get; set; }
        [DisplayName("Размер знака, мм"), Category("Геометрия")]
        public float Size { get; set; }

        /// <summary>
        /// Канализация with Number "12" gives "КК-12".
        /// </summary>
        public string FullName { get { return Networks.WellPrefix(Network) + "-" + Number; } }
        public override string Kind { get { return "Колодец " + FullName; } }
        public override int Z { get { return 72; } }

        public override void Draw(Graphics g, RenderCtx c)
        {
            var col = Networks.ColorOf(Network);
            float r = Size / 2;
            // The page-coloured fill masks any lines that run under the well.
            using (var halo = new SolidBrush(c.PageColor))
                g.FillEllipse(halo, X - r, Y - r, Size, Size);
            using (var p = c.Pen(col, LineWidth)) g.DrawEllipse(p, X - r, Y - r, Size, Size);
            // The dot's diameter is r × 0.7, which is 0.35 of Size.
            using (var br = c.Brush(col)) g.FillEllipse(br, X - r * 0.35f, Y - r * 0.35f, r * 0.7f, r * 0.7f);
            using (var br = c.Brush(col))
                g.DrawString(FullName, Fonts.Get("Arial", 2.2f, true), br, X + r + 0.5f, Y - r - 2.2f);
        }

        /// <summary>
        /// The label is not measured. The box instead reaches 12 units past the circle to the right
        /// and 2 above. With Size 3 it starts at (X-1.5, Y-3.5) and is 15 × 5.
        /// </summary>
        public override RectangleF GetBounds() { return new RectangleF(X - Size / 2, Y - Size / 2 - 2, Size + 12, Size + 2); }
        /// <summary>
        /// Measures to the circle's edge; points inside the circle give 0.
        /// </summary>
        public override float Distance(PointF p) { return Math.Max(0, Geo.Dist(p, new PointF(X, Y)) - Size / 2); }
        public override void Move(float dx, float dy) { X += dx; Y += dy; }
        public override void RotateAround(PointF c, float deg) { var q = Geo.Rot(new PointF(X, Y), c, deg); X = q.X; Y = q.Y; }
        public override System.Collections.Generic.IEnumerable<PointF> SnapPoints() { return new[] { new PointF(X, Y) }; }

        public override void ExportDxf(DxfWriter w)
        {
            var pts = new System.Collections.Generic.List<PointF>();
            // 24 vertices at π/12 (15°) steps approximate the circle as a closed polyline, because
            // the export writes the circle as a polyline.
            for (int i = 0; i < 24; i++)
                pts.Add(new PointF(X + (float)Math.Cos(i * Math.PI / 12) * Size / 2, Y + (float)Math.Sin(i * Math.PI / 12) * Size / 2));
            w.Poly(pts, true, Layer, 0, Networks.ColorOf(Network));
            w.Text(new PointF(X + Size, Y - Size / 2), 1.6f, FullName, Layer, 0, Networks.ColorOf(Network));
        }
    }
}
