using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Inventory
{
    /// <summary>Геометрия на листе (мм, ось Y вниз, углы в градусах по часовой стрелке, как у Graphics).</summary>
    public static class Geo
    {
        public static PointF Center(RectangleF r) { return new PointF(r.X + r.Width / 2, r.Y + r.Height / 2); }

        public static RectangleF Bounds(IEnumerable<PointF> pts)
        {
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (PointF p in pts)
            {
                x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y);
                x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
            }
            return x0 > x1 ? RectangleF.Empty : RectangleF.FromLTRB(x0, y0, x1, y1);
        }

        /// <summary>Объединение прямоугольников. any — был ли уже хотя бы один: первый прямоугольник
        /// берётся как есть, а не объединяется с пустым (который тянул бы границы к началу координат).</summary>
        public static RectangleF Union(RectangleF acc, RectangleF r, ref bool any)
        {
            if (!any) { any = true; return r; }
            return RectangleF.Union(acc, r);
        }

        public static float Length(IList<PointF> pts)
        {
            float s = 0;
            for (int i = 1; i < pts.Count; i++) s += Dist(pts[i - 1], pts[i]);
            return s;
        }

        /// <summary>Площадь многоугольника (без знака) по формуле шнуровки.</summary>
        public static float Area(IList<PointF> pts)
        {
            double a = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                PointF p = pts[i], q = pts[(i + 1) % pts.Count];
                a += (double)p.X * q.Y - (double)q.X * p.Y;
            }
            return (float)Math.Abs(a / 2);
        }

        public static float Dist(PointF a, PointF b) { float dx = b.X - a.X, dy = b.Y - a.Y; return (float)Math.Sqrt(dx * dx + dy * dy); }

        /// <summary>Расстояние от точки до отрезка ab.</summary>
        public static float DistSeg(PointF p, PointF a, PointF b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
            if (l2 < 1e-12f) return Dist(p, a);
            float t = Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2));
            return Dist(p, new PointF(a.X + dx * t, a.Y + dy * t));
        }

        /// <summary>Расстояние до контура прямоугольника; filled — точка внутри даёт 0.</summary>
        public static float DistRect(PointF p, RectangleF r, bool filled = false)
        {
            if (filled && r.Contains(p)) return 0;
            var c = Corners(r);
            float m = float.MaxValue;
            for (int i = 0; i < 4; i++) m = Math.Min(m, DistSeg(p, c[i], c[(i + 1) % 4]));
            return m;
        }

        public static PointF Add(PointF p, float dx, float dy) { return new PointF(p.X + dx, p.Y + dy); }

        /// <summary>Поворот точки вокруг c на deg градусов (в ту же сторону, что Graphics.RotateTransform).</summary>
        public static PointF Rot(PointF p, PointF c, float deg)
        {
            if (deg == 0) return p;
            double a = deg * Math.PI / 180, cs = Math.Cos(a), sn = Math.Sin(a);
            double x = p.X - c.X, y = p.Y - c.Y;
            return new PointF((float)(c.X + x * cs - y * sn), (float)(c.Y + x * sn + y * cs));
        }

        /// <summary>Габарит прямоугольника, повёрнутого вокруг c.</summary>
        public static RectangleF RotBounds(RectangleF r, PointF c, float deg)
        {
            return deg == 0 ? r : Bounds(Corners(r).Select(p => Rot(p, c, deg)));
        }

        /// <summary>Углы по обходу: левый верхний, правый верхний, правый нижний, левый нижний.</summary>
        public static PointF[] Corners(RectangleF r)
        {
            return new[] { new PointF(r.Left, r.Top), new PointF(r.Right, r.Top), new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom) };
        }

        /// <summary>Направление от a к b, градусы (-180..180].</summary>
        public static float Angle(PointF a, PointF b) { return (float)(Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI); }
    }
}
