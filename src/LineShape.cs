/*
 * A segment shape that draws itself and exports to DXF using only its first two points. With fewer
 * than two points it draws nothing and exports nothing.
 */
using System.Drawing;

namespace Inventory
{
    /// <summary>Отрезок.</summary>
    public class LineShape : PolyBase
    {
        public LineShape() { }
        public LineShape(PointF a, PointF b) { Points.Add(a); Points.Add(b); }
        public override string Kind { get { return "Отрезок"; } }
        public override void Draw(Graphics g, RenderCtx c)
        {
            if (Points.Count < 2) return;
            using (var p = c.Pen(Color, LineWidth)) g.DrawLine(p, Points[0], Points[1]);
        }
        public override void ExportDxf(DxfWriter w) { if (Points.Count >= 2) w.Line(Points[0], Points[1], Layer, Color); }
    }
}
