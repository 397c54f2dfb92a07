/*
 * Reads a text DXF file into a flat list of group-code/value pairs, collects the supported
 * primitives from the ENTITIES section and fits them into a page rectangle as one group of shapes.
 * ReadPairs decodes and splits the file, and Import turns the pairs into Ent records with a small
 * state machine. Usable then drops incomplete records. Fit derives a single scale and offset from
 * the bounds of all remaining records and converts each one into a Shape. InvalidDataException is
 * raised for a bad value read through F, a missing or unterminated ENTITIES section, a binary file
 * or a file with no usable entities.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Inventory
{
    /// <summary>
    /// Импорт ASCII DXF как подложки: LINE, LWPOLYLINE, POLYLINE/VERTEX, CIRCLE, ARC, TEXT, MTEXT
    /// из секции ENTITIES. Рисунок равномерно масштабируется и центрируется в заданной области
    /// листа, ось Y DXF поворачивается вниз.
    /// </summary>
    public static class DxfImport
    {
        /// <summary>Примитив в координатах DXF до вписывания в лист.</summary>
        class Ent
        {
            /// <summary>
            /// Layer defaults to "0" and Color to black; an entity without codes 8 or 62 keeps
            /// these defaults.
            /// </summary>
            public string Type, Layer = "0", Text = "";
            public Color Color = Color.Black;
            public List<PointF> Pts = new List<PointF>();
            public bool Closed;
            /// <summary>
            /// Code 40 fills R for circles and arcs and H for every other type. Code 50 fills A0
            /// for arcs and Rot for every other type.
            /// </summary>
            public float R, H, A0, A1, Rot;
        }

        public static GroupShape Import(string path, RectangleF area)
        {
            var pairs = ReadPairs(File.ReadAllBytes(path));
            var ents = new List<Ent>();
            // The search depends on ReadPairs having trimmed code-2 values. Scanning starts at the
            // pair after the match.
            int i = pairs.FindIndex(p => p.Key == 2 && p.Value == "ENTITIES" );
            if (i < 0) throw new InvalidDataException("В файле DXF нет секции ENTITIES.");
            // cur is the entity that receives group codes. poly is an open POLYLINE that gathers
            // VERTEX coordinates until SEQEND.
            Ent cur = null, poly = null;
            for (i++; i < pairs.Count; i++)
            {
                int code = pairs[i].Key; string v = pairs[i].Value;
                if (code == 0)
                {
                    // Each code-0 pair ends the current entity. The finished entity is kept unless
                    // it is the open polyline, which is added only at SEQEND so that it is not
                    // added twice.
                    if (cur != null && cur != poly) ents.Add(cur);
                    cur = null;
                    if (v == "ENDSEC") break;
                    // A VERTEX gets an Ent only as a marker: its codes 10 and 20 go to poly below,
                    // and Usable later discards the marker.
                    if (v == "VERTEX" && poly != null) { cur = new Ent { Type = "VERTEX" }; continue; }
                    // A SEQEND with no open polyline is ignored. A POLYLINE that is still open
                    // when ENDSEC arrives is never added.
                    if (v == "SEQEND") { if (poly != null) ents.Add(poly); poly = null; continue; }
                    cur = new Ent { Type = v };
                    if (v == "POLYLINE") poly = cur;
                    continue;
                }
                // Codes that arrive while no entity is current, such as those after SEQEND, are
                // skipped.
                if (cur == null) continue;
                // Code 10 starts a point with Y set to 0, and code 20 fills in that Y through
                // SetY. For example, the pairs 10/5 and 20/7 add the point (5,7) to poly.
                if (cur.Type == "VERTEX") { if (code == 10) poly.Pts.Add(new PointF(F(v), 0)); else if (code == 20) SetY(poly, F(v)); continue; }
                switch (code)
                {
                    case 8: cur.Layer = v; break;
                    // Only indices from 1 to Aci.Length−1 are used, and 7 is skipped. Any other
                    // index leaves the default black.
                    case 62: int ci; if (int.TryParse(v, out ci) && ci > 0 && ci < DxfWriter.Aci.Length && ci != 7) cur.Color = DxfWriter.Aci[ci]; break;
                    // Coordinates on a POLYLINE header are ignored. For other types, each 10/20
                    // pair adds one point, and for LINE the 11/21 pair adds the end point as the
                    // second point.
                    case 10: if (cur.Type != "POLYLINE") cur.Pts.Add(new PointF(F(v), 0)); break;
                    case 20: if (cur.Type != "POLYLINE") SetY(cur, F(v)); break;
                    case 11: if (cur.Type == "LINE") cur.Pts.Add(new PointF(F(v), 0)); break;
                    case 21: if (cur.Type == "LINE") SetY(cur, F(v)); break;
                    case 40: if (cur.Type == "CIRCLE" || cur.Type == "ARC") cur.R = F(v); else cur.H = F(v); break;
                    case 50: if (cur.Type == "ARC") cur.A0 = F(v); else cur.Rot = F(v); break;
                    case 51: cur.A1 = F(v); break;
                    // Bit 1 of code 70 marks a closed polyline. This value is parsed with
                    // int.Parse, not F, so a non-numeric flag raises FormatException.
                    case 70: cur.Closed = (int.Parse(v.Trim(), CultureInfo.InvariantCulture) & 1) != 0; break;
                    // Codes 1 and 3 are appended in file order, so text split over several pairs
                    // is joined into one string.
                    case 1: cur.Text += v; break;
                    case 3: cur.Text += v; break;
                }
            }
            // The loop stops before the end of the list only through the ENDSEC break. Reaching
            // the end of the list means the section was cut short.
            if (i >= pairs.Count) throw new InvalidDataException("Файл DXF обрезан: секция ENTITIES не завершена.");
            ents = ents.Where(e => Usable(e)).ToList();
            if (ents.Count == 0) throw new InvalidDataException("В файле DXF нет поддерживаемых объектов (отрезки, полилинии, окружности, дуги, тексты).");
            return Fit(ents, area);
        }

        /// <summary>
        /// A LINE needs exactly two points, and a polyline needs at least two. A circle or arc
        /// needs a centre and a positive radius, and a text needs a point and non-empty text. Every
        /// other type, including VERTEX markers, is rejected.
        /// </summary>
        static bool Usable(Ent e)
        {
            switch (e.Type)
            {
                case "LINE": return e.Pts.Count == 2;
                case "LWPOLYLINE": case "POLYLINE": return e.Pts.Count >= 2;
                case "CIRCLE": case "ARC": return e.Pts.Count >= 1 && e.R > 0;
                case "TEXT": case "MTEXT": return e.Pts.Count >= 1 && e.Text.Length > 0;
                default: return false;
            }
        }

        /// <summary>
        /// The Y value goes into the most recently added point, pairing it with the X before it. If
        /// there are no points yet, the value is ignored.
        /// </summary>
        static void SetY(Ent e, float y) { if (e.Pts.Count > 0) { var p = e.Pts[e.Pts.Count - 1]; e.Pts[e.Pts.Count - 1] = new PointF(p.X, y); } }

        static float F(string v)
        {
            float f;
            // Invariant culture makes '.' the decimal separator whatever the system locale is.
            if (!float.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                throw new InvalidDataException("Неверное число в файле DXF: «" + v.Trim() + "».");
            return f;
        }

        /// <summary>Пары «код — значение»; текст в UTF-8, а если он не декодируется — в кодировке 1251.</summary>
        static List<KeyValuePair<int, string>> ReadPairs(byte[] data)
        {
            string text;
            // The strict decoder throws on invalid UTF-8, and that exception triggers the 1251
            // fallback; a lenient decoder would replace the bad bytes instead.
            try { text = new UTF8Encoding(false, true).GetString(data); }
            catch (DecoderFallbackException) { text = Encoding.GetEncoding(1251).GetString(data); }
            if (text.StartsWith("AutoCAD Binary DXF")) throw new InvalidDataException("Двоичный DXF не поддерживается: сохраните чертёж в формате ASCII DXF.");
            var lines = text.Replace("\r\n", "\n").Split('\n');
            var res = new List<KeyValuePair<int, string>>();
            // Lines are taken two at a time as code and value, and a trailing unpaired line is
            // ignored. The error message counts lines from 1.
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                int code;
                if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out code))
                    throw new InvalidDataException("Файл не является чертежом DXF (строка " + (i + 1) + ").");
                res.Add(new KeyValuePair<int, string>(code, lines[i + 1].TrimEnd('\r')));
            }
            // значения кодов 0 и 2 сравниваются без отступов
            for (int i = 0; i < res.Count; i++)
                if (res[i].Key == 0 || res[i].Key == 2) res[i] = new KeyValuePair<int, string>(res[i].Key, res[i].Value.Trim());
            return res;
        }

        static List<PointF> Arc(Ent e)
        {
            // When the end angle is not greater than the start, 360 is added: 350→10 becomes
            // 350→370, a 20° sweep. A circle spans 0→360.
            float a0 = e.Type == "CIRCLE" ? 0 : e.A0, a1 = e.Type == "CIRCLE" ? 360 : e.A1;
            if (a1 <= a0) a1 += 360;
            // There is one segment per 7.5°, with a minimum of 4. A 20° sweep gives ceil(2.67)=3,
            // so 4 segments and 5 points are used. A full circle gives 48 segments and 49 points,
            // with the first and last points coinciding.
            int n = Math.Max(4, (int)Math.Ceiling((a1 - a0) / 7.5f));
            var pts = new List<PointF>();
            for (int k = 0; k <= n; k++)
            {
                double a = (a0 + (a1 - a0) * k / n) * Math.PI / 180;
                pts.Add(new PointF(e.Pts[0].X + (float)Math.Cos(a) * e.R, e.Pts[0].Y + (float)Math.Sin(a) * e.R));
            }
            return pts;
        }

        static GroupShape Fit(List<Ent> ents, RectangleF area)
        {
            var all = new List<PointF>();
            foreach (Ent e in ents)
            {
                // Circles and arcs contribute their sampled points, and texts contribute their
                // insertion point and a point H above it. Text width is not included in the
                // bounds.
                if (e.Type == "CIRCLE" || e.Type == "ARC") all.AddRange(Arc(e));
                else if (e.Type == "TEXT" || e.Type == "MTEXT") { all.Add(e.Pts[0]); all.Add(new PointF(e.Pts[0].X, e.Pts[0].Y + e.H)); }
                else all.AddRange(e.Pts);
            }
            RectangleF b = Geo.Bounds(all);
            // One scale for both axes keeps the aspect ratio, and the 1e-6 floor prevents division
            // by zero for a flat drawing. For example, 200×100 bounds in a 100×100 area give
            // k=0.5, and the resulting 100×50 drawing is offset 25 down.
            float k = Math.Min(area.Width / Math.Max(b.Width, 1e-6f), area.Height / Math.Max(b.Height, 1e-6f));
            // When all points coincide, both ratios would be enormous, so the scale falls back to
            // 1.
            if (b.Width < 1e-6f && b.Height < 1e-6f) k = 1;
            float ox = area.X + (area.Width - b.Width * k) / 2, oy = area.Y + (area.Height - b.Height * k) / 2;
            // DXF: Y вверх; лист: Y вниз
            Func<PointF, PointF> T = p => new PointF(ox + (p.X - b.Left) * k, oy + (b.Bottom - p.Y) * k);

            var g = new GroupShape { Name = "DXF", Layer = "Подложка" };
            foreach (Ent e in ents)
            {
                Shape s;
                switch (e.Type)
                {
                    // Scaling is uniform, so circles stay round and become equal-axis ellipses.
                    // Arcs go through the default branch as polylines.
                    case "LINE": s = new LineShape(T(e.Pts[0]), T(e.Pts[1])); break;
                    case "CIRCLE":
                        var c = T(e.Pts[0]);
                        s = new EllipseShape(new RectangleF(c.X - e.R * k, c.Y - e.R * k, 2 * e.R * k, 2 * e.R * k));
                        break;
                    case "TEXT": case "MTEXT":
                        // высота DXF — высота прописных; кегль TextShape больше, а точка вставки — верх строки
                        float h = e.H * k / 0.7f;
                        PointF top = Geo.Rot(Geo.Add(T(e.Pts[0]), 0, e.Type == "TEXT" ? -h * 0.9f : 0), T(e.Pts[0]), -e.Rot);
                        // Only \P markers are converted to line breaks; any other escape codes
                        // stay in the text.
                        s = new TextShape { Text = e.Text.Replace("\\P", "\n"), X = top.X, Y = top.Y, Height = h, Rotation = -e.Rot };
                        break;
                    default:
                        var pl = new PolylineShape { Closed = e.Closed };
                        pl.Points.AddRange((e.Type == "ARC" ? Arc(e) : e.Pts).Select(T));
                        s = pl;
                        break;
                }
                // Layer and colour are applied after the switch, so every shape type receives
                // them.
                s.Layer = e.Layer;
                s.Color = e.Color;
                g.Children.Add(s);
            }
            return g;
        }
    }
}
