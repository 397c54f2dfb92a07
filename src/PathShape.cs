/*
 * An arrow shape: the base polyline is drawn first, then a filled triangular head at the last
 * point, aimed along the final segment.
 */
using System;
using System.Drawing;

namespace Inventory
{
    /// <summary>«Стрелка»: полилиния, оканчивающаяся наконечником.</summary>
    public class PathShape : PolylineShape
    {
        public PathShape() { LineWidth = 0.35f; }
        public override string Kind { get { return "Стрелка"; } }
        public override void Draw(Graphics g, RenderCtx c)
        {
            base.Draw(g, c);
            int n = Points.Count;
            if (n < 2) return;
            // The head grows with line width but is never smaller than 2; the default width 0.35
            // gives 2.8.
            using (var br = c.Brush(Color))
                DrawArrow(g, br, Points[n - 1], Geo.Angle(Points[n - 2], Points[n - 1]), Math.Max(2f, LineWidth * 8));
        }

        /// <summary>Наконечник длиной size с остриём в tip, направленный под углом angle (градусы).</summary>
        public static void DrawArrow(Graphics g, Brush br, PointF tip, float angle, float size)
        {
            double a = angle * Math.PI / 180;
            // The base centre lies size units behind the tip, and the two base corners lie hw to
            // each side along the perpendicular (−dy, dx); for size 8, hw is 2.8.
            float dx = (float)Math.Cos(a), dy = (float)Math.Sin(a), hw = size * 0.35f;
            var b = new PointF(tip.X - dx * size, tip.Y - dy * size);
            g.FillPolygon(br, new[] { tip, new PointF(b.X - dy * hw, b.Y + dx * hw), new PointF(b.X + dy * hw, b.Y - dx * hw) });
        }
    }
}
