/*
 * Models one room of a floor plan as a closed polygon. It carries the room's numbering, purpose,
 * area kind, and floor and apartment links. Areas are derived from the vertices with the document
 * scale; AreaOverride can replace them, and the result is rounded to the document's precision. A
 * per-kind coefficient turns that area into a reduced area. Draw fills and outlines the polygon
 * according to the render context, then writes side lengths along the inside of each wall and a
 * two-line label. The label text comes from masks with %FIELD% placeholders, and its position is
 * the centroid plus a draggable offset that is exposed as an extra grip.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Xml.Serialization;

namespace Inventory
{
    // Помещение плана: номер, назначение, вид площади, привязка к этажу и квартире.

    public class RoomShape : PolyBase
    {
        /// <summary>
        /// Defaults describe a numbered living main room, 2.5 m high, labelled with its number
        /// above and its area below.
        /// </summary>
        public RoomShape()
        {
            Layer = "Помещения";
            Color = Color.FromArgb(0, 90, 200);
            LineWidth = 0.2f;
            Number = "1";
            ExtraNumber = ""; Litera = "";
            Purpose = "Жилая комната";
            Floor = "1"; Apartment = "";
            MainAux = MainAux.Основная; Living = LivingKind.Жилая; Usage = RoomUsage.Помещение;
            Height = 2.5f;
            TopMask = "%NUMBER%"; BottomMask = "%AREA%"; LabelHeight = 2.6f;
            ShowLabel = true; ShowSizes = true; Note = "";
        }

        [DisplayName("Номер"), Category("Помещение")] public string Number { get; set; }
        [DisplayName("Дополнительный номер"), Category("Помещение")] public string ExtraNumber { get; set; }
        [DisplayName("Литера"), Category("Помещение")] public string Litera { get; set; }
        [DisplayName("Назначение"), Category("Помещение"), TypeConverter(typeof(PurposeConverter))]
        public string Purpose { get; set; }
        [DisplayName("Тип"), Category("Помещение")] public LivingKind Living { get; set; }
        [DisplayName("Осн./Вспом."), Category("Помещение")] public MainAux MainAux { get; set; }
        [DisplayName("Вид площади"), Category("Помещение")] public RoomUsage Usage { get; set; }
        [DisplayName("Высота, м"), Category("Помещение")] public float Height { get; set; }
        [DisplayName("Самовольно изменённая"), Category("Помещение")] public bool Unauthorized { get; set; }
        [DisplayName("Примечание"), Category("Помещение")] public string Note { get; set; }

        // поля привязки помещения к этажу и квартире
        [DisplayName("Этаж"), Category("Объединение")] public string Floor { get; set; }
        [DisplayName("Квартира (помещение) №"), Category("Объединение")] public string Apartment { get; set; }

        [DisplayName("Площадь вручную, м² (0 = авто)"), Category("Площадь")]
        public float AreaOverride { get; set; }
        [DisplayName("Площадь, м²"), Category("Площадь"), XmlIgnore]
        public string AreaText { get { return Fmt.Area(Area); } }
        [DisplayName("Периметр, м"), Category("Площадь"), XmlIgnore]
        public string PerimeterText { get { return Fmt.M(Perimeter); } }
        [DisplayName("Площадь с коэффициентом, м²"), Category("Площадь"), XmlIgnore]
        public string ReducedText { get { return Fmt.Area(ReducedArea); } }

        [DisplayName("Маска верх"), Category("Метка")]
        [Description("Поля: %NUMBER% %EXTRA% %LITERA% %AREA% %PERIMETER% %PURPOSE% %APT% %FLOOR% %HEIGHT%")]
        public string TopMask { get; set; }
        [DisplayName("Маска низ"), Category("Метка")]
        [Description("Поля: %NUMBER% %EXTRA% %LITERA% %AREA% %PERIMETER% %PURPOSE% %APT% %FLOOR% %HEIGHT%")]
        public string BottomMask { get; set; }
        [DisplayName("Высота текста, мм"), Category("Метка")] public float LabelHeight { get; set; }
        [DisplayName("Показывать метку"), Category("Метка")] public bool ShowLabel { get; set; }
        [DisplayName("Римские цифры номера"), Category("Метка")] public bool Roman { get; set; }
        [DisplayName("Размеры по стенам"), Category("Метка")] public bool ShowSizes { get; set; }
        [DisplayName("Показывать границу"), Category("Метка")] public bool ShowBorder { get; set; }
        [DisplayName("Смещение метки X"), Category("Метка")] public float LabelDX { get; set; }
        [DisplayName("Смещение метки Y"), Category("Метка")] public float LabelDY { get; set; }

        protected override bool IsClosed { get { return true; } }
        public override int Z { get { return 15; } }
        /// <summary>
        /// Used as the object caption: outlines get a fixed name, common-use rooms show only the
        /// number, and other rooms add the purpose in brackets when it is set.
        /// </summary>
        public override string Kind
        {
            get
            {
                if (Usage == RoomUsage.Контур) { return "Контур"; }
                if (Usage == RoomUsage.Общего_пользования) { return "Помещение общего пользования №" + Number; }
                return "Комната №" + Number + (string.IsNullOrEmpty(Purpose) ? "" : " (" + Purpose + ")");
            }
        }

        // ===== площади и аннотация =====

        // Площадь многоугольника без округления, м².
        [XmlIgnore, Browsable(false)]
        public float GeomArea { get { float k = Fmt.K; return Points.Count > 2 ? Geo.Area(Points) * k * k : 0; } }

        [XmlIgnore, Browsable(false)]
        public float Area
        {
            get
            {
                // Any positive manual value replaces the geometric area; 0 or a negative value
                // keeps the computed one.
                float raw = AreaOverride > 0 ? AreaOverride : GeomArea;
                int digits = PlanDocument.Current != null ? PlanDocument.Current.AreaDigits : 1;
                // AwayFromZero rounds 12.25 with one digit to 12.3, where the default banker's
                // rounding would give 12.2.
                return (float)Math.Round(raw, Math.Max(0, Math.Min(3, digits)), MidpointRounding.AwayFromZero);
            }
        }
        [XmlIgnore, Browsable(false)]
        public float Perimeter { get { return Geo.Length(LenPoints()) * Fmt.K; } }

        // коэффициент учёта площади:
        // лоджия 0.5, балкон/терраса 0.3, иное (и веранда — без коэффициента) 1.0
        [XmlIgnore, Browsable(false)]
        public float Coefficient
        {
            get
            {
                switch (Usage)
                {
                    case RoomUsage.Лоджия: return 0.5f;
                    case RoomUsage.Балкон: return 0.3f;
                    case RoomUsage.Терраса: return 0.3f;
                    case RoomUsage.Веранда: return 1.0f;
                    default: return 1.0f;
                }
            }
        }
        [XmlIgnore, Browsable(false)]
        public float ReducedArea { get { return (float)Math.Round(Area * Coefficient, 2, MidpointRounding.AwayFromZero); } }
        [XmlIgnore, Browsable(false)]
        public bool IsSummer { get { return Usage == RoomUsage.Лоджия || Usage == RoomUsage.Балкон || Usage == RoomUsage.Терраса || Usage == RoomUsage.Веранда; } }
        // учитывается ли помещение — контуры нет
        [Browsable(false), XmlIgnore]
        public bool Counts { get { return Usage != RoomUsage.Контур; } }

        /// <summary>
        /// Text that is not a whole number from 1 to 3999 is returned unchanged. The loop takes the
        /// largest value that still fits, so 14 becomes X (leaving 4) and then IV, giving "XIV".
        /// </summary>
        public static string ToRoman(string s)
        {
            int n; if (!int.TryParse(s, out n) || n <= 0 || n > 3999) { return s; }
            int[] v = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            string[] r = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            string o = "";
            for (int i = 0; i < v.Length; i++) { while (n >= v[i]) { o += r[i]; n -= v[i]; } }
            return o;
        }
        /// <summary>
        /// Replacement is ordinal and case-sensitive, so a placeholder in another case or with an
        /// unknown name stays in the text. Area and perimeter are recomputed on every call, and
        /// null fields become empty strings.
        /// </summary>
        public string ApplyMask(string mask)
        {
            if (string.IsNullOrEmpty(mask)) { return ""; }
            string n = Roman ? ToRoman(Number) : (Number ?? "");
            return mask.Replace("%NUMBER%", n)
                .Replace("%EXTRA%", ExtraNumber ?? "")
                .Replace("%LITERA%", Litera ?? "")
                .Replace("%AREA%", Fmt.Area(Area))
                .Replace("%PERIMETER%", Fmt.M(Perimeter))
                .Replace("%PURPOSE%", Purpose ?? "")
                .Replace("%APT%", Apartment ?? "")
                .Replace("%FLOOR%", Floor ?? "")
                .Replace("%HEIGHT%", Fmt.M(Height));
        }
        /// <summary>
        /// With fewer than three vertices the first point, or PointF.Empty for none, is used.
        /// </summary>
        public PointF Centroid()
        {
            if (Points.Count < 3)
            {
                return Points.Count > 0 ? Points[0] : PointF.Empty;
            }
            // центроид многоугольника (формула шнуровки) и запасной вариант, если он
            // оказался вне контура
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i < Points.Count; i++)
            {
                PointF p1 = Points[i], p2 = Points[(i + 1) % Points.Count];
                double cross = p1.X * (double)p2.Y - p2.X * (double)p1.Y;
                // The sum a is twice the signed area, so dividing by 3a equals the usual division
                // by 6 × area. Products are taken in double to limit float loss on large
                // coordinates.
                a += cross;
                cx += (p1.X + p2.X) * cross;
                cy += (p1.Y + p2.Y) * cross;
            }
            // A zero-area (collinear) outline has no centroid, so the bounds centre is used.
            if (Math.Abs(a) < 1e-9) { return Geo.Center(GetBounds()); }
            PointF c = new PointF((float)(cx / (3 * a)), (float)(cy / (3 * a)));
            using (GraphicsPath gp = new GraphicsPath())
            {
                gp.AddPolygon(Points.ToArray());
                // The centroid of a concave outline, such as an L shape, can fall outside it; the
                // label then moves to the bounds centre.
                if (!gp.IsVisible(c)) { c = Geo.Center(GetBounds()); }
            }
            return c;
        }
        public PointF LabelPoint { get { PointF c = Centroid(); return new PointF(c.X + LabelDX, c.Y + LabelDY); } }

        private Color FillColor
        {
            get
            {
                // Checked in order: outline first, then summer rooms, then common-use rooms, and
                // finally main or auxiliary. The first match decides the tint.
                if (Usage == RoomUsage.Контур) { return Color.FromArgb(30, 120, 120, 120); }
                if (IsSummer) { return Color.FromArgb(55, 120, 200, 255); }
                if (Usage == RoomUsage.Общего_пользования) { return Color.FromArgb(50, 255, 200, 0); }
                return MainAux == MainAux.Основная ? Color.FromArgb(45, 80, 200, 80) : Color.FromArgb(45, 255, 150, 60);
            }
        }

        public override void Draw(Graphics g, RenderCtx c)
        {
            if (Points.Count < 3) { return; }
            PointF[] p = Points.ToArray();
            // The translucent fill is only for screen hints in colour mode, so printed or
            // monochrome output shows no fill.
            if (c.ScreenHints && !c.Mono)
            {
                using (SolidBrush b = new SolidBrush(FillColor)) { g.FillPolygon(b, p); }
            }
            // With ShowBorder off, screen hints still draw a dashed, half-transparent outline so
            // the room remains visible while editing.
            if (ShowBorder || c.ScreenHints)
            {
                using (Pen pen = c.Pen(ShowBorder ? Color : Color.FromArgb(120, Color), LineWidth))
                {
                    if (!ShowBorder) { pen.DashPattern = new float[] { 4, 3 }; }
                    g.DrawPolygon(pen, p);
                }
            }
            // Sizes and the label are drawn in every context, independently of the fill and border
            // choices above.
            if (ShowSizes) { DrawSizes(g, c); }
            if (ShowLabel) { DrawLabel(g, c); }
        }

        private void DrawLabel(Graphics g, RenderCtx c)
        {
            PointF cp = LabelPoint;
            string top = ApplyMask(TopMask), bot = ApplyMask(BottomMask);
            Font f = Fonts.Get("Arial", LabelHeight, false);
            using (SolidBrush b = c.Brush(Color.Black))
            using (StringFormat fm = new StringFormat { Alignment = StringAlignment.Center })
            {
                // черта между верхней и нижней строкой метки
                float w = Math.Max(Fonts.Measure(top, "Arial", LabelHeight).Width,
                                   Fonts.Measure(bot, "Arial", LabelHeight).Width);
                // When both lines are present, the top sits above the centre point with a rule at
                // cp.Y and the bottom below it. An empty bottom line instead centres the top line
                // alone around the point.
                if (!string.IsNullOrEmpty(bot))
                {
                    if (!string.IsNullOrEmpty(top))
                    {
                        g.DrawString(top, f, b, cp.X, cp.Y - LabelHeight * 1.2f, fm);
                        using (Pen p = c.Pen(Color.Black, LabelHeight * 0.07f))
                        { g.DrawLine(p, cp.X - w / 2, cp.Y, cp.X + w / 2, cp.Y); }
                    }
                    g.DrawString(bot, f, b, cp.X, cp.Y + LabelHeight * 0.05f, fm);
                }
                else
                {
                    g.DrawString(top, f, b, cp.X, cp.Y - LabelHeight * 0.6f, fm);
                }
            }
        }

        private void DrawSizes(Graphics g, RenderCtx c)
        {
            if (Points.Count < 3) { return; }
            // знак площади: чтобы размер ставился всегда с внутренней стороны
            float signed = 0;
            // The sign of this shoelace sum tells the winding direction. It is used below to
            // choose the normal that points into the room.
            for (int i = 0; i < Points.Count; i++)
            {
                PointF p1 = Points[i], p2 = Points[(i + 1) % Points.Count];
                signed += p1.X * p2.Y - p2.X * p1.Y;
            }
            // Side lengths use 72% of the label text height.
            float h = LabelHeight * 0.72f;
            Font f = Fonts.Get("Arial", h, false);
            using (SolidBrush b = c.Brush(Color.FromArgb(0, 115, 40)))
            using (StringFormat fm = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                for (int i = 0; i < Points.Count; i++)
                {
                    PointF a = Points[i], e = Points[(i + 1) % Points.Count];
                    float len = Geo.Dist(a, e);
                    string t = Fmt.M(len * Fmt.K);
                    // Sides shorter than 1.1 times their text width get no size. A zero-length
                    // side is skipped here too, as long as the text has positive width, which
                    // keeps the division below from seeing len = 0.
                    if (len < Fonts.Measure(t, "Arial", h).Width * 1.1f) { continue; }
                    float dx = (e.X - a.X) / len, dy = (e.Y - a.Y) / len;
                    // For a positive sum the left normal (-dy, dx) is used, otherwise the right
                    // one. The text centre is pushed 0.95 text heights inward from the side's
                    // midpoint.
                    float nx = signed > 0 ? -dy : dy, ny = signed > 0 ? dx : -dx;
                    PointF m = new PointF((a.X + e.X) / 2 + nx * h * 0.95f, (a.Y + e.Y) / 2 + ny * h * 0.95f);
                    float ang = (float)(Math.Atan2(dy, dx) * 180 / Math.PI);
                    // Flipping by 180° keeps text from being upside down: a side from (10,0) to
                    // (0,0) has angle 180°, which becomes 360°, so the text reads horizontally
                    // left to right.
                    if (ang > 90.01f || ang < -90.01f) { ang += 180; }
                    // The transform is saved and restored per side so that one side's rotation
                    // does not carry over to the next side or to later drawing.
                    GraphicsState st = g.Save();
                    g.TranslateTransform(m.X, m.Y); g.RotateTransform(ang);
                    g.DrawString(t, f, b, 0, 0, fm);
                    g.Restore(st);
                }
            }
        }

        public override float Distance(PointF p)
        {
            // A point anywhere inside the polygon counts as distance 0, so clicking a room's
            // interior selects it; outside points use the edge distance.
            if (Points.Count > 2) { using (GraphicsPath gp = new GraphicsPath()) { gp.AddPolygon(Points.ToArray()); if (gp.IsVisible(p)) { return 0; } } }
            return base.Distance(p);
        }
        /// <summary>
        /// The label point is appended as the last grip, after all vertices.
        /// </summary>
        public override PointF[] Grips() { return Points.Concat(new[] { LabelPoint }).ToArray(); }
        public override void SetGrip(int i, PointF p)
        {
            // последний захват — метка
            if (i < Points.Count) { base.SetGrip(i, p); return; }
            // Dragging the label grip stores only the offset from the current centroid. The label
            // then follows the room when vertices move.
            PointF c = Centroid();
            LabelDX = p.X - c.X; LabelDY = p.Y - c.Y;
        }
        public override void ExportDxf(DxfWriter w)
        {
            w.Poly(Points, true, Layer, 0, Color);
            PointF c = LabelPoint;
            // Both mask lines are written even when a mask is empty. They start one label height
            // left of the label point, at 0.7 of the label height.
            w.Text(new PointF(c.X - LabelHeight, c.Y - LabelHeight * 0.2f), LabelHeight * 0.7f, ApplyMask(TopMask), Layer, 0f, Color.Black);
            w.Text(new PointF(c.X - LabelHeight, c.Y + LabelHeight), LabelHeight * 0.7f, ApplyMask(BottomMask), Layer, 0f, Color.Black);
        }
    }
}
