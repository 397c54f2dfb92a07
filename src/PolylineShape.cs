/*
 * Draws a polyline through the inherited Points with a pen from the render context, using round
 * joins. It closes the shape only when Closed is set, and IsClosed passes that flag to the base
 * class.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Inventory
{
    /// <summary>Полилиния, открытая или замкнутая.</summary>
    public class PolylineShape : PolyBase
    {
        [Category("Геометрия"), DisplayName("Замкнута")] public bool Closed { get; set; }
        protected override bool IsClosed { get { return Closed; } }
        public override string Kind { get { return "Полилиния"; } }
        public override void Draw(Graphics g, RenderCtx c)
        {
            if (Points.Count < 2) return;
            using (var p = c.Pen(Color, LineWidth))
            {
                p.LineJoin = LineJoin.Round;
                // Closing needs at least three points, so a closed line with two points is drawn
                // as one open segment by DrawLines.
                if (Closed && Points.Count > 2) g.DrawPolygon(p, Points.ToArray());
                else g.DrawLines(p, Points.ToArray());
            }
        }
    }
}
