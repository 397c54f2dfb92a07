/*
 * Interactive plan editor control that maps screen pixels to sheet millimetres through zoom and
 * offset. It routes mouse and keyboard input to selection, live dragging or the active drawing
 * tool. It paints the document plus an overlay of selection frames, grips, guides and a preview of
 * the next object. Every edit changes doc.Shapes directly and is then recorded by Commit, which
 * keeps cloned snapshots for undo and redo. Moves and grip drags change shapes during the drag;
 * they are committed on mouse-up or reverted to the last snapshot when cancelled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Inventory
{
    /// <summary>
    /// Канва чертежа: вид (масштаб, сдвиг), выделение, команды правки с историей отмены,
    /// инструменты рисования и вспомогательные режимы (сетка, привязки, орто, направляющие).
    /// Координаты документа — мм листа.
    /// </summary>
    public class PlanCanvas : Control
    {
        PlanDocument doc = new PlanDocument();
        /// <summary>
        /// 3.78 is about 96/25.4, the number of pixels in one millimetre at 96 dpi.
        /// </summary>
        float zoom = 3.78f;
        PointF offset = new PointF(20, 20);   // экранная точка начала листа

        // история: снимки списка объектов; baseline — состояние на последнем Commit
        readonly Stack<List<Shape>> undo = new Stack<List<Shape>>(), redo = new Stack<List<Shape>>();
        /// <summary>
        /// Snapshot and Restore both work on clones, so stored history is not changed by later
        /// edits to the document's own objects.
        /// </summary>
        List<Shape> baseline = new List<Shape>();
        /// <summary>
        /// Static, so shapes copied in one canvas can be pasted into any other canvas in the same
        /// process.
        /// </summary>
        static List<Shape> clipboard = new List<Shape>();

        // состояние мыши
        enum Drag { None, Pan, Move, Grip, Band, Tool }
        /// <summary>
        /// Current mouse gesture; it decides how OnMouseMove and OnMouseUp treat the pointer.
        /// </summary>
        Drag drag;
        Point panFrom;
        /// <summary>
        /// dragStart and dragLast are in sheet mm; during a move, dragLast − dragStart is the
        /// offset already applied to the selection.
        /// </summary>
        PointF dragStart, dragLast, cursor;
        int gripIndex;
        bool dragMoved;
        RectangleF band;
        /// <summary>
        /// While this is non-null the canvas is in paste mode: the shapes follow the cursor and a
        /// left click places them.
        /// </summary>
        List<Shape> paste;
        /// <summary>
        /// Centre of the pasted shapes' bounds; this point ends up under the cursor when the shapes
        /// are placed.
        /// </summary>
        PointF pasteRef;

        // инструмент
        readonly List<PointF> pts = new List<PointF>();
        /// <summary>
        /// Sign rotation in degrees, stepped by R in 90° increments and reset to 0 by SetTool.
        /// </summary>
        float signRotation;
        PointF? snapMark;
        PointF? trackFrom;
        /// <summary>
        /// Up to five recent snap points for tracking; the oldest is dropped first.
        /// </summary>
        readonly List<PointF> tracked = new List<PointF>();
        /// <summary>
        /// Smart-guide lines in sheet mm, rebuilt on every move and cleared on mouse-up.
        /// </summary>
        readonly List<Tuple<PointF, PointF>> guides = new List<Tuple<PointF, PointF>>();

        public PlanCanvas()
        {
            // Double buffering with user painting avoids flicker; Selectable lets the control take
            // focus so it receives key presses.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            BackColor = Color.FromArgb(150, 156, 163);
            Selection = new List<Shape>();
            WallThicknessM = 0.38f; WallMat = WallMaterial.Кирпичная; DoorWidthM = 0.9f; WindowLenM = 1.5f;
            CurrentFloor = "1"; CurrentApartment = ""; CurrentNetwork = NetworkKind.Водопровод;
            SignCode = "BATH"; SignSize = 7; RoomHints = true;
        }

        // ------------------------------------------------------------ свойства
        public PlanDocument Doc { get { return doc; } }
        /// <summary>Пикселей на мм листа; 3,78 — 100 %.</summary>
        public float Zoom { get { return zoom; } }
        public List<Shape> Selection { get; private set; }
        public ContextMenuStrip SelectionMenu { get; set; }
        public bool Modified { get; set; }
        public ToolKind Tool { get; private set; }

        public float WallThicknessM { get; set; }
        public WallMaterial WallMat { get; set; }
        public float DoorWidthM { get; set; }
        public bool DoorDouble { get; set; }
        public bool DoorOpening { get; set; }
        public float WindowLenM { get; set; }
        public string CurrentFloor { get; set; }
        public string CurrentApartment { get; set; }
        public NetworkKind CurrentNetwork { get; set; }
        public RoomShape RoomPreset { get; set; }
        public string SignCode { get; set; }
        public float SignSize { get; set; }
        public byte[] PendingImage { get; set; }
        public Size PendingImageSize { get; set; }

        public bool ShowGrid { get; set; }
        public bool GridSnap { get; set; }
        public bool OSnap { get; set; }
        public bool Tracking { get; set; }
        public bool Ortho { get; set; }
        public bool SmartGuides { get; set; }
        public bool RoomHints { get; set; }
        public bool Mono { get; set; }
        public bool DarkBg { get; set; }

        public event EventHandler ViewChanged, SelectionChanged, DocChanged, ToolChanged, TogglesChanged;
        public event Action<PointF> CursorMoved;
        public event Action<string> Hint;

        /// <summary>Метры натуры → мм листа при масштабе документа.</summary>
        public float M2P(float m) { return m * 1000f / doc.Scale; }
        /// <summary>
        /// Inverse of M2P; at Scale 100, 10 mm of sheet is 1 m.
        /// </summary>
        public float P2M(float mm) { return mm * doc.Scale / 1000f; }

        /// <summary>
        /// S2W and W2S are exact inverses: screen = sheet × zoom + offset.
        /// </summary>
        internal PointF S2W(PointF s) { return new PointF((s.X - offset.X) / zoom, (s.Y - offset.Y) / zoom); }
        internal PointF W2S(PointF w) { return new PointF(w.X * zoom + offset.X, w.Y * zoom + offset.Y); }
        /// <summary>Допуск попадания: несколько пикселей экрана в мм листа.</summary>
        float Tol(float px = 6) { return px / zoom; }

        void Say(string text) { if (Hint != null) Hint(text); }
        /// <summary>
        /// Raises the event, then repaints so the selection frames update.
        /// </summary>
        void SelectionChangedNow() { if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty); Invalidate(); }

        // ------------------------------------------------------------ документ и история
        public void SetDocument(PlanDocument d)
        {
            doc = d;
            // Current is a static value read by LayerConverter; OnPaint sets it again, so it
            // follows the canvas that painted last.
            PlanDocument.Current = d;
            Selection.Clear();
            // History is discarded and the loaded state becomes the baseline, so Undo cannot go
            // back past the loaded document.
            undo.Clear(); redo.Clear();
            baseline = Snapshot();
            paste = null; pts.Clear(); drag = Drag.None;
            Modified = false;
            Invalidate();
        }

        /// <summary>
        /// Clones every shape in document order.
        /// </summary>
        List<Shape> Snapshot() { return doc.Shapes.Select(s => s.Clone()).ToList(); }

        /// <summary>
        /// Fills the document with clones so the snapshot itself stays intact for later undo and
        /// redo. The selection is cleared because the old references no longer belong to the
        /// document.
        /// </summary>
        void Restore(List<Shape> shapes)
        {
            doc.Shapes.Clear();
            doc.Shapes.AddRange(shapes.Select(s => s.Clone()));
            Selection.Clear();
            Modified = true;
            if (DocChanged != null) DocChanged(this, EventArgs.Empty);
            SelectionChangedNow();
        }

        /// <summary>Фиксирует изменение документа как один шаг отмены.</summary>
        public void Commit()
        {
            // Call only after the document has changed. The old baseline is the state before this
            // edit and goes to undo; redo is cleared because a new edit starts a new branch of
            // history.
            undo.Push(baseline);
            baseline = Snapshot();
            redo.Clear();
            Modified = true;
            if (DocChanged != null) DocChanged(this, EventArgs.Empty);
            Invalidate();
        }

        public void Undo()
        {
            // Example: after commits A→B→C, undo holds A and B and the baseline is C; Undo makes B
            // the baseline and pushes C onto redo.
            if (undo.Count == 0) return;
            redo.Push(baseline);
            baseline = undo.Pop();
            Restore(baseline);
        }

        public void Redo()
        {
            // Mirror of Undo: the current state returns to undo and the next redo state becomes
            // the baseline.
            if (redo.Count == 0) return;
            undo.Push(baseline);
            baseline = redo.Pop();
            Restore(baseline);
        }

        /// <summary>Возвращает объекты в состояние последнего Commit (отмена правки «вживую»).</summary>
        public void Revert() { Restore(baseline); }

        // ------------------------------------------------------------ вид
        public void FitAll() { FitRect(new RectangleF(0, 0, doc.PageWidth, doc.PageHeight), 20); }

        public void ZoomSelection()
        {
            // With nothing selected this falls back to fitting the whole sheet.
            if (Selection.Count == 0) { FitAll(); return; }
            FitRect(SelBounds(Selection), 40);
        }

        void FitRect(RectangleF r, float margin)
        {
            // If the control is too small for the margins, the view is left unchanged.
            if (Width <= 2 * margin || Height <= 2 * margin) return;
            // Uses the smaller of the two fit ratios, with sizes under 1 mm counted as 1; for
            // example, an 800-pixel-wide control with margin 20 and a 297 mm page gives 760/297 ≈
            // 2.56.
            zoom = Math.Max(0.05f, Math.Min((Width - 2 * margin) / Math.Max(r.Width, 1), (Height - 2 * margin) / Math.Max(r.Height, 1)));
            zoom = Math.Min(zoom, 200);
            // Places the centre of the rectangle at the centre of the control.
            offset = new PointF(Width / 2f - (r.X + r.Width / 2) * zoom, Height / 2f - (r.Y + r.Height / 2) * zoom);
            ViewChangedNow();
        }

        /// <summary>Масштаб в factor раз; точка экрана at остаётся на месте.</summary>
        public void ZoomAt(float factor, PointF at)
        {
            // The sheet point under the cursor is taken before the zoom changes; the new offset
            // makes that point map back to the same pixel.
            PointF w = S2W(at);
            zoom = Math.Max(0.05f, Math.Min(200, zoom * factor));
            offset = new PointF(at.X - w.X * zoom, at.Y - w.Y * zoom);
            ViewChangedNow();
        }

        void ViewChangedNow() { if (ViewChanged != null) ViewChanged(this, EventArgs.Empty); Invalidate(); }

        // ------------------------------------------------------------ выделение
        /// <summary>Видимые объекты незаблокированных слоёв, кроме заблокированных подложек.</summary>
        IEnumerable<Shape> Pickable()
        {
            return doc.Shapes.Where(s => doc.IsVisible(s) && !doc.IsLocked(s) && !(s is ImageShape && ((ImageShape)s).Locked));
        }

        /// <summary>Ближайший объект в пределах нескольких пикселей; при равенстве — верхний.</summary>
        Shape HitTest(PointF p)
        {
            Shape best = null; float bd = Tol();
            // Sorted by Z descending, then by list index descending, so among equal Z the later
            // shape is tried first.
            foreach (Shape s in Pickable().Select((s, i) => new { s, i }).OrderByDescending(x => x.s.Z).ThenByDescending(x => x.i).Select(x => x.s))
            {
                float d = s.Distance(p);
                // After the first match, a shape lower in the order wins only if it is strictly
                // closer, so the top shape wins ties; a first match is accepted even at exactly
                // the tolerance.
                if (d < bd || (best == null && d <= bd)) { bd = d; best = s; }
            }
            return best;
        }

        public void SelectAll() { SelectWhere(s => true); }

        public void SelectWhere(Func<Shape, bool> predicate)
        {
            Selection.Clear();
            // Only pickable shapes are tested, so hidden, locked-layer and locked-image shapes are
            // never selected this way.
            Selection.AddRange(Pickable().Where(predicate));
            SelectionChangedNow();
        }

        static RectangleF SelBounds(IEnumerable<Shape> shapes)
        {
            RectangleF r = RectangleF.Empty; bool any = false;
            // With no shapes the loop does not run and RectangleF.Empty is returned.
            foreach (Shape s in shapes) r = Geo.Union(r, s.GetBounds(), ref any);
            return r;
        }

        // ------------------------------------------------------------ команды правки
        public void DeleteSelection()
        {
            if (Selection.Count == 0) return;
            // Shapes are removed by reference.
            doc.Shapes.RemoveAll(Selection.Contains);
            Selection.Clear();
            Commit();
            SelectionChangedNow();
        }

        public void CopySelection()
        {
            if (Selection.Count == 0) return;
            // Ordered keeps the copies in document order; cloning means later edits to the
            // originals do not change the clipboard.
            clipboard = Ordered(Selection).Select(s => s.Clone()).ToList();
            Say("Скопировано объектов: " + clipboard.Count + ". Ctrl+V — вставить.");
        }

        public void CutSelection()
        {
            // The copy must come before the delete, because DeleteSelection empties the selection.
            CopySelection();
            DeleteSelection();
        }

        public void PasteClipboard()
        {
            if (clipboard.Count == 0) return;
            // Each paste takes fresh clones, so the same clipboard can be pasted many times.
            StartPaste(clipboard.Select(s => s.Clone()).ToList());
        }

        /// <summary>Объекты следуют за курсором, щелчок ставит их на лист; Esc — отмена.</summary>
        public void StartPaste(List<Shape> shapes)
        {
            if (shapes == null || shapes.Count == 0) return;
            // Cancelling first reverts any unfinished live drag before paste mode starts.
            CancelTool();
            paste = shapes;
            pasteRef = Geo.Center(SelBounds(shapes));
            Say("Щёлкните в месте вставки. Esc — отмена.");
            Invalidate();
        }

        void PlacePaste(PointF at)
        {
            // Shifts the shapes by cursor minus pasteRef, so the centre of their bounds lands on
            // the click point.
            foreach (Shape s in paste) s.Move(at.X - pasteRef.X, at.Y - pasteRef.Y);
            var shapes = paste;
            // paste is cleared before adding, so the preview stops and the next click is handled
            // normally.
            paste = null;
            AddShapes(shapes, true);
        }

        public void AddShapes(IEnumerable<Shape> shapes, bool select)
        {
            // Materialised once so the same objects go into both the document and the selection.
            var list = shapes.ToList();
            doc.Shapes.AddRange(list);
            if (select) { Selection.Clear(); Selection.AddRange(list); }
            Commit();
            if (select) SelectionChangedNow();
        }

        public void Duplicate()
        {
            if (Selection.Count == 0) return;
            var copies = Ordered(Selection).Select(s => s.Clone()).ToList();
            // Copies are offset 5 mm right and down so they do not hide the originals.
            foreach (Shape s in copies) s.Move(5, 5);
            AddShapes(copies, true);
        }

        /// <summary>Выделенные объекты в порядке документа.</summary>
        List<Shape> Ordered(IEnumerable<Shape> shapes) { var set = new HashSet<Shape>(shapes); return doc.Shapes.Where(set.Contains).ToList(); }

        public void RotateSelection(float deg)
        {
            if (Selection.Count == 0) return;
            // All selected shapes turn around the centre of their combined bounds, so the group
            // keeps its layout.
            PointF c = Geo.Center(SelBounds(Selection));
            foreach (Shape s in Selection) s.RotateAround(c, deg);
            Commit();
        }

        public void Group()
        {
            if (Selection.Count < 2) return;
            var items = Ordered(Selection);
            // The group takes the list position of the earliest selected shape.
            int at = doc.Shapes.IndexOf(items[0]);
            var g = new GroupShape();
            g.Children.AddRange(items);
            doc.Shapes.RemoveAll(items.Contains);
            // Math.Min keeps the insert index inside the list after the items are removed.
            doc.Shapes.Insert(Math.Min(at, doc.Shapes.Count), g);
            Selection.Clear(); Selection.Add(g);
            Commit();
            SelectionChangedNow();
        }

        public void Ungroup()
        {
            var parts = new List<Shape>();
            foreach (Shape s in Ordered(Selection))
            {
                // Shapes that return null are not split; they stay in the document but drop out of
                // the new selection.
                List<Shape> ex = s.Explode();
                if (ex == null) continue;
                int at = doc.Shapes.IndexOf(s);
                doc.Shapes.RemoveAt(at);
                doc.Shapes.InsertRange(at, ex);
                parts.AddRange(ex);
            }
            // If nothing was split, no undo step is recorded and the selection is unchanged.
            if (parts.Count == 0) return;
            Selection.Clear(); Selection.AddRange(parts);
            Commit();
            SelectionChangedNow();
        }

        public void BringSelectionToFront()
        {
            var items = Ordered(Selection);
            if (items.Count == 0) return;
            doc.Shapes.RemoveAll(items.Contains);
            // Appending to the end puts the items last in the list, where HitTest tries them first
            // among equal Z.
            doc.Shapes.AddRange(items);
            Commit();
        }

        public void SendSelectionToBack()
        {
            var items = Ordered(Selection);
            if (items.Count == 0) return;
            doc.Shapes.RemoveAll(items.Contains);
            doc.Shapes.InsertRange(0, items);
            Commit();
        }

        /// <summary>Выравнивание по границам выделения; один объект — по листу.</summary>
        public void AlignSelection(AlignMode mode)
        {
            if (Selection.Count == 0) return;
            // A single shape is aligned to the sheet; several shapes are aligned to their combined
            // bounds.
            RectangleF t = Selection.Count == 1 ? new RectangleF(0, 0, doc.PageWidth, doc.PageHeight) : SelBounds(Selection);
            foreach (Shape s in Selection)
            {
                RectangleF b = s.GetBounds();
                switch (mode)
                {
                    case AlignMode.Left: s.Move(t.Left - b.Left, 0); break;
                    case AlignMode.CenterH: s.Move(t.X + t.Width / 2 - (b.X + b.Width / 2), 0); break;
                    case AlignMode.Right: s.Move(t.Right - b.Right, 0); break;
                    case AlignMode.Top: s.Move(0, t.Top - b.Top); break;
                    case AlignMode.Middle: s.Move(0, t.Y + t.Height / 2 - (b.Y + b.Height / 2)); break;
                    case AlignMode.Bottom: s.Move(0, t.Bottom - b.Bottom); break;
                }
            }
            Commit();
        }

        /// <summary>Равные промежутки между границами трёх и более объектов; крайние остаются на месте.</summary>
        public void DistributeSelection(bool horizontal)
        {
            if (Selection.Count < 3) return;
            Func<RectangleF, float> start = r => horizontal ? r.Left : r.Top, size = r => horizontal ? r.Width : r.Height;
            // Shapes are sorted by their leading edge; the first and last keep their places.
            var items = Selection.OrderBy(s => start(s.GetBounds())).ToList();
            RectangleF first = items[0].GetBounds(), last = items[items.Count - 1].GetBounds();
            // Gap = (span − sum of sizes)/(n − 1); for widths of 10 at lefts 0, 15 and 50, the
            // span is 60, the gap is 15 and the middle shape moves to 25.
            float gap = (start(last) + size(last) - start(first) - items.Sum(s => size(s.GetBounds()))) / (items.Count - 1);
            float pos = start(first) + size(first) + gap;
            for (int i = 1; i < items.Count - 1; i++)
            {
                RectangleF b = items[i].GetBounds();
                if (horizontal) items[i].Move(pos - b.Left, 0); else items[i].Move(0, pos - b.Top);
                // pos moves past each shape's size plus one gap to the next leading edge.
                pos += size(b) + gap;
            }
            Commit();
        }

        // ------------------------------------------------------------ инструменты
        public static string ToolName(ToolKind t)
        {
            // Status-bar hint shown for each tool; unlisted tools show their enum name.
            switch (t)
            {
                case ToolKind.Select: return "Выбор: щелчок — объект, Ctrl+щелчок — добавить, рамка — несколько, перетаскивание — перенос";
                case ToolKind.Wall: return "Стена: щёлкайте вершины; Enter, двойной или правый щелчок — завершить, щелчок по первой точке — замкнуть";
                case ToolKind.Stairs: return "Лестница: протяните от начала марша к его концу";
                case ToolKind.Door: return "Дверь: щёлкните на стене — проём встанет в стену";
                case ToolKind.Window: return "Окно: щёлкните на стене — окно встанет в стену";
                case ToolKind.Line: return "Отрезок: щёлкните начало и конец";
                case ToolKind.Polyline: return "Полилиния: щёлкайте вершины; Enter или двойной щелчок — завершить, первая точка — замкнуть";
                case ToolKind.Rect: return "Прямоугольник: протяните мышью";
                case ToolKind.Ellipse: return "Эллипс: протяните мышью";
                case ToolKind.Text: return "Текст: щёлкните в месте надписи и введите текст";
                case ToolKind.Dimension: return "Размер: две точки, затем третий щелчок — отступ размерной линии";
                case ToolKind.PathMain: return "Стрелка: щёлкайте точки пути; Enter или двойной щелчок — завершить";
                case ToolKind.RoomAuto: return "Помещение по щелчку: щёлкните внутри комнаты — контур найдётся по стенам";
                case ToolKind.RoomPoly: return "Контур помещения: щёлкайте углы (не меньше трёх); Enter — завершить";
                case ToolKind.RoomRect: return "Прямоугольное помещение: протяните мышью";
                case ToolKind.Plot: return "Участок: щёлкайте поворотные точки; Enter или первая точка — завершить";
                case ToolKind.Network: return "Сеть: щёлкайте точки трассы; Enter или двойной щелчок — завершить";
                case ToolKind.Well: return "Колодец: щёлкните в месте колодца";
                case ToolKind.Sign: return "Условный знак: щёлкните в месте установки. R — повернуть, Esc — выход";
                case ToolKind.Image: return "Подложка: протяните область, в которую вписать изображение";
                case ToolKind.MeasureDist: return "Расстояние: щёлкните две точки";
                case ToolKind.MeasureArea: return "Площадь: щёлкайте точки контура; Enter или двойной щелчок — результат";
                default: return t.ToString();
            }
        }

        public void SetTool(ToolKind t)
        {
            // Reverts unfinished live edits and clears tool points before switching; paste mode
            // also ends.
            CancelTool();
            paste = null;
            Tool = t;
            signRotation = 0;
            // Drawing tools start with an empty selection.
            if (t != ToolKind.Select) { Selection.Clear(); SelectionChangedNow(); }
            if (ToolChanged != null) ToolChanged(this, EventArgs.Empty);
            Say(ToolName(t));
            Focus();
            Invalidate();
        }

        /// <summary>Последняя точка инструмента — опора для орто.</summary>
        PointF? LastPoint { get { return pts.Count > 0 ? pts[pts.Count - 1] : (PointF?)null; } }

        void CancelTool()
        {
            // правка «вживую» (перенос, ручка) не доведена до Commit — объекты возвращаются
            if ((drag == Drag.Move || drag == Drag.Grip) && dragMoved) Revert();
            // Clears tool points, the drag state, guides and snap markers, so the next click
            // starts fresh.
            pts.Clear(); drag = Drag.None; guides.Clear(); snapMark = null; trackFrom = null; Invalidate();
        }

        static bool IsPolyTool(ToolKind t)
        {
            // Tools that collect any number of points and finish on Enter, a double or right
            // click, or a click on the first point.
            return t == ToolKind.Wall || t == ToolKind.Polyline || t == ToolKind.PathMain || t == ToolKind.Network
                || t == ToolKind.Plot || t == ToolKind.RoomPoly || t == ToolKind.MeasureArea;
        }
        static bool IsDragTool(ToolKind t)
        {
            // Tools defined by two points: mouse-down and mouse-up.
            return t == ToolKind.Rect || t == ToolKind.Ellipse || t == ToolKind.RoomRect || t == ToolKind.Stairs || t == ToolKind.Image;
        }
        /// <summary>
        /// Closed-outline tools need three points; all others need two.
        /// </summary>
        static int MinPoints(ToolKind t) { return t == ToolKind.Plot || t == ToolKind.RoomPoly || t == ToolKind.MeasureArea ? 3 : 2; }

        RoomShape NewRoom(IEnumerable<PointF> outline)
        {
            // A clone of RoomPreset carries the preset's properties into the new room without
            // changing the preset.
            RoomShape r = RoomPreset != null ? (RoomShape)RoomPreset.Clone() : new RoomShape();
            r.Points = outline.ToList();
            r.Floor = CurrentFloor ?? ""; r.Apartment = CurrentApartment ?? "";
            // Numbered after the existing rooms with the same floor and apartment, with null
            // treated as empty.
            r.Number = NextNumber(doc.AllShapesDeep().OfType<RoomShape>().Where(x => (x.Floor ?? "") == r.Floor && (x.Apartment ?? "") == r.Apartment).Select(x => x.Number));
            return r;
        }

        static string NextNumber(IEnumerable<string> numbers)
        {
            int max = 0, n;
            // Only parts that parse as integers count; for {"1", "3", "2a"} the result is "4", and
            // with no numbers it is "1".
            foreach (string s in numbers) if (int.TryParse((s ?? "").Trim(), out n)) max = Math.Max(max, n);
            return (max + 1).ToString();
        }

        /// <summary>Объект, который получится из точек инструмента (для показа и для добавления).</summary>
        Shape Build(List<PointF> p, bool closed)
        {
            // The first switch handles point-list tools; the rest fall through to a rectangle
            // spanned by the first two points.
            switch (Tool)
            {
                case ToolKind.Wall:
                    // Thickness is converted from metres to sheet mm; the wall is closed only with
                    // more than two points.
                    var w = new WallShape { Thickness = M2P(WallThicknessM), Material = WallMat, Closed = closed && p.Count > 2 };
                    w.Points.AddRange(p); return w;
                case ToolKind.Polyline: var pl = new PolylineShape { Closed = closed && p.Count > 2 }; pl.Points.AddRange(p); return pl;
                case ToolKind.MeasureArea: var ma = new PolylineShape { Closed = true, Color = Theme.Accent }; ma.Points.AddRange(p); return ma;
                case ToolKind.PathMain: var pa = new PathShape(); pa.Points.AddRange(p); return pa;
                case ToolKind.Network: var n = new NetworkShape { Network = CurrentNetwork }; n.Points.AddRange(p); return n;
                case ToolKind.Plot: var pt = new PlotShape(); pt.Points.AddRange(p); return pt;
                // With fewer than three points there is no room, so the preview is skipped and
                // AddNew ignores it.
                case ToolKind.RoomPoly: return p.Count > 2 ? NewRoom(p) : null;
                // Only the first two points are used; the colour tells a drawn segment from a
                // measurement.
                case ToolKind.Line: case ToolKind.MeasureDist: return new LineShape(p[0], p[1]) { Color = Tool == ToolKind.Line ? Color.Black : Theme.Accent };
                case ToolKind.Dimension:
                    var d = new DimensionShape(p[0], p[1]);
                    if (p.Count > 2)
                    {
                        // отступ — проекция третьей точки на нормаль к измеряемому отрезку (как в DimensionShape)
                        float len = Math.Max(1e-6f, Geo.Dist(p[0], p[1]));
                        // Signed cross product divided by length: the third point's distance from
                        // the measured line, signed by side; for (0,0)–(10,0) with a third point
                        // at (5,−4), the offset is 4.
                        d.Offset = ((p[2].X - p[0].X) * (p[1].Y - p[0].Y) - (p[2].Y - p[0].Y) * (p[1].X - p[0].X)) / len;
                    }
                    return d;
            }
            // Normalised so a drag in any direction gives a positive width and height.
            RectangleF r = RectangleF.FromLTRB(Math.Min(p[0].X, p[1].X), Math.Min(p[0].Y, p[1].Y), Math.Max(p[0].X, p[1].X), Math.Max(p[0].Y, p[1].Y));
            switch (Tool)
            {
                case ToolKind.Rect: return new RectShape(r);
                case ToolKind.Ellipse: return new EllipseShape(r);
                case ToolKind.RoomRect: return NewRoom(Geo.Corners(r));
                case ToolKind.Stairs:
                    float l = Geo.Dist(p[0], p[1]);
                    // Stairs run from the drag start to its end with a 1.2 m width and one step
                    // per 0.3 m, at least 2; at Scale 100, a 30 mm drag is 3 m and gives 10 steps.
                    return new StairsShape { X = (p[0].X + p[1].X) / 2, Y = (p[0].Y + p[1].Y) / 2, Length = l, Width = M2P(1.2f),
                        Angle = Geo.Angle(p[0], p[1]), Steps = Math.Max(2, (int)Math.Round(P2M(l) / 0.3f)) };
                case ToolKind.Image:
                    // Without a pending image of positive size this returns null, so nothing is
                    // added.
                    if (PendingImage == null || PendingImageSize.Width <= 0 || PendingImageSize.Height <= 0) return null;
                    // k is the smaller ratio, so the image keeps its aspect ratio inside the
                    // dragged rectangle, anchored at the top-left corner.
                    float k = Math.Min(r.Width / PendingImageSize.Width, r.Height / PendingImageSize.Height);
                    return new ImageShape { Data = PendingImage, X = r.X, Y = r.Y, W = PendingImageSize.Width * k, H = PendingImageSize.Height * k };
            }
            return null;
        }

        /// <summary>Проём в ближайшую стену у точки или null, если стены рядом нет.</summary>
        OpeningBase BuildOpening(PointF p)
        {
            // Nearest segment over all visible walls from doc.AllShapesDeep().
            WallShape best = null; PointF a = PointF.Empty, b = PointF.Empty; float bd = float.MaxValue;
            foreach (WallShape w in doc.AllShapesDeep().OfType<WallShape>().Where(doc.IsVisible))
            {
                var wp = new List<PointF>(w.Points);
                // A closed wall also gets its closing segment back to the first point.
                if (w.Closed && wp.Count > 2) wp.Add(wp[0]);
                for (int i = 1; i < wp.Count; i++)
                {
                    // Half the thickness is subtracted, so a click on either face of the wall
                    // counts as zero distance.
                    float d = Geo.DistSeg(p, wp[i - 1], wp[i]) - w.Thickness / 2;
                    if (d < bd) { bd = d; best = w; a = wp[i - 1]; b = wp[i]; }
                }
            }
            // The nearest wall face must be within 10 screen pixels.
            if (best == null || bd > Tol(10)) return null;
            float dx = b.X - a.X, dy = b.Y - a.Y, l2 = Math.Max(1e-9f, dx * dx + dy * dy);
            // Projection parameter clamped to 0–1, so the opening centre always lies on the
            // segment.
            float t = Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2));
            OpeningBase o = Tool == ToolKind.Door
                ? new DoorShape { Width = M2P(DoorWidthM), Double = DoorDouble, OpeningOnly = DoorOpening }
                : (OpeningBase)new WindowShape { Length = M2P(WindowLenM) };
            o.X = a.X + dx * t; o.Y = a.Y + dy * t;
            // The opening follows the direction of the wall segment.
            o.Angle = Geo.Angle(a, b);
            // проём закрывает и контурные линии стены
            o.WallThickness = best.Thickness + 2 * best.LineWidth;
            return o;
        }

        void AddNew(Shape s)
        {
            // Null is ignored, so builders can return null to reject input.
            if (s == null) return;
            doc.Shapes.Add(s);
            Commit();
        }

        void FinishPoly(bool closed)
        {
            // Too few points cancels the whole input instead of adding an incomplete object.
            if (pts.Count < MinPoints(Tool)) { CancelTool(); return; }
            if (Tool == ToolKind.MeasureArea)
            {
                // k converts sheet mm to metres, and area scales by k²; at Scale 100, k = 0.1, so
                // 100 mm² of sheet is 1 m².
                float k = P2M(1);
                // The perimeter includes the closing segment back to the first point.
                Say("Площадь: " + Fmt.Area(Geo.Area(pts) * k * k) + " м², периметр: " + Fmt.M(Geo.Length(pts.Concat(new[] { pts[0] }).ToList()) * k) + " м");
            }
            else AddNew(Build(new List<PointF>(pts), closed));
            pts.Clear();
            Invalidate();
        }

        void ToolClick(PointF p)
        {
            switch (Tool)
            {
                case ToolKind.Door:
                case ToolKind.Window:
                    var o = BuildOpening(p);
                    if (o == null) Say("Рядом нет стены: щёлкните на стене или у её грани.");
                    else AddNew(o);
                    return;
                case ToolKind.Text:
                    // A null or empty result adds nothing.
                    string text = Dialogs.InputText("Текст", "Текст надписи:", "");
                    if (!string.IsNullOrEmpty(text)) AddNew(new TextShape { Text = text, X = p.X, Y = p.Y });
                    return;
                case ToolKind.RoomAuto:
                    string err;
                    // When no outline is found, RoomDetector returns null together with a message
                    // for the status bar.
                    var ring = RoomDetector.Detect(doc, p, out err);
                    if (ring == null) { Say(err); return; }
                    var room = NewRoom(ring);
                    AddNew(room);
                    Say(room.Kind + ": " + room.AreaText + " м²");
                    return;
                case ToolKind.Well:
                    // The well number continues the numbering of wells in the current network
                    // only.
                    AddNew(new WellShape { Network = CurrentNetwork, X = p.X, Y = p.Y,
                        Number = NextNumber(doc.AllShapesDeep().OfType<WellShape>().Where(w => w.Network == CurrentNetwork).Select(w => w.Number)) });
                    return;
                case ToolKind.Sign:
                    AddNew(new SymbolShape { Code = SignCode, Size = SignSize, X = p.X, Y = p.Y, Rotation = signRotation });
                    return;
            }
            if (IsPolyTool(Tool))
            {
                // щелчок по первой точке замыкает контур
                if (pts.Count >= MinPoints(Tool) && Geo.Dist(p, pts[0]) <= Tol(8)) { FinishPoly(true); return; }
                // Any other click on a point tool just adds a vertex; the object is built when the
                // tool finishes.
                pts.Add(p);
                return;
            }
            pts.Add(p);
            // A dimension waits for a third click that sets the offset.
            int need = Tool == ToolKind.Dimension ? 3 : 2;
            if (pts.Count < need) return;
            if (Tool == ToolKind.MeasureDist) Say("Расстояние: " + Fmt.M(P2M(Geo.Dist(pts[0], pts[1]))) + " м");
            else AddNew(Build(new List<PointF>(pts), false));
            // Points are cleared so the next click starts a new object.
            pts.Clear();
        }

        // ------------------------------------------------------------ привязки
        /// <summary>Точка с учётом привязок: к объектам, отслеживания, сетки и орто от from.</summary>
        PointF Snap(PointF p, PointF? from, IEnumerable<Shape> skip = null)
        {
            // Markers are reset on each call and set again only when a snap happens.
            snapMark = null; trackFrom = null;
            var exclude = new HashSet<Shape>(skip ?? Enumerable.Empty<Shape>());
            if (OSnap || Tracking)
            {
                // The nearest snap point within 8 px wins; the tool's own points also count, and
                // later ones win ties.
                PointF? best = null; float bd = Tol(8);
                foreach (Shape s in doc.Shapes.Where(x => doc.IsVisible(x) && !exclude.Contains(x)))
                    foreach (PointF q in s.SnapPoints())
                    {
                        float d = Geo.Dist(p, q);
                        if (d <= bd) { bd = d; best = q; }
                    }
                foreach (PointF q in pts) if (Geo.Dist(p, q) <= bd) { bd = Geo.Dist(p, q); best = q; }
                // Tracking records the point found even when object snap is off.
                if (best != null && Tracking && !tracked.Contains(best.Value))
                {
                    tracked.Add(best.Value);
                    if (tracked.Count > 5) tracked.RemoveAt(0);
                }
                // An object snap returns at once, so grid and ortho are not applied on top of it.
                if (best != null && OSnap) { snapMark = best; return best.Value; }
            }
            if (Tracking)
            {
                float tol = Tol(6);
                // The newest tracked point is tried first; the first match aligns just one axis.
                foreach (PointF t in tracked.AsEnumerable().Reverse())
                {
                    if (Math.Abs(p.X - t.X) <= tol) { p = new PointF(t.X, p.Y); trackFrom = t; break; }
                    if (Math.Abs(p.Y - t.Y) <= tol) { p = new PointF(p.X, t.Y); trackFrom = t; break; }
                }
            }
            // The grid is skipped after a tracking alignment so rounding does not undo it; with
            // step 5, 12.4 becomes 10.
            if (GridSnap && trackFrom == null && doc.GridStep > 0)
                p = new PointF((float)Math.Round(p.X / doc.GridStep) * doc.GridStep, (float)Math.Round(p.Y / doc.GridStep) * doc.GridStep);
            if (Ortho && from != null)
            {
                PointF f = from.Value;
                // Ortho keeps the larger of the two offsets from `from`, forcing a horizontal or
                // vertical line.
                p = Math.Abs(p.X - f.X) >= Math.Abs(p.Y - f.Y) ? new PointF(p.X, f.Y) : new PointF(f.X, p.Y);
            }
            return p;
        }

        /// <summary>Alt временно отключает умные направляющие.</summary>
        protected virtual bool GuidesSuspended { get { return (ModifierKeys & Keys.Alt) == Keys.Alt; } }

        /// <summary>Поправка сдвига, при которой края и центры выделения ложатся на края и центры соседей и листа.</summary>
        PointF GuideAdjust(PointF delta)
        {
            // Guides are rebuilt on each call, so stale lines disappear when nothing matches.
            guides.Clear();
            if (!SmartGuides || GuidesSuspended) return delta;
            // Needs the selection at its original place; the caller undoes the previous offset
            // first.
            RectangleF b = SelBounds(Selection);
            b.Offset(delta.X, delta.Y);
            // Targets are the visible unselected shapes plus the sheet itself.
            var targets = doc.Shapes.Where(s => doc.IsVisible(s) && !Selection.Contains(s)).Select(s => s.GetBounds()).ToList();
            targets.Add(new RectangleF(0, 0, doc.PageWidth, doc.PageHeight));
            float tol = Tol(6);
            // Starting above tol means only matches within tol are used; each axis takes its
            // smallest difference independently.
            float bestX = tol + 1, bestY = tol + 1, dx = 0, dy = 0;
            float gx = 0, gy = 0;
            foreach (RectangleF t in targets)
            {
                // Left, centre and right of every target are compared with the selection's left,
                // centre and right.
                foreach (float tx in new[] { t.Left, t.X + t.Width / 2, t.Right })
                    foreach (float sx in new[] { b.Left, b.X + b.Width / 2, b.Right })
                        if (Math.Abs(tx - sx) < bestX) { bestX = Math.Abs(tx - sx); dx = tx - sx; gx = tx; }
                foreach (float ty in new[] { t.Top, t.Y + t.Height / 2, t.Bottom })
                    foreach (float sy in new[] { b.Top, b.Y + b.Height / 2, b.Bottom })
                        if (Math.Abs(ty - sy) < bestY) { bestY = Math.Abs(ty - sy); dy = ty - sy; gy = ty; }
            }
            // At most one guide per axis, drawn across the whole sheet.
            if (bestX <= tol) { guides.Add(Tuple.Create(new PointF(gx, 0), new PointF(gx, doc.PageHeight))); delta.X += dx; }
            if (bestY <= tol) { guides.Add(Tuple.Create(new PointF(0, gy), new PointF(doc.PageWidth, gy))); delta.Y += dy; }
            return delta;
        }

        // ------------------------------------------------------------ мышь
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            PointF raw = S2W(e.Location);
            // The middle button pans in every mode.
            if (e.Button == MouseButtons.Middle) { drag = Drag.Pan; panFrom = e.Location; return; }
            if (paste != null)
            {
                // In paste mode, a left click places the shapes and other buttons are ignored.
                if (e.Button == MouseButtons.Left) PlacePaste(Snap(raw, null));
                return;
            }
            if (e.Button == MouseButtons.Right) { RightClick(e.Location, raw); return; }
            if (e.Button != MouseButtons.Left) return;

            if (Tool == ToolKind.Select) { SelectDown(raw); return; }
            // Tool points are snapped, with ortho measured from the last placed point.
            PointF p = Snap(raw, LastPoint);
            // The first click of the double click has already added its point, so the second click
            // only finishes the open shape.
            if (IsPolyTool(Tool) && e.Clicks >= 2) { FinishPoly(false); return; }
            // Drag tools remember the start point; the object is built on mouse-up.
            if (IsDragTool(Tool)) { drag = Drag.Tool; dragStart = dragLast = p; return; }
            ToolClick(p);
            Invalidate();
        }

        void SelectDown(PointF p)
        {
            dragStart = dragLast = p; dragMoved = false;
            if (Selection.Count == 1)
            {
                // With one shape selected, its grips are checked before hit testing, within 6 px.
                PointF[] g = Selection[0].Grips();
                for (int i = 0; i < g.Length; i++)
                    if (Geo.Dist(g[i], p) <= Tol()) { drag = Drag.Grip; gripIndex = i; return; }
            }
            Shape hit = HitTest(p);
            bool ctrl = (ModifierKeys & Keys.Control) == Keys.Control;
            if (hit == null)
            {
                // A click on empty space clears the selection unless Ctrl is held, then starts a
                // selection band.
                if (!ctrl && Selection.Count > 0) { Selection.Clear(); SelectionChangedNow(); }
                drag = Drag.Band; band = new RectangleF(p, SizeF.Empty);
                return;
            }
            if (ctrl)
            {
                // Ctrl toggles the shape in or out of the selection and starts no drag.
                if (!Selection.Remove(hit)) Selection.Add(hit);
                SelectionChangedNow();
                return;
            }
            // Clicking a shape that is already selected keeps the whole selection, so everything
            // moves together.
            if (!Selection.Contains(hit)) { Selection.Clear(); Selection.Add(hit); SelectionChangedNow(); }
            drag = Drag.Move;
        }

        void RightClick(Point screen, PointF p)
        {
            // A right click finishes an open polyline tool, leaving it unclosed.
            if (IsPolyTool(Tool) && pts.Count > 0) { FinishPoly(false); return; }
            if (Tool != ToolKind.Select) return;
            Shape hit = HitTest(p);
            if (hit == null) return;
            // Right-clicking an unselected shape selects only that shape before the menu opens.
            if (!Selection.Contains(hit)) { Selection.Clear(); Selection.Add(hit); SelectionChangedNow(); }
            if (SelectionMenu != null) SelectionMenu.Show(this, screen);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            PointF raw = S2W(e.Location);
            if (drag == Drag.Pan)
            {
                // Pans by the pixel distance since the last move event.
                offset = new PointF(offset.X + e.X - panFrom.X, offset.Y + e.Y - panFrom.Y);
                panFrom = e.Location;
                ViewChangedNow();
                return;
            }
            switch (drag)
            {
                case Drag.Move:
                    // The offset is measured from dragStart and rounded to the grid as a whole, so
                    // shapes move in whole grid steps from where they started.
                    PointF delta = new PointF(raw.X - dragStart.X, raw.Y - dragStart.Y);
                    if (GridSnap && doc.GridStep > 0)
                        delta = new PointF((float)Math.Round(delta.X / doc.GridStep) * doc.GridStep, (float)Math.Round(delta.Y / doc.GridStep) * doc.GridStep);
                    // сдвиг считается от начала перетаскивания; объекты уже сдвинуты на dragLast − dragStart
                    foreach (Shape s in Selection) s.Move(-(dragLast.X - dragStart.X), -(dragLast.Y - dragStart.Y));
                    // Guides are found after the previous offset is undone, matching what
                    // GuideAdjust expects.
                    delta = GuideAdjust(delta);
                    foreach (Shape s in Selection) s.Move(delta.X, delta.Y);
                    // Records the total offset applied, so the next move can undo it.
                    dragLast = new PointF(dragStart.X + delta.X, dragStart.Y + delta.Y);
                    // Once any non-zero offset has been applied this stays true, even if the
                    // shapes come back, so mouse-up commits.
                    dragMoved |= delta.X != 0 || delta.Y != 0;
                    break;
                case Drag.Grip:
                    // Snapping skips the selected shape so a grip does not snap to its own points.
                    Selection[0].SetGrip(gripIndex, Snap(raw, null, Selection));
                    dragMoved = true;
                    break;
                case Drag.Band:
                    // The band is normalised so it can be dragged in any direction.
                    band = RectangleF.FromLTRB(Math.Min(dragStart.X, raw.X), Math.Min(dragStart.Y, raw.Y), Math.Max(dragStart.X, raw.X), Math.Max(dragStart.Y, raw.Y));
                    break;
                case Drag.Tool:
                    // Ortho is measured from the drag start.
                    dragLast = Snap(raw, dragStart);
                    break;
                default:
                    // At rest, paste previews snap without ortho, Select uses the raw point, and
                    // tools snap with ortho from the last point.
                    cursor = paste != null ? Snap(raw, null)
                        : Tool == ToolKind.Select ? raw : Snap(raw, LastPoint);
                    break;
            }
            // During gestures other than tool drags, the cursor follows the raw pointer.
            if (drag != Drag.None && drag != Drag.Tool) cursor = raw;
            if (CursorMoved != null) CursorMoved(raw);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Drag was = drag;
            // The gesture is reset before handling so later calls see an idle canvas.
            drag = Drag.None;
            guides.Clear();
            if (Tool == ToolKind.Select) { snapMark = null; trackFrom = null; }
            switch (was)
            {
                case Drag.Move:
                case Drag.Grip:
                    // Commits only if something moved, so a plain click adds no undo step.
                    if (dragMoved) { Commit(); SelectionChangedNow(); }
                    break;
                case Drag.Band:
                    // The band selects only shapes whose bounds lie wholly inside it; a click with
                    // no drag leaves the selection as it is.
                    if (band.Width > 0 || band.Height > 0)
                    {
                        Selection.Clear();
                        Selection.AddRange(Pickable().Where(s => band.Contains(s.GetBounds())));
                        SelectionChangedNow();
                    }
                    break;
                case Drag.Tool:
                    // Needs at least 3 screen pixels of drag, so a plain click does not create a
                    // zero-size object.
                    if (Geo.Dist(dragStart, dragLast) * zoom >= 3)
                    {
                        AddNew(Build(new List<PointF> { dragStart, dragLast }, false));
                        // An image is placed once, after which the tool returns to Select.
                        if (Tool == ToolKind.Image) { PendingImage = null; SetTool(ToolKind.Select); }
                    }
                    break;
            }
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each wheel notch zooms by a factor of 1.2 about the pointer.
            ZoomAt(e.Delta > 0 ? 1.2f : 1 / 1.2f, e.Location);
        }

        // ------------------------------------------------------------ клавиатура
        protected override bool IsInputKey(Keys keyData)
        {
            Keys k = keyData & Keys.KeyCode;
            // Without this, Enter, Escape and Delete would be handled by the form and never reach
            // OnKeyDown.
            return k == Keys.Enter || k == Keys.Escape || k == Keys.Delete || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Ctrl and Alt combinations are left to other handlers.
            if (e.Control || e.Alt) return;
            switch (e.KeyCode)
            {
                case Keys.Escape:
                    // Escape first cancels input in progress, then leaves the current tool, and
                    // last clears the selection.
                    if (paste != null || pts.Count > 0 || drag != Drag.None) { paste = null; CancelTool(); Say(ToolName(Tool)); }
                    else if (Tool != ToolKind.Select) SetTool(ToolKind.Select);
                    else if (Selection.Count > 0) { Selection.Clear(); SelectionChangedNow(); }
                    break;
                case Keys.Enter:
                    if (IsPolyTool(Tool)) FinishPoly(false);
                    break;
                case Keys.Delete: DeleteSelection(); break;
                case Keys.R:
                    // R rotates the sign preview in 90° steps, or rotates the selection in the
                    // Select tool.
                    if (Tool == ToolKind.Sign) { signRotation = (signRotation + 90) % 360; Invalidate(); }
                    else if (Tool == ToolKind.Select) RotateSelection(90);
                    break;
                case Keys.F3: OSnap = !OSnap; Toggled(); break;
                case Keys.F6: SmartGuides = !SmartGuides; Toggled(); break;
                case Keys.F7: ShowGrid = !ShowGrid; Toggled(); break;
                case Keys.F8: Ortho = !Ortho; Toggled(); break;
                case Keys.F9: GridSnap = !GridSnap; Toggled(); break;
                // Turning tracking off also forgets the recorded points.
                case Keys.F11: Tracking = !Tracking; if (!Tracking) tracked.Clear(); Toggled(); break;
            }
        }

        void Toggled() { if (TogglesChanged != null) TogglesChanged(this, EventArgs.Empty); Invalidate(); }

        // ------------------------------------------------------------ отрисовка
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(DarkBg ? Color.FromArgb(45, 48, 52) : BackColor);
            // Set on each paint so LayerConverter reads the document of the canvas on screen.
            PlanDocument.Current = doc;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            GraphicsState st = g.Save();
            // After these transforms, all drawing is in sheet millimetres.
            g.TranslateTransform(offset.X, offset.Y);
            g.ScaleTransform(zoom, zoom);
            // The shadow is offset by 4 screen pixels at any zoom.
            using (var shadow = new SolidBrush(Color.FromArgb(60, 0, 0, 0)))
                g.FillRectangle(shadow, 4 / zoom, 4 / zoom, doc.PageWidth, doc.PageHeight);
            var ctx = new RenderCtx { Doc = doc, Mono = Mono, ScreenHints = RoomHints, PageColor = DarkBg ? Color.Black : Color.White };
            // Draw order: page, grid, shapes, then the editing overlay on top.
            doc.RenderPage(g, ctx);
            if (ShowGrid) DrawGrid(g);
            doc.RenderShapes(g, ctx);
            DrawOverlay(g, ctx);
            g.Restore(st);
            base.OnPaint(e);
        }

        void DrawGrid(Graphics g)
        {
            float step = doc.GridStep;
            if (step <= 0) return;
            // не гуще 6 пикселей: кратное шагу сетки
            while (step * zoom < 6) step *= 5;
            // A width-0 pen draws one-pixel lines regardless of the scale transform.
            using (var p = new Pen(DarkBg ? Color.FromArgb(60, 70, 80) : Color.FromArgb(225, 230, 236), 0))
            {
                for (float x = 0; x <= doc.PageWidth; x += step) g.DrawLine(p, x, 0, x, doc.PageHeight);
                for (float y = 0; y <= doc.PageHeight; y += step) g.DrawLine(p, 0, y, doc.PageWidth, y);
            }
        }

        void DrawOverlay(Graphics g, RenderCtx ctx)
        {
            Color acc = Theme.Accent;
            // Line widths are divided by zoom so the overlay looks the same at every zoom.
            using (var sel = new Pen(acc, 1.2f / zoom) { DashPattern = new[] { 4f, 3f } })
                foreach (Shape s in Selection)
                {
                    RectangleF b = s.GetBounds();
                    g.DrawRectangle(sel, b.X, b.Y, b.Width, b.Height);
                }
            // Grip squares are 7 screen pixels wide and shown only for a single selected shape.
            if (Selection.Count == 1)
                using (var gb = new SolidBrush(Color.White))
                using (var gp = new Pen(acc, 1 / zoom))
                    foreach (PointF q in Selection[0].Grips())
                    {
                        float r = 3.5f / zoom;
                        g.FillRectangle(gb, q.X - r, q.Y - r, 2 * r, 2 * r);
                        g.DrawRectangle(gp, q.X - r, q.Y - r, 2 * r, 2 * r);
                    }
            if (drag == Drag.Band)
                using (var bb = new SolidBrush(Color.FromArgb(40, acc)))
                using (var bp = new Pen(acc, 1 / zoom))
                {
                    g.FillRectangle(bb, band);
                    g.DrawRectangle(bp, band.X, band.Y, band.Width, band.Height);
                }
            using (var gl = new Pen(Color.Magenta, 1 / zoom))
                foreach (var l in guides) g.DrawLine(gl, l.Item1, l.Item2);

            // что получится следующим щелчком
            Shape ghost = null;
            if (paste != null)
            {
                // The preview draws clones, so the pending shapes move only when the paste is
                // placed.
                foreach (Shape s in paste)
                {
                    Shape c = s.Clone();
                    c.Move(cursor.X - pasteRef.X, cursor.Y - pasteRef.Y);
                    c.Draw(g, ctx);
                }
            }
            else if (drag == Drag.Tool) ghost = Build(new List<PointF> { dragStart, dragLast }, false);
            else if (Tool == ToolKind.Door || Tool == ToolKind.Window) ghost = BuildOpening(cursor);
            else if (Tool == ToolKind.Sign) ghost = new SymbolShape { Code = SignCode, Size = SignSize, X = cursor.X, Y = cursor.Y, Rotation = signRotation };
            else if (pts.Count > 0 && (IsPolyTool(Tool) || Tool == ToolKind.Line || Tool == ToolKind.MeasureDist || Tool == ToolKind.Dimension))
            {
                // The cursor is added as a tentative point; for a dimension with two points, this
                // previews the offset.
                var p = new List<PointF>(pts) { cursor };
                if (p.Count >= 2) ghost = Build(p, false);
            }
            // Exceptions from preview drawing are swallowed, so painting still completes.
            if (ghost != null) try { ghost.Draw(g, ctx); } catch { }

            // Dashed line from the tracked point to the cursor shows the current alignment.
            if (trackFrom != null)
                using (var tp = new Pen(Color.Green, 1 / zoom) { DashPattern = new[] { 2f, 3f } })
                    g.DrawLine(tp, trackFrom.Value, cursor);
            if (snapMark != null)
                using (var mp = new Pen(Color.OrangeRed, 1.5f / zoom))
                {
                    float r = 5 / zoom; PointF m = snapMark.Value;
                    g.DrawRectangle(mp, m.X - r, m.Y - r, 2 * r, 2 * r);
                }
        }
    }
}
