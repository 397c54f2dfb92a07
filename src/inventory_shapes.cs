/*
 * Sheet shapes that override Shape: text labels, library symbols, door, window and stair openings,
 * and a raster underlay. Each is anchored at X,Y with its own rotation. Draw turns the Graphics
 * about that anchor between Save and Restore. GetBounds, Distance and ExportDxf repeat the same
 * turn through Geo.Rot and Geo.RotBounds on a local rectangle, so picking and DXF output line up
 * with what is drawn. OpeningBase holds the centre, angle and wall thickness with the shared
 * bounds, distance, move and rotate logic, so each opening supplies only LocalRect, Draw and
 * ExportDxf. ImageShape decodes its picture lazily from stored bytes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Xml.Serialization;

namespace Inventory
{
    // ========================= ТЕКСТ =========================
    public class TextShape : Shape
    {
        public TextShape()
        {
            Layer = "Оформление"; Text = "Текст"; Height = 3.5f; FontName = "Arial"; LineWidth = 0;
        }
        [Category("Геометрия")] public float X { get; set; }
        [Category("Геометрия")] public float Y { get; set; }
        [Category("Текст"), DisplayName("Текст"), Editor("System.ComponentModel.Design.MultilineStringEditor, System.Design", typeof(System.Drawing.Design.UITypeEditor))]
        public string Text { get; set; }
        [Category("Текст"), DisplayName("Высота текста, мм")] public float Height { get; set; }
        [Category("Текст"), DisplayName("Жирный")] public bool Bold { get; set; }
        [Category("Текст"), DisplayName("Шрифт")] public string FontName { get; set; }
        [Category("Текст"), DisplayName("Выравнивание")] public TextAlign Align { get; set; }
        [Category("Геометрия"), DisplayName("Поворот, °")] public float Rotation { get; set; }

        public override string Kind { get { return "Текст"; } }
        public override int Z { get { return 80; } }
        /// <summary>
        /// Align sets only the horizontal placement; vertical alignment stays Near, so Y is the top
        /// of the text block, and LocalRect shifts its box by the same rule.
        /// </summary>
        private StringFormat Format() { return new StringFormat() { Alignment = Align == TextAlign.Вправо ? StringAlignment.Far : (Align == TextAlign.По_центру ? StringAlignment.Center : StringAlignment.Near), LineAlignment = StringAlignment.Near }; }
        private RectangleF LocalRect()
        {
            SizeF s = Fonts.Measure(Text, FontName, Height, Bold);
            // Example: a measured width of 20 with centred alignment gives a box from x=-10 to 10,
            // and y from 0 to the measured height, relative to X,Y.
            float x = Align == TextAlign.Вправо ? -s.Width : (Align == TextAlign.По_центру ? -s.Width / 2 : 0);
            return new RectangleF(x, 0, s.Width, s.Height);
        }
        public override void Draw(Graphics g, RenderCtx c)
        {
            // Saving before the translate and rotate, and restoring after, keeps this shape's
            // transform from carrying over to shapes drawn next on the same Graphics.
            var st = g.Save();
            g.TranslateTransform(X, Y);
            if (Rotation != 0) g.RotateTransform(Rotation);
            using (var br = c.Brush(Color))
            using (var fmt = Format())
                g.DrawString(Text ?? "", Fonts.Get(FontName, Height, Bold), br, 0, 0, fmt);
            g.Restore(st);
        }
        public override RectangleF GetBounds()
        {
            var r = LocalRect(); r.Offset(X, Y);
            return Geo.RotBounds(r, new PointF(X, Y), Rotation);
        }
        public override float Distance(PointF p)
        {
            // Rather than turning the box, the point is turned back by -Rotation into the text's
            // own frame and measured against the unrotated box; SymbolShape and OpeningBase work
            // the same way.
            var q = Geo.Rot(p, new PointF(X, Y), -Rotation);
            var r = LocalRect(); r.Offset(X, Y);
            return Geo.DistRect(q, r, true);
        }
        public override void Move(float dx, float dy) { X += dx; Y += dy; }
        /// <summary>
        /// The C# remainder keeps the sign, so Rotation stays within (-360, 360): -30 turned by
        /// -350 gives -20.
        /// </summary>
        public override void RotateAround(PointF c, float deg) { var p = Geo.Rot(new PointF(X, Y), c, deg); X = p.X; Y = p.Y; Rotation = (Rotation + deg) % 360; }
        public override IEnumerable<PointF> SnapPoints() { yield return new PointF(X, Y); }
        public override PointF[] Grips() { return new[] { new PointF(X, Y) }; }
        public override void SetGrip(int i, PointF p) { X = p.X; Y = p.Y; }
        public override void ExportDxf(DxfWriter w)
        {
            // Removing CR makes CRLF and LF text split the same way; empty or null text still
            // yields one empty line.
            var lines = (Text ?? "").Replace("\r", "").Split('\n');
            // Lines step by 1.15×Height; line i's insertion point is Y+lh·(i+1)−0.25·Height and
            // its DXF height is 0.7×Height. Example: Height 3.5 gives lh 4.025, so the first line
            // sits at Y+3.15 with height 2.45.
            float lh = Height * 1.15f;
            for (int i = 0; i < lines.Length; i++)
            {
                // Each line is measured on its own, so alignment applies per line, just as
                // DrawString does with multiline text. The insertion point turns with the text
                // around X,Y, as in Draw.
                float wid = Fonts.Measure(lines[i], FontName, Height, Bold).Width;
                float x = Align == TextAlign.Вправо ? X - wid : (Align == TextAlign.По_центру ? X - wid / 2 : X);
                w.Text(Geo.Rot(new PointF(x, Y + lh * (i + 1) - Height * 0.25f), new PointF(X, Y), Rotation), Height * 0.7f, lines[i], Layer, Rotation, Color);
            }
        }
    }

    public class SymbolShape : Shape
    {
        public SymbolShape() { Layer = "Оборудование"; Code = "BATH"; Size = 7; LineWidth = 0; }
        [Category("Обозначение"), DisplayName("Код"), TypeConverter(typeof(SymbolCodeConverter))]
        public string Code { get; set; }
        [Category("Обозначение"), DisplayName("Наименование"), XmlIgnore]
        public string SignName { get { var s = SymbolLib.Get(Code); return s == null ? "?" : s.Name; } }
        [Category("Геометрия"), DisplayName("X (центр)")] public float X { get; set; }
        [Category("Геометрия"), DisplayName("Y (центр)")] public float Y { get; set; }
        [Category("Геометрия"), DisplayName("Размер (высота), мм")] public float Size { get; set; }
        [Category("Геометрия"), DisplayName("Поворот, °")] public float Rotation { get; set; }

        private float Aspect { get { var s = SymbolLib.Get(Code); return s == null ? 1 : s.Aspect; } }
        /// <summary>
        /// Unlike OpeningBase, this box is already in world coordinates and centred on X,Y, so
        /// Distance and GetBounds use it without an offset. Example: Size 7 and Aspect 2 give a
        /// 14×7 box spanning X±7, Y±3.5.
        /// </summary>
        private RectangleF LocalRect { get { float w = Size * Aspect; return new RectangleF(X - w / 2, Y - Size / 2, w, Size); } }
        public override string Kind { get { var s = SymbolLib.Get(Code); return s == null ? Code : s.Name; } }
        public override int Z { get { return 70; } }

        public override void Draw(Graphics g, RenderCtx c)
        {
            var st = g.Save();
            g.TranslateTransform(X, Y);
            if (Rotation != 0) g.RotateTransform(Rotation);
            float w = Size * Aspect;
            SymbolLib.Draw(g, Code, new RectangleF(-w / 2, -Size / 2, w, Size), c);
            g.Restore(st);
        }
        public override RectangleF GetBounds() { return Geo.RotBounds(LocalRect, new PointF(X, Y), Rotation); }
        public override float Distance(PointF p) { return Geo.DistRect(Geo.Rot(p, new PointF(X, Y), -Rotation), LocalRect, true); }
        public override void Move(float dx, float dy) { X += dx; Y += dy; }
        public override void RotateAround(PointF c, float deg) { var p = Geo.Rot(new PointF(X, Y), c, deg); X = p.X; Y = p.Y; Rotation = (Rotation + deg) % 360; }
        public override IEnumerable<PointF> SnapPoints() { yield return new PointF(X, Y); }
        public override void ExportDxf(DxfWriter w)
        {
            // DXF gets only a green frame, turned with the symbol, plus the code text, not the
            // symbol's drawing.
            w.Poly(Geo.Corners(LocalRect).Select(p => Geo.Rot(p, new PointF(X, Y), Rotation)).ToList(), true, Layer, 0, Color.Green);
            // The code label is a quarter of Size high, set 0.3 in from the box's left edge and
            // 0.15×Size below the centre.
            w.Text(new PointF(X - Size * Aspect / 2 + 0.3f, Y + Size * 0.15f), Size * 0.25f, Code, Layer, 0, Color.Black);
        }
    }

    // ========================= ПРОЁМЫ/ДВЕРИ/ОКНА/ЛЕСТНИЦЫ =========================
    public abstract class OpeningBase : Shape
    {
        protected OpeningBase() { Layer = "Проёмы"; WallThickness = 2.2f; }
        [Category("Геометрия"), DisplayName("X (центр)")] public float X { get; set; }
        [Category("Геометрия"), DisplayName("Y (центр)")] public float Y { get; set; }
        [Category("Геометрия"), DisplayName("Угол, °")] public float Angle { get; set; }
        [Category("Геометрия"), DisplayName("Толщина стены, мм")] public float WallThickness { get; set; }
        protected PointF C { get { return new PointF(X, Y); } }
        public override int Z { get { return 25; } }

        // локальные координаты прямоугольника до поворота (по умолчанию центр в начале)
        protected abstract RectangleF LocalRect();
        /// <summary>
        /// LocalRect is centred on the origin; offsetting it to X,Y and turning it by Angle about
        /// the centre gives the world footprint.
        /// </summary>
        public override RectangleF GetBounds() { var r = LocalRect(); r.Offset(X, Y); return Geo.RotBounds(r, C, Angle); }
        public override float Distance(PointF p) { var q = Geo.Rot(p, C, -Angle); var r = LocalRect(); r.Offset(X, Y); return Geo.DistRect(q, r, true); }
        public override void Move(float dx, float dy) { X += dx; Y += dy; }
        public override void RotateAround(PointF c, float deg) { var p = Geo.Rot(C, c, deg); X = p.X; Y = p.Y; Angle = (Angle + deg) % 360; }
        public override IEnumerable<PointF> SnapPoints() { yield return C; }
    }

    public class DoorShape : OpeningBase
    {
        public DoorShape() { Width = 9; LineWidth = 0.25f; }
        [Category("Геометрия"), DisplayName("Ширина проёма, мм")] public float Width { get; set; }
        [Category("Геометрия"), DisplayName("Ширина, м"), XmlIgnore] public string WidthM { get { return Meters(Width); } }
        [Category("Дверь"), DisplayName("Петли справа")] public bool Mirror { get; set; }
        [Category("Дверь"), DisplayName("Открывание в другую сторону")] public bool Flip { get; set; }
        [Category("Дверь"), DisplayName("Двупольная")] public bool Double { get; set; }
        [Category("Дверь"), DisplayName("Проём без полотна")] public bool OpeningOnly { get; set; }
        public override string Kind { get { return OpeningOnly ? "Проём" : (Double ? "Дверь двупольная" : "Дверь"); } }

        // прямоугольник-разрыв стены локально с осью проёма = X; толщина стены по высоте
        protected override RectangleF LocalRect()
        {
            // The rectangle spans the opening width along the wall. Across the wall it covers the
            // thickness plus one leaf length on each side, so a swing on either face after Flip
            // lies inside. Example: Width 9 and wall 2.2 span y from -10.1 to 10.1; Double halves
            // the leaf to 4.5, giving -5.6 to 5.6.
            float t = WallThickness / 2, sw = Double ? Width / 2 : Width;
            return new RectangleF(-Width / 2, -t - sw, Width, WallThickness + 2 * sw);
        }
        public override void Draw(Graphics g, RenderCtx c)
        {
            var st = g.Save();
            g.TranslateTransform(X, Y);
            g.RotateTransform(Angle);
            float t = WallThickness / 2, w = Width;
            // разрыв в стене сплошной заливкой цветом листа («смыть» стену)
            using (var br = new SolidBrush(c.PageColor)) g.FillRectangle(br, -w / 2, -t - 0.05f, w, WallThickness + 0.1f);
            // Scaling after the symmetric fill mirrors only the jambs, leaves and arcs: Mirror
            // swaps them across the opening's centre line, and Flip moves the swing to the other
            // face of the wall.
            g.ScaleTransform(Mirror ? -1 : 1, Flip ? -1 : 1);
            using (var p = c.Pen(Color, LineWidth))
            {
                // коробки проёма
                g.DrawLine(p, -w / 2, -t, -w / 2, t);
                g.DrawLine(p, w / 2, -t, w / 2, t);
                if (!OpeningOnly)
                {
                    if (!Double)
                    {
                        // Single leaf: a double-width line runs from the left jamb at the wall
                        // face out to length w. The arc is centred on that hinge with radius w;
                        // with y down, GDI+ angles 270 to 360 run from the leaf tip to the right
                        // jamb.
                        using (var wp = c.Pen(Color, LineWidth * 2)) g.DrawLine(wp, -w / 2, -t, -w / 2, -t - w);
                        g.DrawArc(p, -w / 2 - w, -t - w, 2 * w, 2 * w, 270, 90);
                    }
                    else
                    {
                        // Double leaf: each half is hinged at its own jamb with length w/2. The
                        // two arcs, 270 to 360 on the left and 180 to 270 on the right, meet at
                        // the middle of the opening, at (0,-t).
                        float ww = w / 2;
                        using (var wp = c.Pen(Color, LineWidth * 2))
                        {
                            g.DrawLine(wp, -w / 2, -t, -w / 2, -t - ww);
                            g.DrawLine(wp, w / 2, -t, w / 2, -t - ww);
                        }
                        g.DrawArc(p, -w / 2 - ww, -t - ww, 2 * ww, 2 * ww, 270, 90);
                        g.DrawArc(p, w / 2 - ww, -t - ww, 2 * ww, 2 * ww, 180, 90);
                    }
                }
            }
            g.Restore(st);
        }
        public override void ExportDxf(DxfWriter w)
        {
            float t = WallThickness / 2;
            float flipSign = Flip ? -1 : 1, mirrorSign = Mirror ? -1 : 1;
            // P applies the Mirror and Flip signs to local coordinates before turning by Angle
            // about the centre, which matches Draw's scale-then-rotate order.
            Func<float, float, PointF> P = (lx, ly) => Geo.Rot(new PointF(X + lx * mirrorSign, Y + ly * flipSign), C, Angle);
            w.Line(P(-Width / 2, -t), P(-Width / 2, -t - Width), Layer, Color);
            var pts = new List<PointF>();
            for (int i = 0; i <= 12; i++)
            {
                // Twelve steps of π/24 (7.5°) from 1.5π to 2π give 13 points on the same quarter
                // arc Draw sweeps. Before P is applied, i=0 is the leaf tip (-W/2, -t-W) and i=12
                // is the far jamb (W/2, -t).
                double a = Math.PI * 1.5 + i * Math.PI / 24;
                pts.Add(P(-Width / 2 + (float)Math.Cos(a) * Width, -t + (float)Math.Sin(a) * Width));
            }
            w.Poly(pts, false, Layer, 0, Color);
        }
    }

    public class WindowShape : OpeningBase
    {
        public WindowShape() { Length = 15; LineWidth = 0.25f; Color = Color.FromArgb(0, 50, 200); }
        [Category("Геометрия"), DisplayName("Длина, мм")] public float Length { get; set; }
        [Category("Геометрия"), DisplayName("Длина, м"), XmlIgnore] public string LengthM { get { return Meters(Length); } }
        public override string Kind { get { return "Окно"; } }
        /// <summary>
        /// The window fills exactly the wall thickness, with Length along the wall, centred on X,Y.
        /// </summary>
        protected override RectangleF LocalRect() { return new RectangleF(-Length / 2, -WallThickness / 2, Length, WallThickness); }
        public override void Draw(Graphics g, RenderCtx c)
        {
            var st = g.Save();
            g.TranslateTransform(X, Y);
            g.RotateTransform(Angle);
            var r = LocalRect();
            // Filling with the page colour hides the wall beneath. The two inner lines at
            // ±(rectangle height)/6 split the thickness into thirds, e.g. ±0.37 for a 2.2 wall.
            using (var br = new SolidBrush(c.PageColor)) g.FillRectangle(br, r);
            using (var p = c.Pen(Color, LineWidth))
            {
                g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
                g.DrawLine(p, r.Left, -r.Height / 6, r.Right, -r.Height / 6);
                g.DrawLine(p, r.Left, r.Height / 6, r.Right, r.Height / 6);
            }
            g.Restore(st);
        }
        public override void ExportDxf(DxfWriter w)
        {
            var r = LocalRect(); r.Offset(X, Y);
            w.Poly(Geo.Corners(r).Select(p => Geo.Rot(p, C, Angle)).ToList(), true, Layer, 0, Color);
        }
    }

    public class StairsShape : OpeningBase
    {
        /// <summary>
        /// Runs after OpeningBase's constructor, so this Layer replaces the base one; the inherited
        /// WallThickness does not enter this rectangle.
        /// </summary>
        public StairsShape() { Layer = "Лестницы"; Length = 30; Width = 12; Steps = 12; ShowArrow = true; }
        [Category("Геометрия"), DisplayName("Длина марша, мм")] public float Length { get; set; }
        [Category("Геометрия"), DisplayName("Ширина марша, мм")] public float Width { get; set; }
        [Category("Лестница"), DisplayName("Число ступеней")] public int Steps { get; set; }
        [Category("Лестница"), DisplayName("Стрелка подъёма")] public bool ShowArrow { get; set; }
        public override string Kind { get { return "Лестничный марш"; } }
        public override int Z { get { return 30; } }
        protected override RectangleF LocalRect() { return new RectangleF(-Length / 2, -Width / 2, Length, Width); }
        public override void Draw(Graphics g, RenderCtx c)
        {
            var st = g.Save();
            g.TranslateTransform(X, Y);
            g.RotateTransform(Angle);
            var r = LocalRect();
            using (var br = new SolidBrush(c.PageColor)) g.FillRectangle(br, r);
            using (var p = c.Pen(Color, LineWidth))
            {
                g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
                // Steps below 1 count as 1, so there is no division by zero and no tread lines are
                // drawn; n steps give n-1 lines. Example: Length 30 with 12 steps puts a line
                // every 2.5.
                int n = Math.Max(1, Steps);
                for (int i = 1; i < n; i++)
                {
                    float x = r.Left + r.Width * i / n;
                    g.DrawLine(p, x, r.Top, x, r.Bottom);
                }
                if (ShowArrow)
                {
                    // The run arrow goes along the centre line from 5% to 95% of the length. A
                    // mark sits at 97%, with a last argument of 35% of the width but at most 2.5,
                    // and a 1.2 dot marks the start.
                    g.DrawLine(p, r.Left + r.Width * 0.05f, 0, r.Right - r.Width * 0.05f, 0);
                    using (var al = c.Brush(Color)) PathShape.DrawArrow(g, al, new PointF(r.Right - r.Width * 0.03f, 0), 0, Math.Min(r.Height * 0.35f, 2.5f));
                    using (var bl = c.Brush(Color)) g.FillEllipse(bl, r.Left + r.Width * 0.05f - 0.6f, -0.6f, 1.2f, 1.2f);
                }
            }
            g.Restore(st);
        }
        public override void ExportDxf(DxfWriter w)
        {
            // DXF gets the turned outline and the tread lines only, with no arrow.
            var r = LocalRect(); r.Offset(X, Y);
            w.Poly(Geo.Corners(r).Select(p => Geo.Rot(p, C, Angle)).ToList(), true, Layer, 0, Color);
            int n = Math.Max(1, Steps);
            for (int i = 1; i < n; i++)
            {
                float x = r.Left + r.Width * i / n;
                w.Line(Geo.Rot(new PointF(x, r.Top), C, Angle), Geo.Rot(new PointF(x, r.Bottom), C, Angle), Layer, Color);
            }
        }
    }

    // ========================= РАСТРОВАЯ ПОДЛОЖКА =========================
    public class ImageShape : Shape
    {
        /// <summary>
        /// Decoded from Data on the first read of Img. A failed decode is swallowed and leaves the
        /// field null, so it is tried again on the next read.
        /// </summary>
        private Image img;
        public ImageShape() { Layer = "Подложка"; Opacity = 50; LineWidth = 0; }
        /// <summary>
        /// Only these bytes are serialized, because Img is XmlIgnore.
        /// </summary>
        [Browsable(false)] public byte[] Data { get; set; }
        [Category("Геометрия")] public float X { get; set; }
        [Category("Геометрия")] public float Y { get; set; }
        [Category("Геометрия"), DisplayName("Ширина")] public float W { get; set; }
        [Category("Геометрия"), DisplayName("Высота")] public float H { get; set; }
        [Category("Подложка"), DisplayName("Непрозрачность, %")] public int Opacity { get; set; }
        [Category("Подложка"), DisplayName("Заблокирована")] public bool Locked { get; set; }
        [XmlIgnore, Browsable(false)]
        public Image Img
        {
            get
            {
                if (img == null && Data != null)
                    try { img = Image.FromStream(new System.IO.MemoryStream(Data)); } catch { }
                return img;
            }
        }
        public override string Kind { get { return "Растровая подложка"; } }
        public override int Z { get { return 0; } }
        private RectangleF R { get { return new RectangleF(X, Y, W, H); } }
        public override void Draw(Graphics g, RenderCtx c)
        {
            var im = Img;
            if (im == null)
            {
                // With no image to show, a red outline marks the underlay's rectangle.
                using (var p = c.Pen(Color.Red, 0.3f)) g.DrawRectangle(p, X, Y, W, H);
                return;
            }
            // Opacity is clamped to 0..100 and scaled to 0..1: 50 gives 0.5, and 150 gives 1.
            float op = Math.Max(0, Math.Min(100, Opacity)) / 100f;
            // Mono maps each pixel to grey with weights 0.3, 0.59 and 0.11 on R, G and B.
            // Otherwise the identity matrix is kept and only alpha (Matrix33) is scaled.
            var cm = c.Mono
                ? new ColorMatrix(new float[][] { new float[]{.3f,.3f,.3f,0,0}, new float[]{.59f,.59f,.59f,0,0}, new float[]{.11f,.11f,.11f,0,0}, new float[]{0,0,0,op,0}, new float[]{0,0,0,0,1} })
                : new ColorMatrix { Matrix33 = op };
            using (var ia = new ImageAttributes())
            {
                ia.SetColorMatrix(cm);
                // мировые углы (y вниз): LT, RT, LB — заданный прямоугольник W×H без поворота
                var pts = new[] { new PointF(X, Y), new PointF(X + W, Y), new PointF(X, Y + H) };
                // The whole source, in pixels, is stretched onto those corners, so the underlay is
                // W×H whatever the image's pixel size.
                g.DrawImage(im, pts, new RectangleF(0, 0, im.Width, im.Height), GraphicsUnit.Pixel, ia);
            }
        }
        public override RectangleF GetBounds() { return R; }
        /// <summary>
        /// A locked underlay reports the largest possible distance; it also offers no grips and
        /// ignores Move.
        /// </summary>
        public override float Distance(PointF p) { return Locked ? float.MaxValue : Geo.DistRect(p, R, true); }
        public override void Move(float dx, float dy) { if (!Locked) { X += dx; Y += dy; } }
        public override void RotateAround(PointF c, float deg) { }
        public override PointF[] Grips() { return Locked ? new PointF[0] : new[] { new PointF(X + W, Y + H) }; }
        public override void SetGrip(int i, PointF p)
        {
            // Only the grip's X counts: the new width is at least 1, and the height keeps the old
            // H/W ratio (1 when W is not positive). Example: W 100, H 50 and a grip at X+40 give
            // 40×20.
            float w = Math.Max(1, p.X - X), ratio = W > 0 ? H / W : 1;
            W = w; H = w * ratio;
        }
        public override void ExportDxf(DxfWriter w) { /* подложку в DXF не выводим */ }
    }
}
