/*
 * Turns a click inside a room into a polygon that follows the wall faces around it. Detect draws
 * every visible wall into a grid of blocked cells and flood-fills from the clicked cell. It then
 * walks the boundary of the filled region along grid corners and converts those corners back to
 * plan coordinates. Simplify thins the resulting staircase with DouglasPeucker, and SnapToWalls
 * moves each remaining edge onto the nearest parallel wall face and rebuilds corners by
 * intersecting neighbouring edges. Each failure path returns null and sets error to a user-facing
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Inventory
{
    /// <summary>
    /// Щелчок внутрь помещения → контур по граням реальных стен.
    /// Чёрно-белая растеризация видимых стен → заливка → обход границы
    /// → упрощение (Дугласа–Пекера) → привязка углов к граням стен.
    /// </summary>
    public static class RoomDetector
    {
        /// <summary>
        /// Returns the outline in plan coordinates, or null with error set when there are no
        /// visible walls, the seed is outside the walls' bounds or on a wall, the fill leaks to the
        /// grid edge, the trace runs too long, or fewer than three corners remain.
        /// </summary>
        public static List<PointF> Detect(PlanDocument doc, PointF seed, out string error)
        {
            error = null;
            // Only visible walls block the fill, so a hidden wall leaves a gap the fill can leak
            // through.
            var walls = doc.AllShapesDeep().OfType<WallShape>().Where(doc.IsVisible).ToList();
            if (walls.Count == 0) { error = "На плане нет стен."; return null; }
            RectangleF wb = RectangleF.Empty; bool any = false;
            foreach (var w in walls) wb = Geo.Union(wb, w.GetBounds(), ref any);
            if (!wb.Contains(seed)) { error = "Точка находится вне стен."; return null; }
            // The 4-unit margin keeps wall strokes off the bitmap edge, so a room bounded by the
            // outermost walls still has empty border cells around it.
            wb.Inflate(4, 4);
            // масштаб: до 10 пикселей на мм, но не больше ~6 млн клеток
            float res = Math.Min(10f, (float)Math.Sqrt(6e6 / Math.Max(1f, wb.Width * wb.Height)));
            int W = (int)Math.Ceiling(wb.Width * res), H = (int)Math.Ceiling(wb.Height * res);
            bool[] blocked = new bool[W * H];
            using (var bmp = new Bitmap(W, H, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    g.ScaleTransform(res, res);
                    g.TranslateTransform(-wb.X, -wb.Y);
                    foreach (var w in walls)
                    {
                        if (w.Points.Count < 2) continue;
                        // The pen is at least 1.5 cells wide so a thin wall still draws an
                        // unbroken line at coarse scales; square caps and miter joins cover the
                        // gaps where wall ends meet.
                        using (var p = new Pen(Color.Black, Math.Max(w.Thickness, 1.5f / res)) { LineJoin = System.Drawing.Drawing2D.LineJoin.Miter, StartCap = System.Drawing.Drawing2D.LineCap.Square, EndCap = System.Drawing.Drawing2D.LineCap.Square })
                        {
                            if (w.Closed && w.Points.Count > 2) g.DrawPolygon(p, w.Points.ToArray());
                            else g.DrawLines(p, w.Points.ToArray());
                        }
                    }
                }
                var data = bmp.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                var px = new byte[data.Stride * H];
                Marshal.Copy(data.Scan0, px, 0, px.Length);
                bmp.UnlockBits(data);
                // With antialiasing off the image is pure black and white, so testing the first
                // byte of each 24-bit pixel against 128 is enough; rows are addressed through
                // Stride because bitmap rows can be padded.
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                        blocked[y * W + x] = px[y * data.Stride + x * 3] < 128;
            }
            // The seed maps to the cell that contains it; a seed on a wall stroke is rejected
            // before filling.
            int sx = (int)((seed.X - wb.X) * res), sy = (int)((seed.Y - wb.Y) * res);
            if (sx < 0 || sy < 0 || sx >= W || sy >= H || blocked[sy * W + sx])
            { error = "Щёлкните внутри помещения, а не на стене."; return null; }
            // заливка
            bool[] inside = new bool[W * H];
            var stack = new Stack<int>();
            stack.Push(sy * W + sx); inside[sy * W + sx] = true;
            // Four-neighbour fill with an explicit stack, so large rooms cause no deep recursion
            // and diagonal gaps between wall cells do not leak.
            while (stack.Count > 0)
            {
                int i = stack.Pop(), x = i % W, y = i / W;
                // Reaching a border cell means the region is open; returning here also keeps the
                // neighbour indices below inside the grid and stops them wrapping across rows.
                if (x == 0 || y == 0 || x == W - 1 || y == H - 1)
                { error = "Контур помещения не замкнут (стены не образуют замкнутый контур)."; return null; }
                int[] nb = { i - 1, i + 1, i - W, i + W };
                foreach (int n in nb)
                    if (!inside[n] && !blocked[n]) { inside[n] = true; stack.Push(n); }
            }
            // обход границы залитой области от первой залитой клетки
            int start = Array.IndexOf(inside, true);
            // Row-major IndexOf gives the topmost, then leftmost filled cell, so the cell above it
            // is empty and its top-left corner lies on the boundary.
            int px0 = start % W, py0 = start / W;
            Func<int, int, bool> ins = (x, y) => x >= 0 && y >= 0 && x < W && y < H && inside[y * W + x];
            var contour = new List<Point>();
            // cx and cy are grid-corner coordinates, not cell indices; the walk starts heading +X
            // along the top edge of the start cell, with the filled cell on the +Y side.
            int cx = px0, cy = py0, dirX = 1, dirY = 0;
            int guard = 0, guardMax = (W + H) * 4 * 50;
            contour.Add(new Point(cx, cy));
            do
            {
                // (lx, ly) points to the side where filled cells lie; the two probes sample the
                // cell just ahead on the empty side and the cell just ahead on the filled side.
                int lx = -dirY, ly = dirX;
                double aheadRightX = cx + 0.5 * dirX - 0.5 * lx, aheadRightY = cy + 0.5 * dirY - 0.5 * ly;
                double aheadLeftX = cx + 0.5 * dirX + 0.5 * lx, aheadLeftY = cy + 0.5 * dirY + 0.5 * ly;
                bool side = ins((int)Math.Floor(aheadRightX), (int)Math.Floor(aheadRightY));
                bool fwd = ins((int)Math.Floor(aheadLeftX), (int)Math.Floor(aheadLeftY));
                int nx, ny;
                // If the cell ahead on the empty side is filled the walk turns toward it; if only
                // the filled-side cell is filled it goes straight; otherwise it turns toward the
                // filled side, keeping filled cells on one side throughout.
                if (side) { nx = dirY; ny = -dirX; }
                else if (fwd) { nx = dirX; ny = dirY; } // прямо
                else { nx = -dirY; ny = dirX; }
                // Only corners where the heading changes are stored, so a straight run of cells
                // becomes a single edge.
                if (nx != dirX || ny != dirY)
                {
                    // смена направления — узел контура
                    if (contour.Count == 0 || contour[contour.Count - 1] != new Point(cx, cy)) contour.Add(new Point(cx, cy));
                }
                dirX = nx; dirY = ny;
                // Stops on returning to the start corner with the starting heading; guard > 0
                // skips the first pass, where that condition already holds.
                if (guard > 0 && cx == px0 && cy == py0 && dirX == 1 && dirY == 0) break;
                cx += dirX; cy += dirY;
                // The limit of 200·(W+H) steps stops a walk that never returns to the start.
                if (++guard > guardMax) { error = "Слишком сложный контур помещения."; return null; }
            } while (true);
            // The start corner is added before the loop and can be recorded again as the last
            // turn, so the duplicate closing point is removed.
            if (contour.Count > 1 && contour[0] == contour[contour.Count - 1]) contour.RemoveAt(contour.Count - 1);
            if (contour.Count > 20000) { error = "Слишком сложный контур помещения."; return null; }
            // → мм
            var pts = contour.Select(p => new PointF(wb.X + p.X / res, wb.Y + p.Y / res)).ToList();
            // Both tolerances are measured in cells and converted to plan units: 1.2 cells for
            // simplification and 3 cells for snapping.
            pts = Simplify(pts, 1.2f / res);
            pts = SnapToWalls(pts, walls, 3f / res);
            if (pts.Count < 3) { error = "Не удалось построить контур."; return null; }
            return pts;
        }

        /// <summary>Упрощение Дугласа–Пекера для замкнутого контура.</summary>
        static List<PointF> Simplify(List<PointF> pts, float tol)
        {
            // Splitting needs two chains of at least two points each, so shorter inputs come back
            // unchanged.
            if (pts.Count < 4) return pts;
            // контур делится на две части по точке, самой дальней от первой
            int a = 0; float bestD = 0;
            for (int i = 1; i < pts.Count; i++) { float d = Geo.Dist(pts[0], pts[i]); if (d > bestD) { bestD = d; a = i; } }
            // The closed contour is split into two open chains at point a. Each chain runs DouglasPeucker,
            // then its duplicated end point is dropped before the two are joined.
            var first = DouglasPeucker(pts.GetRange(0, a + 1), tol);
            var second = DouglasPeucker(pts.GetRange(a, pts.Count - a).Concat(new[] { pts[0] }).ToList(), tol);
            first.RemoveAt(first.Count - 1); second.RemoveAt(second.Count - 1);
            first.AddRange(second);
            return first;
        }

        /// <summary>
        /// Iterative Douglas–Peucker on an open polyline. Both endpoints are kept, and each span is
        /// split at its interior point farthest from the chord whenever that distance exceeds tol;
        /// inputs with fewer than three points come back as a copy.
        /// </summary>
        static List<PointF> DouglasPeucker(List<PointF> p, float tol)
        {
            if (p.Count < 3) return new List<PointF>(p);
            var keep = new bool[p.Count];
            keep[0] = keep[p.Count - 1] = true;
            var stack = new Stack<KeyValuePair<int, int>>();
            stack.Push(new KeyValuePair<int, int>(0, p.Count - 1));
            while (stack.Count > 0)
            {
                var s = stack.Pop();
                int a = s.Key, b = s.Value;
                if (b - a < 2) continue;
                int maxI = a; float maxD = 0;
                for (int i = a + 1; i < b; i++)
                {
                    float d = Geo.DistSeg(p[i], p[a], p[b]);
                    if (d > maxD) { maxD = d; maxI = i; }
                }
                if (maxD > tol)
                {
                    keep[maxI] = true;
                    stack.Push(new KeyValuePair<int, int>(a, maxI));
                    stack.Push(new KeyValuePair<int, int>(maxI, b));
                }
            }
            // Kept points come back in their original order because keep is indexed by position.
            return p.Where((q, i) => keep[i]).ToList();
        }

        /// <summary>Сдвигает отрезки контура точно на грани ближайших стен; соседние рёбра пересекаются в углах простенков.</summary>
        static List<PointF> SnapToWalls(List<PointF> pts, List<WallShape> walls, float tol)
        {
            // Edge i runs from pts[i] to pts[(i+1)%n]. Each edge becomes an infinite line that
            // defaults to the edge itself and is replaced when a matching wall face is found.
            int n = pts.Count;
            Line[] lines = new Line[n];
            for (int i = 0; i < n; i++)
            {
                var p1 = pts[i]; var p2 = pts[(i + 1) % n];
                float len = Geo.Dist(p1, p2);
                PointF d = len > 0 ? new PointF((p2.X - p1.X) / len, (p2.Y - p1.Y) / len) : new PointF(1, 0);
                PointF mid = new PointF((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
                lines[i] = new Line { P = p1, D = d };
                // Starting best just above tol lets a face up to tol + 0.5 from the edge midpoint
                // capture the edge.
                float best = tol + 0.5f;
                foreach (var w in walls)
                {
                    var wp = new List<PointF>(w.Points);
                    if (w.Closed && wp.Count > 2) wp.Add(wp[0]);
                    for (int j = 1; j < wp.Count; j++)
                    {
                        var a = wp[j - 1]; var b = wp[j];
                        float wlen = Geo.Dist(a, b);
                        if (wlen < 0.0001f) continue;
                        PointF l = new PointF((b.X - a.X) / wlen, (b.Y - a.Y) / wlen);
                        // The cross product of unit directions is the sine of the angle between
                        // them, so 0.05 admits segments within about 2.9 degrees in either
                        // orientation.
                        if (Math.Abs(l.X * d.Y - l.Y * d.X) > 0.05f) continue; // не параллельны
                        PointF nrm = new PointF(-l.Y, l.X);
                        float along = (mid.X - a.X) * l.X + (mid.Y - a.Y) * l.Y;
                        // The edge midpoint must project onto the wall segment extended by one
                        // thickness at each end, so faces of distant collinear walls are ignored.
                        if (along < -w.Thickness || along > wlen + w.Thickness) continue;
                        foreach (float side in new float[] { -1, 1 })
                        {
                            // The faces are offset half a thickness to each side of the
                            // centreline; the face nearest the midpoint across all walls wins and
                            // brings the wall's exact direction with it.
                            PointF c = new PointF(a.X + nrm.X * side * w.Thickness / 2, a.Y + nrm.Y * side * w.Thickness / 2);
                            float dist = Math.Abs((mid.X - c.X) * nrm.X + (mid.Y - c.Y) * nrm.Y);
                            if (dist < best) { best = dist; lines[i] = new Line { P = c, D = l }; }
                        }
                    }
                }
            }
            var res = new List<PointF>();
            for (int i = 0; i < n; i++)
            {
                var L1 = lines[(i - 1 + n) % n]; var L2 = lines[i];
                float den = L1.D.X * L2.D.Y - L1.D.Y * L2.D.X;
                // Nearly parallel neighbours have no stable intersection, so that corner is
                // dropped and the two edges merge; this can leave fewer than three points.
                if (Math.Abs(den) < 0.05f) continue;
                // t solves P1 + t·D1 = P2 + s·D2 by taking the cross product of both sides with
                // D2.
                float t = ((L2.P.X - L1.P.X) * L2.D.Y - (L2.P.Y - L1.P.Y) * L2.D.X) / den;
                var x = new PointF(L1.P.X + L1.D.X * t, L1.P.Y + L1.D.Y * t);
                // An intersection more than 6·tol from the traced corner is replaced by the traced
                // corner itself.
                if (Geo.Dist(x, pts[i]) > tol * 6) x = pts[i];
                res.Add(x);
            }
            return res;
        }

        /// <summary>
        /// A line given by a point P and a unit direction D.
        /// </summary>
        struct Line { public PointF P, D; }
    }
}
