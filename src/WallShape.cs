/*
 * Draws and hit-tests a wall whose axis is the inherited point list. The outline pass strokes the
 * axis with a pen LineWidth wider on each side and pushes the ends out by LineWidth. The fill pass
 * strokes the axis again at Thickness, with a material brush and unextended ends. Bounds, distance
 * and DXF output all add the thickness to the axis geometry.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Inventory
{
    /// <summary>
    /// Стена: ось-полилиния с толщиной. Рисуется в два прохода — сначала контур (полоса шире
    /// стены на толщину линии), затем заливка по материалу. Когда все стены сначала выводят
    /// контуры, а потом заливки, у сходящихся стен остаётся один общий контур без шва.
    /// </summary>
    public class WallShape : PolyBase
    {
        public WallShape() { Layer = "Стены"; Thickness = 3.8f; Material = WallMaterial.Кирпичная; }

        [Category("Стена"), DisplayName("Толщина, мм")] public float Thickness { get; set; }
        [Category("Стена"), DisplayName("Материал")] public WallMaterial Material { get; set; }
        [Category("Стена"), DisplayName("Замкнута")] public bool Closed { get; set; }
        protected override bool IsClosed { get { return Closed; } }
        /// <summary>
        /// For example, Без_заливки gives «Стена (без заливки)».
        /// </summary>
        public override string Kind { get { return "Стена (" + Material.ToString().Replace('_', ' ').ToLower() + ")"; } }
        public override int Z { get { return 20; } }

        public override void Draw(Graphics g, RenderCtx c) { DrawOutline(g, c); DrawFill(g, c); }

        public void DrawOutline(Graphics g, RenderCtx c)
        {
            if (Points.Count < 2) return;
            // With Thickness 10 and LineWidth 1 the pen is 12 wide, so 1 unit of outline shows on
            // each side of the 10-wide fill.
            using (var p = c.Pen(Color, Thickness + 2 * LineWidth)) Stroke(g, p, LineWidth);
        }

        public void DrawFill(Graphics g, RenderCtx c)
        {
            if (Points.Count < 2) return;
            using (Brush br = FillBrush(c))
            using (var p = new Pen(br, Thickness)) Stroke(g, p, 0);
        }

        /// <summary>
        /// Hatch colours go through c.Map and solid fills through c.Brush, so the context's colour
        /// rules apply. The hatch background and the default fill use the page colour, which blanks
        /// the outline's interior. The caller disposes the brush.
        /// </summary>
        Brush FillBrush(RenderCtx c)
        {
            Color bg = c.PageColor;
            switch (Material)
            {
                case WallMaterial.Капитальная: return c.Brush(Color.FromArgb(70, 70, 70));
                case WallMaterial.Кирпичная: return new HatchBrush(HatchStyle.ForwardDiagonal, c.Map(Color.FromArgb(190, 40, 40)), bg);
                case WallMaterial.Деревянная: return new HatchBrush(HatchStyle.Horizontal, c.Map(Color.FromArgb(140, 90, 30)), bg);
                case WallMaterial.Бетонная: return new HatchBrush(HatchStyle.DiagonalCross, c.Map(Color.FromArgb(90, 90, 90)), bg);
                case WallMaterial.Перегородка: return c.Brush(Color.FromArgb(215, 215, 215));
                default: return new SolidBrush(bg);
            }
        }

        /// <summary>Проводит ось пером; у открытой стены концы продлеваются на ext, чтобы контур закрыл торцы.</summary>
        void Stroke(Graphics g, Pen p, float ext)
        {
            p.LineJoin = LineJoin.Miter;
            // ToArray gives a fresh array, so extending the ends leaves Points unchanged. A Closed
            // wall with only two points is drawn as an open one.
            var pts = Points.ToArray();
            if (Closed && pts.Length > 2) { g.DrawPolygon(p, pts); return; }
            int n = pts.Length;
            pts[0] = Extend(pts[1], pts[0], ext);
            pts[n - 1] = Extend(pts[n - 2], pts[n - 1], ext);
            g.DrawLines(p, pts);
        }

        static PointF Extend(PointF from, PointF to, float ext)
        {
            float len = Geo.Dist(from, to);
            // A zero-length end segment is returned unchanged, which avoids a division by zero.
            // For example, from (10, 20) to (90, 20) with ext 1 gives (91, 20).
            if (len < 1e-6f || ext == 0) return to;
            return new PointF(to.X + (to.X - from.X) / len * ext, to.Y + (to.Y - from.Y) / len * ext);
        }

        public override RectangleF GetBounds() { var r = base.GetBounds(); r.Inflate(Thickness / 2, Thickness / 2); return r; }
        /// <summary>
        /// Measures to the edge of the band, so any point inside the band gets 0.
        /// </summary>
        public override float Distance(PointF p) { return Math.Max(0, base.Distance(p) - Thickness / 2); }
        public override void ExportDxf(DxfWriter w) { w.Poly(Points, Closed, Layer, Thickness, Color); }
    }
}
