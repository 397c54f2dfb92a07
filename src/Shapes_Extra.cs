/*
 * Holds the drawing model of a floor plan: a dimension annotation that measures two points, a
 * group that passes every operation on to its member shapes, per-layer visibility and lock flags,
 * and the plan document that owns the shape and layer lists. The document draws the page and then
 * its visible shapes in Z order, with all walls painted together in fixed passes when the first
 * wall comes up. Layers are looked up by the name stored on each shape and created on demand. The
 * document is saved and loaded as XML through one shared serializer, and loading rebuilds the
 * layer list so that each name appears once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Inventory
{
    /* ================================================================== 
       РАЗМЕРЫ
       ================================================================== */
    public class DimensionShape : Shape
    {
        /// <summary>
        /// Defaults put new dimensions on the dimensions layer with a 5-unit offset, 2.5-unit text
        /// and a 0.18 line width.
        /// </summary>
        public DimensionShape() { Layer = "Размеры"; Offset = 5; TextHeight = 2.5f; LineWidth = 0.18f; }
        public DimensionShape(PointF a, PointF b) : this()
        {
            X1 = a.X; Y1 = a.Y; X2 = b.X; Y2 = b.Y;
        }

        [Category("Геометрия")] public float X1 { get; set; }
        [Category("Геометрия")] public float Y1 { get; set; }
        [Category("Геометрия")] public float X2 { get; set; }
        [Category("Геометрия")] public float Y2 { get; set; }
        [Category("Размер")] [DisplayName("Отступ, мм")] public float Offset { get; set; }
        [Category("Размер")] [DisplayName("Высота текста, мм")] public float TextHeight { get; set; }
        [Category("Размер")] [DisplayName("Текст (пусто = авто)")] public string Override { get; set; }

        public override string Kind { get { return "Размер"; } }
        public override int Z { get { return 75; } }

        /// <summary>
        /// Shifts both measured points along a unit normal of the measured segment by Offset.
        /// Example: (0,0)-(10,0) with Offset 5 gives dx=10, dy=0, len=10, nrm=(0,-1), p1=(0,-5),
        /// p2=(10,-5). A negative Offset moves the line to the other side. When the two points
        /// coincide, len becomes 1 so nothing is divided by zero, and nrm ends up near zero.
        /// </summary>
        void Calc(out PointF p1, out PointF p2, out PointF nrm)
        {
            float dx = X2 - X1, dy = Y2 - Y1;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-6f) len = 1;
            nrm = new PointF(dy / len, -dx / len);
            p1 = new PointF(X1 + nrm.X * Offset, Y1 + nrm.Y * Offset);
            p2 = new PointF(X2 + nrm.X * Offset, Y2 + nrm.Y * Offset);
        }

        public string Label
        {
            get
            {
                // A non-empty Override replaces the measured text; null or empty falls back to the
                // computed length.
                if (!string.IsNullOrEmpty(Override)) return Override;
                return Meters(Geo.Dist(new PointF(X1, Y1), new PointF(X2, Y2)));
            }
        }

        /// <summary>
        /// Uses the same Calc result as GetBounds, Distance and ExportDxf, so the drawn, hit-tested
        /// and exported geometry all agree.
        /// </summary>
        public override void Draw(Graphics g, RenderCtx c)
        {
            PointF p1, p2, nrm;
            Calc(out p1, out p2, out nrm);
            /* выносные линии */
            float ext = Math.Sign(Offset) * 1.2f;
            using (Pen pen = c.Pen(Color, LineWidth))
            {
                // Each extension line runs from its measured point past the dimension line by 1.2
                // units, on the same side as the offset; when Offset is 0, ext is 0 and there is
                // no overshoot.
                g.DrawLine(pen, X1, Y1, p1.X + nrm.X * ext, p1.Y + nrm.Y * ext);
                g.DrawLine(pen, X2, Y2, p2.X + nrm.X * ext, p2.Y + nrm.Y * ext);
                g.DrawLine(pen, p1, p2);
            }
            /* засечки на концах (штрих-стиль) */
            using (Pen pen = c.Pen(Color, LineWidth * 2.5f))
            {
                // d is clamped so that coincident p1 and p2 do not divide by zero.
                float dx = p2.X - p1.X, dy = p2.Y - p1.Y;
                float d  = Math.Max(1e-6f, (float)Math.Sqrt(dx * dx + dy * dy));
                float ux = dx / d, uy = dy / d;
                float s = 0.9f;
                foreach (PointF p in new PointF[] { p1, p2 })
                {
                    // The tick direction is the sum of two perpendicular unit vectors, so it sits
                    // at 45° to the line. With s=0.9 the tick is about 2·0.9·√2 ≈ 2.55 units long
                    // and is centred on the end point.
                    g.DrawLine(pen, p.X - (ux + nrm.X) * s, p.Y - (uy + nrm.Y) * s,
                                    p.X + (ux + nrm.X) * s, p.Y + (uy + nrm.Y) * s);
                }
            }
            /* текст вдоль линии */
            float ang = Geo.Angle(p1, p2);
            // Angles past ±90 would draw the text upside down; turning them by 180 keeps it
            // readable, and the small 0.01 margin leaves exactly vertical lines as they are.
            if (ang > 90.01f || ang < -90.01f) ang += 180;   /* чтобы текст можно было прочитать */
            PointF mid = new PointF((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
            // The translate and rotate below are undone by Restore, so the shapes drawn later are
            // not affected.
            GraphicsState st = g.Save();
            g.TranslateTransform(mid.X, mid.Y);
            g.RotateTransform(ang);
            using (var br = c.Brush(Color))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Far })
                g.DrawString(Label, Fonts.Get("Arial", TextHeight, false), br, 0, -0.3f, sf);
            g.Restore(st);
        }

        public override RectangleF GetBounds()
        {
            PointF p1, p2, nrm;
            Calc(out p1, out p2, out nrm);
            RectangleF r = Geo.Bounds(new PointF[] { new PointF(X1, Y1), new PointF(X2, Y2), p1, p2 });
            // Inflating by the text height is an approximate allowance for the label, which is not
            // measured.
            r.Inflate(TextHeight, TextHeight);
            return r;
        }

        public override float Distance(PointF p)
        {
            PointF p1, p2, nrm;
            Calc(out p1, out p2, out nrm);
            // Hit testing covers the dimension line and the two extension lines up to the offset
            // points; the overshoot, the ticks and the text are not included.
            return Math.Min(Geo.DistSeg(p, p1, p2), Math.Min(
                Geo.DistSeg(p, new PointF(X1, Y1), p1), Geo.DistSeg(p, new PointF(X2, Y2), p2)));
        }

        /// <summary>
        /// Only the two measured points are stored; the offset line is derived from them, so moving
        /// or rotating the points carries the whole dimension along.
        /// </summary>
        public override void Move(float dx, float dy)
        {
            X1 += dx; X2 += dx; Y1 += dy; Y2 += dy;
        }

        public override void RotateAround(PointF c, float deg)
        {
            PointF a = Geo.Rot(new PointF(X1, Y1), c, deg), b = Geo.Rot(new PointF(X2, Y2), c, deg);
            X1 = a.X; Y1 = a.Y; X2 = b.X; Y2 = b.Y;
        }

        public override PointF[] Grips() { return new PointF[] { new PointF(X1, Y1), new PointF(X2, Y2) }; }
        public override void SetGrip(int i, PointF p)
        {
            // Index 0 sets the first point; any other index sets the second.
            if (i == 0) { X1 = p.X; Y1 = p.Y; } else { X2 = p.X; Y2 = p.Y; }
        }

        public override void ExportDxf(DxfWriter w)
        {
            PointF p1, p2, nrm;
            Calc(out p1, out p2, out nrm);
            // The DXF output omits the tick marks and the extension overshoot and writes the text
            // unrotated at 0.7 of TextHeight.
            w.Line(new PointF(X1, Y1), p1, Layer, Color);
            w.Line(new PointF(X2, Y2), p2, Layer, Color);
            w.Line(p1, p2, Layer, Color);
            PointF mid = new PointF((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
            w.Text(mid, TextHeight * 0.7f, Label, Layer, 0, Color);
        }
    }

    /* ================================================================== 
       ГРУППА (блок)
       ================================================================== */
    public class GroupShape : Shape
    {
        /// <summary>
        /// Children starts empty, so Z, Distance and GetBounds all have a defined result for a new
        /// group.
        /// </summary>
        public GroupShape() { Children = new List<Shape>(); Name = "Группа"; Layer = "Оформление"; }

        [Browsable(false)] public List<Shape> Children { get; set; }
        [Category("Группа")] [DisplayName("Имя")] public string Name { get; set; }
        /// <summary>
        /// Derived from Children and excluded from XML, so it cannot drift from the list.
        /// </summary>
        [Category("Группа")] [DisplayName("Объектов")] [XmlIgnore] public int Count { get { return Children.Count; } }

        public override string Kind { get { return "Группа «" + Name + "»"; } }
        /// <summary>
        /// The group sorts into the page at its lowest child Z; an empty group uses 45.
        /// </summary>
        public override int Z { get { return Children.Count == 0 ? 45 : Children.Min(s => s.Z); } }

        public override void Draw(Graphics g, RenderCtx c)
        {
            // Children are ordered only among themselves; the whole group is painted at the
            // group's single position in the page order.
            foreach (Shape s in Children.OrderBy(x => x.Z)) s.Draw(g, c);
        }

        public override RectangleF GetBounds()
        {
            // Starts with any = false and passes it by ref so Geo.Union can tell the first child
            // from the rest; an empty group returns RectangleF.Empty.
            RectangleF r = RectangleF.Empty; bool any = false;
            foreach (Shape s in Children) r = Geo.Union(r, s.GetBounds(), ref any);
            return r;
        }

        public override float Distance(PointF p)
        {
            // An empty group reports the largest float, so it never wins a nearest-shape search.
            if (Children.Count == 0) return float.MaxValue;
            return Children.Min(s => s.Distance(p));
        }

        public override void Move(float dx, float dy)
        {
            foreach (Shape s in Children) s.Move(dx, dy);
        }

        public override void RotateAround(PointF c, float deg)
        {
            foreach (Shape s in Children) s.RotateAround(c, deg);
        }

        public override IEnumerable<PointF> SnapPoints()
        {
            return Children.SelectMany(s => s.SnapPoints());
        }

        /// <summary>
        /// Returns the group's own list, not a copy, so changes to the result also change Children.
        /// </summary>
        public override List<Shape> Explode() { return Children; }

        /// <summary>
        /// Replaces Children with a new list built from each child's Clone() result, so the copy
        /// does not hold the original list.
        /// </summary>
        protected override void DeepCopy() { Children = Children.Select(s => s.Clone()).ToList(); }

        public override void ExportDxf(DxfWriter w)
        {
            foreach (Shape s in Children) s.ExportDxf(w);
        }
    }

    /* ================================================================== 
       СЛОЙ (набор характеристик; само имя назначается объекту)
       ================================================================== */
    public class LayerInfo
    {
        /// <summary>
        /// New layers are visible and unlocked.
        /// </summary>
        public LayerInfo() { Visible = true; }
        public string Name { get; set; }
        public bool Visible { get; set; }
        public bool Locked { get; set; }
    }

    /* ================================================================== 
       ДОКУМЕНТ ПЛАНА
       ================================================================== */
    public class PlanDocument
    {
        public static PlanDocument Current;

        public PlanDocument()
        {
            Shapes = new List<Shape>();
            Layers = new List<LayerInfo>();
            PageWidth = 420; PageHeight = 297;   /* А3 альбомный */
            Scale = 100; GridStep = 1f; Organization = "ГБУ «Центр технической инвентаризации»";
            Address = ""; City = ""; Street = ""; House = ""; Building = "";
            Litera = "А"; ObjectName = "Жилой дом"; Purpose = "Жилое";
            InventoryNumber = ""; CadastralNumber = ""; BuildYear = ""; Floors = "1";
            WallsMaterial = "Кирпич"; Executor = ""; SurveyDate = DateTime.Today.ToString("dd.MM.yyyy");
            AreaDigits = 1;
            foreach (string n in LayerNames.All) Layers.Add(new LayerInfo { Name = n });
        }

        [Browsable(false)] public List<Shape> Shapes { get; set; }
        [Browsable(false)] public List<LayerInfo> Layers { get; set; }

        /* лист */
        [Category("Лист")] [DisplayName("Ширина листа, мм")] public float PageWidth { get; set; }
        [Category("Лист")] [DisplayName("Высота листа, мм")] public float PageHeight { get; set; }

        [XmlIgnore] [Category("Лист")] [DisplayName("Формат")]
        public PaperFormat Format
        {
            get
            {
                // Picks the first enum value whose size matches the page within 0.5 mm in both
                // directions; a rotated or custom size reports the custom value.
                foreach (PaperFormat f in Enum.GetValues(typeof(PaperFormat)))
                {
                    SizeF s = FormatSize(f);
                    if (Math.Abs(s.Width - PageWidth) < 0.5 && Math.Abs(s.Height - PageHeight) < 0.5) return f;
                }
                return PaperFormat.Произвольный;
            }
            set
            {
                SizeF s = FormatSize(value);
                // Values without a known size return SizeF.Empty, so choosing the custom format
                // leaves the current page size as it is.
                if (s.Width > 0) { PageWidth = s.Width; PageHeight = s.Height; }
            }
        }

        public static SizeF FormatSize(PaperFormat f)
        {
            switch (f)
            {
                case PaperFormat.A4_альбомный: return new SizeF(297, 210);
                case PaperFormat.A4_книжный: return new SizeF(210, 297);
                case PaperFormat.A3_альбомный: return new SizeF(420, 297);
                case PaperFormat.A3_книжный: return new SizeF(297, 420);
                case PaperFormat.A2_альбомный: return new SizeF(594, 420);
                case PaperFormat.A2_книжный: return new SizeF(420, 594);
                default: return SizeF.Empty;
            }
        }

        /* координаты листа (X – север, Y – восток) */
        [Category("Координаты")] [DisplayName("X (север) верхнего края листа, м")] public double OriginX { get; set; }
        [Category("Координаты")] [DisplayName("Y (восток) левого края листа, м")] public double OriginY { get; set; }

        [Category("Чертёж")] [DisplayName("Масштаб 1:")] public float Scale { get; set; }
        [Category("Чертёж")] [DisplayName("Шаг сетки, мм")] public float GridStep { get; set; }
        [Category("Сведения")] [DisplayName("Организация (БТИ)")] public string Organization { get; set; }
        [Category("Сведения")] [DisplayName("Адрес объекта")] public string Address { get; set; }
        [Category("Объект")] [DisplayName("Город")] public string City { get; set; }
        [Category("Объект")] [DisplayName("Улица (пер.)")] public string Street { get; set; }
        [Category("Объект")] [DisplayName("Дом №")] public string House { get; set; }
        [Category("Объект")] [DisplayName("Корпус / строение")] public string Building { get; set; }
        [Category("Объект")] [DisplayName("Литера")] public string Litera { get; set; }
        [Category("Объект")] [DisplayName("Наименование объекта")] public string ObjectName { get; set; }
        [Category("Объект")] [DisplayName("Назначение")] public string Purpose { get; set; }
        [Category("Объект")] [DisplayName("Инвентарный номер")] public string InventoryNumber { get; set; }
        [Category("Объект")] [DisplayName("Кадастровый номер")] public string CadastralNumber { get; set; }
        [Category("Объект")] [DisplayName("Год постройки")] public string BuildYear { get; set; }
        [Category("Объект")] [DisplayName("Этажность")] public string Floors { get; set; }
        [Category("Объект")] [DisplayName("Материал стен")] public string WallsMaterial { get; set; }
        [Category("Сведения")] [DisplayName("Исполнитель")] public string Executor { get; set; }
        [Category("Сведения")] [DisplayName("Дата обследования")] public string SurveyDate { get; set; }
        [Category("Сведения")] [DisplayName("Точность площадей (знаков)")] public int AreaDigits { get; set; }

        public string FullAddress()
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(City)) parts.Add("г. " + City);
            if (!string.IsNullOrWhiteSpace(Street)) parts.Add(Street);
            if (!string.IsNullOrWhiteSpace(House)) parts.Add("д. " + House);
            if (!string.IsNullOrWhiteSpace(Building)) parts.Add("корп. " + Building);
            string s = string.Join(", ", parts);
            // Example: City "A", Street "B", House "5" gives "г. A, B, д. 5". The free-text
            // Address, or "" when it is null, is used only when all four parts are blank.
            return string.IsNullOrWhiteSpace(s) ? (Address ?? "") : s;
        }

        [XmlIgnore] [Category("Сведения")] [DisplayName("Объектов на плане")] public int ObjectCount { get { return Shapes.Count; } }

        public LayerInfo GetLayer(string name)
        {
            // A lookup by an unknown non-empty name adds a new visible, unlocked layer to Layers
            // as a side effect, so IsVisible and IsLocked can grow the list. A null or empty name
            // that is not found returns null.
            LayerInfo l = Layers.FirstOrDefault(x => x.Name == name);
            if (l == null && !string.IsNullOrEmpty(name)) { l = new LayerInfo { Name = name }; Layers.Add(l); }
            return l;
        }
        /// <summary>
        /// Shapes whose layer is null count as visible; IsLocked below treats them as unlocked.
        /// </summary>
        public bool IsVisible(Shape s) { var l = GetLayer(s.Layer); return l == null || l.Visible; }
        public bool IsLocked(Shape s) { var l = GetLayer(s.Layer); return l != null && l.Locked; }

        /// <summary>Перебор с учётом объектов внутри групп.</summary>
        public IEnumerable<Shape> AllShapesDeep()
        {
            // Groups are expanded, never yielded, and nested groups flatten fully. Because this is
            // a stack, the order is reversed: the last top-level shape comes out first.
            var stack = new Stack<Shape>(Shapes);
            while (stack.Count > 0)
            {
                Shape s = stack.Pop();
                GroupShape g = s as GroupShape;
                if (g != null) { foreach (Shape ch in g.Children) stack.Push(ch); }
                else yield return s;
            }
        }

        /* ---- рисование страницы (общее для экрана, печати и экспорта) ---- */

        public void RenderPage(Graphics g, RenderCtx c)
        {
            using (var page = new SolidBrush(c.PageColor))
                g.FillRectangle(page, 0, 0, PageWidth, PageHeight);
        }

        public void RenderShapes(Graphics g, RenderCtx c)
        {
            bool wallsDrawn = false;
            // OrderBy is stable, so shapes with equal Z keep their list order.
            foreach (Shape s in Shapes.Where(IsVisible).OrderBy(x => x.Z))
            {
                if (s is WallShape && !wallsDrawn)
                {
                    // Walls are drawn only once, at the position of the first visible wall in Z
                    // order; every later wall is skipped by the branch below.
                    wallsDrawn = true;
                    /* все стены за один раз: сначала перегородки, затем остальные (контур, потом заливка) */
                    var walls = Shapes.Where(IsVisible).OfType<WallShape>().ToList();
                    // Partitions are drawn first, outlines and then fills, and other walls after
                    // them in the same two steps, so within each set the fills paint over the
                    // outlines.
                    foreach (WallShape w in walls.Where(w => w.Material == WallMaterial.Перегородка))
                        try { w.DrawOutline(g, c); } catch { }
                    foreach (WallShape w in walls.Where(w => w.Material == WallMaterial.Перегородка))
                        try { w.DrawFill(g, c); } catch { }
                    foreach (WallShape w in walls.Where(w => w.Material != WallMaterial.Перегородка))
                        try { w.DrawOutline(g, c); } catch { }
                    foreach (WallShape w in walls.Where(w => w.Material != WallMaterial.Перегородка))
                        try { w.DrawFill(g, c); } catch { }
                }
                else if (!(s is WallShape))
                    try { s.Draw(g, c); } catch { }
            }
        }

        public void Render(Graphics g, RenderCtx c)
        {
            // The page fill must come first, because it covers the whole sheet.
            RenderPage(g, c);
            RenderShapes(g, c);
        }

        /* ---- файл ---- */
        static XmlSerializer ser;
        /// <summary>
        /// A single serializer is created on first use and reused for every save and load.
        /// </summary>
        static XmlSerializer Ser { get { return ser ?? (ser = new XmlSerializer(typeof(PlanDocument))); } }

        /// <summary>
        /// Demo.Guard() runs before the file is opened; File.Create overwrites an existing file.
        /// </summary>
        public void Save(string path) { Demo.Guard(); using (var fs = System.IO.File.Create(path)) Ser.Serialize(fs, this); }
        public static PlanDocument Load(string path)
        {
            using (var fs = System.IO.File.OpenRead(path))
            using (var xr = System.Xml.XmlReader.Create(fs, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null }))
            {
                var doc = (PlanDocument)Ser.Deserialize(xr);
                // The constructor already fills Layers with the standard names, and XmlSerializer
                // appends the file's entries to that existing list. Keeping the last entry for
                // each name keeps the file's settings, and the order of first appearance is
                // preserved.
                doc.Layers = doc.Layers.GroupBy(l => l.Name).Select(g => g.Last()).ToList();
                // Any standard layer that is missing after deduplication is added back with
                // default flags.
                foreach (string n in LayerNames.All) doc.GetLayer(n);
                return doc;
            }
        }
    }
}
