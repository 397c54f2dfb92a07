/*
 * Models a land plot as a closed polygon of turning points. It derives the area in square metres
 * and the perimeter by scaling drawing units with Fmt.K. Draw works in layers: a translucent fill,
 * the outline, edge lengths, numbered point markers, and a centred name with the area, so the
 * later labels sit on top. PointName numbers the points from FirstPoint, and the same names go
 * into the DXF export.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace Inventory
{
    /// <summary>Земельный участок по координатам поворотных точек.</summary>
    public class PlotShape : PolyBase
    {
        public PlotShape()
        {
            Layer = "Земельный участок";
            Color = Color.FromArgb(200, 0, 0);
            LineWidth = 0.5f;
            ShowPoints = true;
            ShowSizes = true;
            Name = "ЗУ1";
            PointPrefix = "н";
            CadNumber = "";
            Category_ = "Земли населённых пунктов";
            Use = "Для ИЖС";
        }

        [DisplayName("Обозначение"), Category("Участок")] public string Name { get; set; }
        [DisplayName("Кадастровый номер"), Category("Участок")] public string CadNumber { get; set; }
        [DisplayName("Категория земель"), Category("Участок")] public string Category_ { get; set; }
        [DisplayName("Вид разрешённого использования"), Category("Участок")] public string Use { get; set; }
        [DisplayName("Префикс точек"), Category("Участок")] public string PointPrefix { get; set; }
        [DisplayName("Номер первой точки"), Category("Участок")] public int FirstPoint { get; set; }
        [DisplayName("Показывать точки"), Category("Участок")] public bool ShowPoints { get; set; }
        [DisplayName("Показывать длины"), Category("Участок")] public bool ShowSizes { get; set; }
        [DisplayName("Смещение подписи X"), Category("Участок")] public float LabelDX { get; set; }
        [DisplayName("Смещение подписи Y"), Category("Участок")] public float LabelDY { get; set; }

        [XmlIgnore, DisplayName("Площадь, м²"), Category("Участок")]
        public string AreaText { get { return Area.ToString("0", CultureInfo.GetCultureInfo("ru-RU")); } }

        [XmlIgnore, Browsable(false)]
        public float Area
        {
            get
            {
                float k = Fmt.K;
                // Two points or fewer enclose nothing, so the area is zero.
                if (Points.Count <= 2) return 0;
                // K is applied twice because area scales with the square of the length factor:
                // doubling K gives four times the area.
                return Geo.Area(Points) * k * k;   // точки в мм → площадь в м²
            }
        }

        protected override bool IsClosed { get { return true; } }
        public override string Kind { get { return "Земельный участок " + Name; } }
        public override int Z { get { return 12; } }

        /// <summary>
        /// A null prefix counts as empty. With FirstPoint 0 the first point is "н1"; with
        /// FirstPoint 10 it is "н11".
        /// </summary>
        public string PointName(int i) { return (PointPrefix ?? "") + (FirstPoint + 1 + i); }

        public float Perimeter()
        {
            // Appending the first point closes the ring, so with exactly two points the perimeter
            // is twice their distance.
            return Points.Count >= 2 ? Geo.Length(Points.Concat(new[] { Points[0] }).ToList()) * Fmt.K : 0;
        }

        public override void Draw(Graphics g, RenderCtx c)
        {
            if (Points.Count < 2) return;
            var pts = Points.ToArray();
            // Only real polygons are filled, and in Mono mode the fill alpha is 0, so the fill is
            // invisible.
            if (Points.Count > 2)
            {
                using (var br = new SolidBrush(Color.FromArgb(c.Mono ? 0 : 25, 255, 200, 0)))
                    g.FillPolygon(br, pts);
            }
            using (var p = c.Pen(Color, LineWidth))
            {
                p.LineJoin = LineJoin.Miter;
                // A two-point plot is drawn as an open line because there is no polygon to close.
                if (Points.Count > 2) g.DrawPolygon(p, pts);
                else g.DrawLines(p, pts);
            }
            float fs = 2.2f;
            if (ShowSizes && Points.Count > 2)
            {
                using (var br = c.Brush(Color.FromArgb(40, 40, 40)))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Far })
                {
                    for (int i = 0; i < Points.Count; i++)
                    {
                        // The modulo wraps the last edge back to point 0, so the closing side is
                        // labelled too.
                        var a = Points[i]; var b = Points[(i + 1) % Points.Count];
                        float ang = Geo.Angle(a, b);
                        if (ang > 90.01f || ang < -90.01f) ang += 180;
                        var st = g.Save();
                        g.TranslateTransform((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                        g.RotateTransform(ang);
                        // Far line alignment at y = -0.4 in the rotated frame puts the text's
                        // bottom 0.4 units off the edge, on its negative-Y side, so the text does
                        // not overlap the line.
                        g.DrawString(Fmt.M(Geo.Dist(a, b) * Fmt.K), Fonts.Get("Arial", fs, false), br, 0, -0.4f, sf);
                        g.Restore(st);
                    }
                }
            }
            if (ShowPoints)
            {
                using (var br = c.Brush(Color))
                using (var halo = new SolidBrush(c.PageColor))
                using (var pen = c.Pen(Color, 0.25f))
                {
                    for (int i = 0; i < Points.Count; i++)
                    {
                        var p = Points[i];
                        // Filling the circle with the page colour first hides the outline
                        // underneath the marker.
                        g.FillEllipse(halo, p.X - 0.9f, p.Y - 0.9f, 1.8f, 1.8f);
                        g.DrawEllipse(pen, p.X - 0.9f, p.Y - 0.9f, 1.8f, 1.8f);
                        // Point names sit down and to the right of their marker.
                        g.DrawString(PointName(i), Fonts.Get("Arial", fs, true), br, p.X + 1.1f, p.Y + 0.6f);
                    }
                }
            }
            if (Points.Count > 2)
            {
                // The label anchors at the centre of the bounding box, not the polygon centroid,
                // shifted by LabelDX and LabelDY.
                var cen = Geo.Center(GetBounds());
                cen = new PointF(cen.X + LabelDX, cen.Y + LabelDY);
                using (var br = c.Brush(Color))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center })
                    g.DrawString(Name + "\nS = " + AreaText + " м²", Fonts.Get("Arial", 3.2f, true), br, cen.X, cen.Y - 3, sf);
            }
        }

        public override float Distance(PointF p) { return Math.Max(0, base.Distance(p) - LineWidth); }

        public override void ExportDxf(DxfWriter w)
        {
            // The export writes the closed outline and the point names only; edge lengths and the
            // area label are not exported.
            w.Poly(Points, true, Layer, 0, Color);
            for (int i = 0; i < Points.Count; i++)
                w.Text(new PointF(Points[i].X + 1, Points[i].Y + 2.5f), 1.6f, PointName(i), Layer, 0, Color);
        }
    }
}
