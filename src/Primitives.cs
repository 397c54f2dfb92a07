/*
 * Provides the common base for the drawing objects of a plan, plus shared number formatting and a
 * pick-list of room purposes. Shape declares the geometry, drawing, grip and DXF-export operations
 * that each object implements. Its XmlInclude list lets XmlSerializer read and write any listed
 * subclass through a Shape reference. Unit conversion and area precision come from
 * PlanDocument.Current, with fixed fallbacks when no document is open. PolyBase implements the
 * Shape operations once over a vertex list; a closed subclass only overrides IsClosed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace Inventory
{
    /// <summary>
    /// Справочник назначений помещений: в свойстве «Назначение» выпадает список
    /// общепринятых вариантов, допускается и свой текст.
    /// </summary>
    public class PurposeConverter : StringConverter
    {
        public static readonly string[] Values = {
            "Жилая комната", "Гостиная", "Спальня", "Кухня", "Кухня-ниша",
            "Прихожая", "Коридор", "Холл", "Санузел", "Ванная", "Туалет",
            "Кладовая", "Шкаф", "Гардеробная", "Лоджия", "Балкон", "Терраса",
            "Веранда", "Тамбур", "Лестничная клетка", "Кабинет", "Торговый зал",
            "Склад", "Подсобное", "Котельная", "Электрощитовая", "Актовый зал" };
        /// <summary>
        /// Returning true here and false from GetStandardValuesExclusive makes the property grid
        /// show the Values list as suggestions while still accepting any typed text.
        /// </summary>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext c) { return true; }
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext c) { return false; }
        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext c)
        {
            return new TypeConverter.StandardValuesCollection(Values);
        }
    }

    // Форматирование величин. Точность площади берётся из AreaDigits
    // документа (0..3); без документа — 1 знак.
    internal static class Fmt
    {
        /// <summary>
        /// AreaDigits is clamped to 0..3, so a document value of 5 gives three decimals. With one
        /// decimal, 12.34f prints as "12,3", because ru-RU uses a comma as the decimal separator.
        /// </summary>
        public static string Area(float v)
        {
            int d = PlanDocument.Current != null
                    ? Math.Max(0, Math.Min(3, PlanDocument.Current.AreaDigits)) : 1;
            return v.ToString("F" + d, CultureInfo.GetCultureInfo("ru-RU"));
        }
        public static string M(float v) { return v.ToString("0.00", CultureInfo.GetCultureInfo("ru-RU")); }
        /// <summary>
        /// Converts sheet millimetres to metres: K = Scale / 1000, so at Scale 100 a 25 mm segment
        /// becomes 25 × 0.1 = 2.5 m.
        /// </summary>
        public static float K { get { return PlanDocument.Current != null ? PlanDocument.Current.Scale / 1000f : 0.1f; } } // мм листа → м (1:100)
    }

    // ================= примитивы =================
    [XmlInclude(typeof(LineShape)), XmlInclude(typeof(PolylineShape)), XmlInclude(typeof(PathShape)),
     XmlInclude(typeof(RectShape)), XmlInclude(typeof(WallShape)), XmlInclude(typeof(EllipseShape)),
     XmlInclude(typeof(TextShape)), XmlInclude(typeof(ImageShape)), XmlInclude(typeof(DimensionShape)),
     XmlInclude(typeof(GroupShape)), XmlInclude(typeof(WellShape)), XmlInclude(typeof(AreaLabelShape)),
     XmlInclude(typeof(RoomShape)), XmlInclude(typeof(DoorShape)), XmlInclude(typeof(WindowShape)),
     XmlInclude(typeof(StairsShape)), XmlInclude(typeof(SymbolShape)), XmlInclude(typeof(TableShape)),
     XmlInclude(typeof(PlotShape)), XmlInclude(typeof(NetworkShape))]
    public abstract class Shape
    {
        [XmlIgnore, Browsable(false)]
        public abstract string Kind { get; }
        public abstract void Draw(Graphics g, RenderCtx c);
        public abstract RectangleF GetBounds();
        public abstract float Distance(PointF p);
        public abstract void Move(float dx, float dy);
        public abstract void RotateAround(PointF c, float deg);

        /// <summary>
        /// Произвольные атрибуты объекта: список пар {имя, значение}
        /// (назначение, тип, глубина, диаметр и т.п.).
        /// </summary>
        [DisplayName("Пользовательские атрибуты")]
        [Description("Произвольные атрибуты объекта: назначение, тип, глубина, диаметр и т.п.")]
        [Category("Атрибуты")]
        public List<Attr> Attributes { get; set; }
        /// <summary>
        /// Names are matched case-insensitively and the first match wins. Returns null when
        /// Attributes is null or no attribute has that name.
        /// </summary>
        public string GetAttr(string name)
        {
            Attr a = Attributes == null ? null : Attributes.Find(delegate (Attr x) { return string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase); });
            return a == null ? null : a.Value;
        }
        [Category("Общие"), DisplayName("Слой"), TypeConverter(typeof(LayerConverter))]
        public string Layer { get; set; }
        /// <summary>
        /// Color is excluded from XML; ColorArgb below carries it as a single integer and rebuilds
        /// the Color on load.
        /// </summary>
        [XmlIgnore, DisplayName("Цвет"), Category("Общие")]
        public Color Color { get; set; }
        [Browsable(false)]
        public int ColorArgb { get { return Color.ToArgb(); } set { Color = Color.FromArgb(value); } }
        [DisplayName("Толщина линии, мм"), Category("Общие")]
        public float LineWidth { get; set; }
        [DisplayName("Объект"), Category("Общие"), XmlIgnore]
        public string ObjectName { get { return Kind; } }
        [XmlIgnore, Browsable(false)]
        public virtual int Z { get { return 40; } }

        public virtual IEnumerable<PointF> SnapPoints() { return new PointF[0]; }
        public virtual List<Shape> Explode() { return null; }
        public virtual PointF[] Grips() { return new PointF[0]; }
        public virtual void SetGrip(int i, PointF p) { }
        /// <summary>
        /// The default export writes only the bounding rectangle; shapes with real outlines
        /// override this.
        /// </summary>
        public virtual void ExportDxf(DxfWriter w) { w.Rect(GetBounds(), Layer, Color); }
        public void Rotate90() { RotateAround(Geo.Center(GetBounds()), 90); }

        /// <summary>
        /// MemberwiseClone leaves reference fields shared with the original, so Attributes is
        /// rebuilt from new Attr objects. A null list becomes an empty one. The DeepCopy hook then
        /// lets each subclass detach its own lists.
        /// </summary>
        public Shape Clone()
        {
            Shape s = (Shape)MemberwiseClone();
            s.Attributes = (Attributes == null ? new List<Attr>() : Attributes).Select(a => new Attr { Name = a.Name, Value = a.Value }).ToList();
            s.DeepCopy();
            return s;
        }
        protected virtual void DeepCopy() { }

        /// <summary>
        /// Every shape starts on the "Построения" layer in black with a 0.25 mm line. Subclass
        /// constructors run after this one and may replace these values.
        /// </summary>
        protected Shape() { Layer = "Построения"; Color = Color.Black; LineWidth = 0.25f; Attributes = new List<Attr>(); }
        protected static float DocScale { get { return PlanDocument.Current != null ? PlanDocument.Current.Scale : 100f; } }
        /// <summary>paper мм → метры документа (масштаб 1:N): 1 мм на бумаге = N мм в проекции.</summary>
        protected static string Meters(float paperMm) { return (paperMm * DocScale / 1000f).ToString("0.00"); }

        /// <summary>Цвет из ARGB-значения.</summary>
        protected static Color ParseColorField(Int32 argb) { return Color.FromArgb(argb); }
    }

    // базовый для объектов с вершинами
    public abstract class PolyBase : Shape
    {
        [Browsable(false)]
        public List<PointF> Points { get; set; }
        [Category("Геометрия"), DisplayName("Длина, м"), XmlIgnore]
        public string LengthM { get { return Meters(Geo.Length(LenPoints())); } }
        [Category("Геометрия"), DisplayName("Вершин"), XmlIgnore]
        public int VertexCount { get { return Points.Count; } }
        protected virtual bool IsClosed { get { return false; } }
        protected PolyBase() { Points = new List<PointF>(); }

        /// <summary>
        /// Returns a copy of the vertices. For closed shapes with at least three points, the first
        /// point is appended so that length and edge distance include the closing side.
        /// </summary>
        protected List<PointF> LenPoints()
        {
            List<PointF> r = new List<PointF>(Points);
            if (IsClosed && r.Count > 2) { r.Add(r[0]); }
            return r;
        }
        public override RectangleF GetBounds() { return Geo.Bounds(Points); }
        /// <summary>
        /// A single vertex is measured as a point. With no vertices the loop never runs and
        /// float.MaxValue comes back, so an empty shape is never nearest to a click.
        /// </summary>
        public override float Distance(PointF p)
        {
            List<PointF> pts = LenPoints();
            if (pts.Count == 1) { return Geo.Dist(p, pts[0]); }
            float m = float.MaxValue;
            for (int i = 1; i < pts.Count; i++) { m = Math.Min(m, Geo.DistSeg(p, pts[i - 1], pts[i])); }
            return m;
        }
        public override void Move(float dx, float dy) { for (int i = 0; i < Points.Count; i++) { Points[i] = Geo.Add(Points[i], dx, dy); } }
        public override void RotateAround(PointF c, float deg) { for (int i = 0; i < Points.Count; i++) { Points[i] = Geo.Rot(Points[i], c, deg); } }
        public override IEnumerable<PointF> SnapPoints() { return Points; }
        public override PointF[] Grips() { return Points.ToArray(); }
        /// <summary>
        /// Indices outside the vertex list are ignored.
        /// </summary>
        public override void SetGrip(int i, PointF p) { if (i >= 0 && i < Points.Count) { Points[i] = p; } }
        /// <summary>
        /// PointF is a struct, so copying the list is enough to make a clone's vertices independent
        /// of the original.
        /// </summary>
        protected override void DeepCopy() { Points = new List<PointF>(Points); }
        public override void ExportDxf(DxfWriter w) { w.Poly(Points, IsClosed, Layer, 0, Color); }
    }
}
