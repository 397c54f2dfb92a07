/*
 * Defines the network kinds and the Networks lookups that give each kind a colour, a line code and
 * a well prefix, each with a fallback for values outside the enum. NetworkShape draws its PolyBase
 * points as a polyline in the network colour, dashed for Электросеть and Связь. Along each segment
 * it repeats the Label text on a page-coloured patch, rotated to follow the segment. Label uses
 * Code when it is set, otherwise the kind's code from Networks.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Inventory
{
    public enum NetworkKind { Водопровод, Канализация, Ливневая_канализация, Теплосеть, Газопровод, Электросеть, Связь }

    public static class Networks
    {
        public static Color ColorOf(NetworkKind k)
        {
            switch (k)
            {
                case NetworkKind.Водопровод: return Color.FromArgb(0, 90, 220);
                case NetworkKind.Канализация: return Color.FromArgb(120, 70, 30);
                case NetworkKind.Ливневая_канализация: return Color.FromArgb(0, 150, 150);
                case NetworkKind.Теплосеть: return Color.FromArgb(220, 30, 30);
                case NetworkKind.Газопровод: return Color.FromArgb(230, 170, 0);
                case NetworkKind.Электросеть: return Color.FromArgb(200, 0, 200);
                case NetworkKind.Связь: return Color.FromArgb(0, 150, 60);
                // Reached only for a NetworkKind value that is none of the declared members.
                default: return Color.Black;
            }
        }
        public static string CodeOf(NetworkKind k)
        {
            switch (k)
            {
                case NetworkKind.Водопровод: return "В1";
                case NetworkKind.Канализация: return "К1";
                case NetworkKind.Ливневая_канализация: return "К2";
                case NetworkKind.Теплосеть: return "Т";
                case NetworkKind.Газопровод: return "Г";
                case NetworkKind.Электросеть: return "W";
                case NetworkKind.Связь: return "Л";
                default: return "";
            }
        }
        public static string WellPrefix(NetworkKind k)
        {
            switch (k)
            {
                case NetworkKind.Водопровод: return "ВК";
                case NetworkKind.Канализация: return "КК";
                case NetworkKind.Ливневая_канализация: return "ДК";
                case NetworkKind.Теплосеть: return "ТК";
                case NetworkKind.Газопровод: return "ГК";
                case NetworkKind.Электросеть: return "ЭК";
                case NetworkKind.Связь: return "СК";
                default: return "К";
            }
        }
    }

    /// <summary>Трубопровод / кабель с обозначением диаметра по длине.</summary>
    public class NetworkShape : PolyBase
    {
        public NetworkShape()
        {
            Layer = "Инженерные сети"; Network = NetworkKind.Водопровод;
            LineWidth = 0.5f; Diameter = 100; Material = "Сталь"; Depth = 1.8f;
        }

        [DisplayName("Вид сети"), Category("Сеть")]
        public NetworkKind Network { get; set; }
        [DisplayName("Диаметр, мм"), Category("Сеть")]
        public float Diameter { get; set; }
        [DisplayName("Материал труб"), Category("Сеть")]
        public string Material { get; set; }
        [DisplayName("Глубина заложения, м"), Category("Сеть")]
        public float Depth { get; set; }
        [DisplayName("Обозначение (пусто = авто)"), Category("Сеть")]
        public string Code { get; set; }

        /// <summary>
        /// Underscores become spaces, so Ливневая_канализация is shown as "Сеть: Ливневая
        /// канализация".
        /// </summary>
        public override string Kind { get { return "Сеть: " + Network.ToString().Replace('_', ' '); } }
        public override int Z { get { return 58; } }

        string Label
        {
            // An empty or null Code falls back to the automatic code of the network kind.
            get { return string.IsNullOrEmpty(Code) ? Networks.CodeOf(Network) : Code; }
        }

        public override void Draw(Graphics g, RenderCtx c)
        {
            // At least two points are needed to draw a line, so shorter shapes draw nothing.
            if (Points.Count < 2) return;
            var col = Networks.ColorOf(Network);
            using (var p = c.Pen(col, LineWidth))
            {
                p.LineJoin = LineJoin.Round;
                if (Network == NetworkKind.Электросеть || Network == NetworkKind.Связь)
                    p.DashPattern = new float[] { 8, 3 };
                g.DrawLines(p, Points.ToArray());
            }
            // метки обозначения каждые ~35 мм
            float fs = 2.2f;
            var f = Fonts.Get("Arial", fs, true);
            using (var halo = new SolidBrush(c.PageColor))
            using (var br = c.Brush(col))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                for (int i = 1; i < Points.Count; i++)
                {
                    var a = Points[i - 1]; var b = Points[i];
                    float len = Geo.Dist(a, b);
                    // A segment longer than 12 gets at least one label, otherwise one per whole 35
                    // units. Length 80 gives 2 labels, 30 gives 1 and 10 gives 0.
                    int n = Math.Max(len > 12 ? 1 : 0, (int)(len / 35f));
                    for (int k = 0; k < n; k++)
                    {
                        // Each label sits in the middle of one of n equal parts, so with n = 2
                        // they fall at t = 0.25 and t = 0.75.
                        float t = (k + 0.5f) / n;
                        var pt = new PointF(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
                        var sz = Fonts.Measure(Label, "Arial", fs, true);
                        float ang = Geo.Angle(a, b);
                        // Angles past ±90 are turned by 180 so the text never reads upside down.
                        if (ang > 90.01f || ang < -90.01f) ang += 180;
                        // Save and Restore undo this label's translate and rotate before the next
                        // label is drawn.
                        var st = g.Save();
                        g.TranslateTransform(pt.X, pt.Y);
                        g.RotateTransform(ang);
                        // The page-coloured box, 0.3 wider on each side than the text, covers the
                        // pipe line under the label.
                        g.FillRectangle(halo, -sz.Width / 2 - 0.3f, -sz.Height / 2, sz.Width + 0.6f, sz.Height);
                        g.DrawString(Label, f, br, 0, 0, sf);
                        g.Restore(st);
                    }
                }
            }
        }

        public override float Distance(PointF p)
        {
            // близость к линии — по фактической ширине
            return Math.Max(0, base.Distance(p) - LineWidth);
        }

        /// <summary>
        /// Exports only the plain polyline in the network colour, without dashes or code labels.
        /// </summary>
        public override void ExportDxf(DxfWriter w) { w.Poly(Points, false, Layer, 0, Networks.ColorOf(Network)); }
    }
}
