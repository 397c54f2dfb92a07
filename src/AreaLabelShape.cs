/*
 * Shows a total-area label for rooms of a PlanDocument, chosen by Mode. Rooms keeps only
 * RoomShapes that have Counts set and IsSummer unset, then narrows them to one apartment, one
 * floor or none, and Total sums their Area. Draw uses the render context's document when it has
 * one, while TotalText and ExportDxf always read PlanDocument.Current. Title supplies both the
 * Kind text and the first line of the drawn label.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;

namespace Inventory
{
    /// <summary>Подпись с итогом: объединённая квартира / этаж / всё здание.</summary>
    public class AreaLabelShape : Shape
    {
        public AreaLabelShape()
        {
            Layer = "Квартиры и этажи";
            Mode = UnionKind.Этаж;
            Value = "1";
            Height = 4f;
            LineWidth = 0;
            Floor = "";
        }

        [DisplayName("Объединение"), Category("Метка")]
        public UnionKind Mode { get; set; }

        [DisplayName("Номер (квартиры / этажа)"), Category("Метка")]
        public string Value { get; set; }

        [DisplayName("Этаж (для квартиры)"), Category("Метка")]
        public string Floor { get; set; }

        [DisplayName("Высота текста, мм"), Category("Метка")]
        public float Height { get; set; }

        [Category("Геометрия")] public float X { get; set; }
        [Category("Геометрия")] public float Y { get; set; }

        [XmlIgnore, DisplayName("Общая площадь, м²"), Category("Метка")]
        public string TotalText
        {
            // Recomputed on every read from the current document; XmlIgnore keeps it out of the
            // saved data.
            get { return Fmt.Area(Total(PlanDocument.Current)); }
        }

        public override string Kind { get { return Title; } }
        public override int Z { get { return 82; } }

        string Title
        {
            get
            {
                // Any Mode other than the two named cases falls to the whole-building title.
                switch (Mode)
                {
                    case UnionKind.Квартира: return "кв. " + Value;
                    case UnionKind.Этаж: return "Этаж " + Value;
                    default: return "Здание";
                }
            }
        }

        public IEnumerable<RoomShape> Rooms(PlanDocument d)
        {
            // With no document the sequence is empty, so Total returns 0.
            if (d == null) return new RoomShape[0];
            var all = d.AllShapesDeep().OfType<RoomShape>().Where(r => r.Counts && !r.IsSummer);
            switch (Mode)
            {
                case UnionKind.Квартира:
                    // Apartment and floor are compared as exact strings. With Value "5" and an
                    // empty Floor, rooms of apartment 5 on every floor count; with Floor "2" only
                    // those on floor "2" do.
                    return all.Where(r => r.Apartment == Value && (string.IsNullOrEmpty(Floor) || r.Floor == Floor));
                case UnionKind.Этаж:
                    // In this mode Value holds the floor, and the Floor property is ignored.
                    return all.Where(r => r.Floor == Value);
                default:
                    return all;
            }
        }

        public float Total(PlanDocument d)
        {
            // An empty room set sums to 0.
            return Rooms(d).Sum(r => r.Area);
        }

        public override void Draw(Graphics g, RenderCtx c)
        {
            var doc = c.Doc ?? PlanDocument.Current;
            var f = Fonts.Get("Times New Roman", Height, false);
            var title = Title;
            var val = Fmt.Area(Total(doc));
            // The rule under the title is as wide as the wider of the two text lines.
            var w = Math.Max(Fonts.Measure(title, "Times New Roman", Height).Width,
                             Fonts.Measure(val, "Times New Roman", Height).Width);
            using (var br = c.Brush(Color))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center })
            {
                // With Height 4 the title starts at Y-5, the rule at Y is 0.24 thick, and the
                // value starts at Y+0.2, just under the rule.
                g.DrawString(title, f, br, X, Y - Height * 1.25f, sf);
                using (var p = c.Pen(Color, Height * 0.06f)) g.DrawLine(p, X - w / 2, Y, X + w / 2, Y);
                g.DrawString(val, f, br, X, Y + Height * 0.05f, sf);
            }
        }

        public override RectangleF GetBounds()
        {
            // Only the title is measured, with at least 3×Height of width. With Height 4 the box
            // is at least 12 wide and runs from Y-5.2 to Y+5.2.
            var w = Math.Max(Fonts.Measure(Title, "Times New Roman", Height).Width, Height * 3);
            return new RectangleF(X - w / 2, Y - Height * 1.3f, w, Height * 2.6f);
        }
        public override float Distance(PointF p) { return Geo.DistRect(p, GetBounds(), true); }
        public override void Move(float dx, float dy) { X += dx; Y += dy; }
        /// <summary>
        /// Only the anchor point turns; the text is still drawn horizontally.
        /// </summary>
        public override void RotateAround(PointF c, float deg)
        {
            var q = Geo.Rot(new PointF(X, Y), c, deg);
            X = q.X; Y = q.Y;
        }
        public override IEnumerable<PointF> SnapPoints() { return new[] { new PointF(X, Y) }; }

        public override void ExportDxf(DxfWriter w)
        {
            // The DXF texts are 0.7×Height tall and start one Height left of X, so they are
            // left-aligned instead of centred like the drawing.
            w.Text(new PointF(X - Height, Y - Height * 0.2f), Height * 0.7f, Title, Layer, 0, Color);
            w.Text(new PointF(X - Height, Y + Height), Height * 0.7f, Fmt.Area(Total(PlanDocument.Current)), Layer, 0, Color);
        }
    }
}
