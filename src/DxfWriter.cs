/*
 * Writes the document's visible shapes to a text DXF file: a header, a layer table and an ENTITIES
 * section. Each shape's ExportDxf fills the ENTITIES section by calling Line, Poly, Rect and Text.
 * Every item is written as a code line and a value line ending in CRLF, with numbers in invariant
 * culture. XY flips page Y against pageHeight, and AciOf reduces each colour to the nearest entry
 * in Aci.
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
    /// Запись чертежа в ASCII DXF (AutoCAD 2007, UTF-8). Координаты — мм листа,
    /// ось Y направлена вверх от нижнего края листа.
    /// </summary>
    public class DxfWriter
    {
        /// <summary>Основные цвета AutoCAD (ACI 1…9); 7 — чёрный/белый.</summary>
        internal static readonly Color[] Aci = {
            Color.Empty, Color.FromArgb(255, 0, 0), Color.FromArgb(255, 255, 0), Color.FromArgb(0, 255, 0), Color.FromArgb(0, 255, 255),
            Color.FromArgb(0, 0, 255), Color.FromArgb(255, 0, 255), Color.FromArgb(0, 0, 0), Color.FromArgb(128, 128, 128), Color.FromArgb(192, 192, 192) };

        readonly TextWriter w;
        readonly float pageHeight;

        public DxfWriter(TextWriter w, float pageHeight) { this.w = w; this.pageHeight = pageHeight; }

        public static void Export(PlanDocument doc, string path)
        {
            // UTF8Encoding(false) writes no byte-order mark at the start of the file.
            using (var sw = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                var dw = new DxfWriter(sw, doc.PageHeight);
                dw.Pair(0, "SECTION"); dw.Pair(2, "HEADER");
                dw.Pair(9, "$ACADVER"); dw.Pair(1, "AC1021");
                dw.Pair(9, "$INSUNITS"); dw.Pair(70, "4");
                dw.Pair(0, "ENDSEC");
                dw.Pair(0, "SECTION"); dw.Pair(2, "TABLES");
                // The code-70 value is the number of layer records that follow. Every layer record
                // has flag 0 and colour 7.
                dw.Pair(0, "TABLE"); dw.Pair(2, "LAYER"); dw.Pair(70, doc.Layers.Count.ToString());
                foreach (LayerInfo l in doc.Layers)
                {
                    dw.Pair(0, "LAYER"); dw.Pair(2, l.Name); dw.Pair(70, "0"); dw.Pair(62, "7"); dw.Pair(6, "CONTINUOUS");
                }
                dw.Pair(0, "ENDTAB"); dw.Pair(0, "ENDSEC");
                dw.Pair(0, "SECTION"); dw.Pair(2, "ENTITIES");
                // Only shapes that doc.IsVisible accepts are written, in ascending Z.
                foreach (Shape s in doc.Shapes.Where(doc.IsVisible).OrderBy(x => x.Z)) s.ExportDxf(dw);
                dw.Pair(0, "ENDSEC");
                dw.Pair(0, "EOF");
            }
        }

        /// <summary>
        /// CRLF is written explicitly, so line endings do not depend on the writer's NewLine
        /// setting.
        /// </summary>
        void Pair(int code, string value) { w.Write(code.ToString(CultureInfo.InvariantCulture)); w.Write("\r\n"); w.Write(value); w.Write("\r\n"); }
        /// <summary>
        /// At most four decimals are kept and trailing zeros are dropped: 12.5 becomes "12.5",
        /// 3.14159 becomes "3.1416" and 0.00001 becomes "0".
        /// </summary>
        void Num(int code, float v) { Pair(code, v.ToString("0.####", CultureInfo.InvariantCulture)); }
        void Head(string entity, string layer, Color c)
        {
            Pair(0, entity);
            Pair(8, string.IsNullOrEmpty(layer) ? "0" : layer);
            Pair(62, AciOf(c).ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// The Y code is the X code plus 10 (10/20, 11/21). On a sheet 297 high, a page Y of 10 is
        /// written as 287.
        /// </summary>
        void XY(int code, PointF p) { Num(code, p.X); Num(code + 10, pageHeight - p.Y); }

        /// <summary>Ближайший основной цвет AutoCAD.</summary>
        static int AciOf(Color c)
        {
            // The best match is taken by squared RGB distance over indices 1..9, with alpha
            // ignored. The initial 7 is replaced on the first pass, and ties keep the lower index.
            // For example, (200,30,30) maps to 1 at a distance of 4825.
            int best = 7; double bd = double.MaxValue;
            for (int i = 1; i < Aci.Length; i++)
            {
                double d = Math.Pow(c.R - Aci[i].R, 2) + Math.Pow(c.G - Aci[i].G, 2) + Math.Pow(c.B - Aci[i].B, 2);
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        public void Line(PointF a, PointF b, string layer, Color c)
        {
            Head("LINE", layer, c);
            XY(10, a); XY(11, b);
        }

        public void Poly(IList<PointF> pts, bool closed, string layer, float width, Color c)
        {
            // Fewer than two points writes nothing, not even the entity header.
            if (pts == null || pts.Count < 2) return;
            Head("LWPOLYLINE", layer, c);
            // The count in code 90 must equal the number of 10/20 pairs written below.
            Pair(90, pts.Count.ToString(CultureInfo.InvariantCulture));
            Pair(70, closed ? "1" : "0");
            Num(43, width);
            foreach (PointF p in pts) XY(10, p);
        }

        public void Rect(RectangleF r, string layer, Color c) { Poly(Geo.Corners(r), true, layer, 0, c); }

        /// <summary>Однострочный текст: p — начало базовой линии, rotation — по часовой стрелке, как на листе.</summary>
        public void Text(PointF p, float height, string text, string layer, float rotation, Color c)
        {
            if (string.IsNullOrEmpty(text)) return;
            Head("TEXT", layer, c);
            XY(10, p);
            Num(40, height);
            // A TEXT entity holds a single line, so line breaks become spaces.
            Pair(1, text.Replace("\r", "").Replace("\n", " "));
            // The angle is negated to change clockwise page rotation into the Y-up direction. A
            // rotation of zero is omitted.
            if (rotation != 0) Num(50, -rotation);
        }
    }
}
