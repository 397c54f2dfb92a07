/*
 * Holds an axis-aligned rectangle as X, Y, W and H and implements the shape operations on it:
 * drawing with an optional fill and outline, bounds, hit distance, moving, rotating, snap points
 * and two corner grips. The fill colour reaches XML through FillColorArgb, since FillColor is
 * marked XmlIgnore.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Xml.Serialization;

namespace Inventory
{
    /// <summary>Прямоугольник (рамка, ячейка таблицы), по желанию с заливкой.</summary>
    public class RectShape : Shape
    {
        public RectShape() { FillColor = Color.White; }
        public RectShape(RectangleF r) : this() { X = r.X; Y = r.Y; W = r.Width; H = r.Height; }

        [Category("Геометрия")] public float X { get; set; }
        [Category("Геометрия")] public float Y { get; set; }
        [Category("Геометрия"), DisplayName("Ширина")] public float W { get; set; }
        [Category("Геометрия"), DisplayName("Высота")] public float H { get; set; }
        [Category("Заливка"), DisplayName("Заливка")] public bool Filled { get; set; }
        [XmlIgnore, Category("Заливка"), DisplayName("Цвет заливки")] public Color FillColor { get; set; }
        [Browsable(false)] public int FillColorArgb { get { return FillColor.ToArgb(); } set { FillColor = Color.FromArgb(value); } }
        [XmlIgnore, Browsable(false)] public RectangleF R { get { return new RectangleF(X, Y, W, H); } }

        public override string Kind { get { return "Прямоугольник"; } }
        public override void Draw(Graphics g, RenderCtx c)
        {
            if (Filled) using (var br = c.Brush(FillColor)) g.FillRectangle(br, X, Y, W, H);
            // A LineWidth of zero or below skips the outline, which leaves a filled rectangle
            // without a border.
            if (LineWidth > 0) using (var p = c.Pen(Color, LineWidth)) g.DrawRectangle(p, X, Y, W, H);
        }
        public override RectangleF GetBounds() { return R; }
        public override float Distance(PointF p) { return Geo.DistRect(p, R, Filled); }
        public override void Move(float dx, float dy) { X += dx; Y += dy; }
        /// <summary>
        /// Прямоугольник остаётся параллельным осям: поворачивается его центр, а при повороте
        /// на четверть оборота меняются местами ширина и высота.
        /// </summary>
        public override void RotateAround(PointF c, float deg)
        {
            PointF m = Geo.Rot(Geo.Center(R), c, deg);
            // IEEERemainder folds the angle around the nearest multiple of 180. For example, 90
            // stays 90, so W and H swap, while 200 becomes 20 and 135 becomes -45, so both keep
            // their size.
            if (Math.Abs(Math.IEEERemainder(deg, 180)) > 45) { float t = W; W = H; H = t; }
            // The corner is placed so that the size, swapped or not, is centred on the rotated
            // centre.
            X = m.X - W / 2; Y = m.Y - H / 2;
        }
        public override IEnumerable<PointF> SnapPoints()
        {
            foreach (PointF p in Geo.Corners(R)) yield return p;
            yield return Geo.Center(R);
        }
        public override PointF[] Grips() { return new[] { new PointF(X, Y), new PointF(X + W, Y + H) }; }
        public override void SetGrip(int i, PointF p)
        {
            // Grip 0 moves the top-left corner and keeps the opposite corner fixed: dragging X
            // from 10 to 8 with W 5 gives W 7. Grip 1 sets the far corner, so dragging it past the
            // near one leaves W or H negative.
            if (i == 0) { W += X - p.X; H += Y - p.Y; X = p.X; Y = p.Y; }
            else { W = p.X - X; H = p.Y - Y; }
        }
    }
}
