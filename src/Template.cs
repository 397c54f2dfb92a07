/*
 * Builds ready-made drawing content for inventory plans. TemplateBuilder makes the sheet
 * decoration (frame, title group, stamp group and north symbol), placed from the document's page
 * size, and keeps user shape sets as separate document files in a per-user folder. SampleBuilder
 * assembles two demonstration documents. The floor plan lays out walls, openings and fixtures in
 * metres converted to sheet millimetres, and room outlines are then found by RoomDetector around
 * seed points. The plot scheme adds a plot, buildings, networks and wells. Both start from Kit,
 * and the plot code depends on Kit's order: frame at index 0, title at 1, stamp at 2.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Inventory
{
    /// <summary>
    /// Готовый коллектив из примитивов БТИ-шаблона:
    /// рамка, штамп, заголовок, север.
    /// </summary>
    public static class TemplateBuilder
    {
        /// <summary>
        /// Makes a black text on the "Оформление" layer; alignment is left unless given.
        /// </summary>
        static TextShape T(string text, float x, float y, float h, bool bold = false,
            TextAlign al = TextAlign.Влево)
        {
            return new TextShape { Text = text, X = x, Y = y, Height = h, Bold = bold,
                Align = al, Color = Color.Black, Layer = "Оформление" };
        }
        /// <summary>
        /// Makes a line on the "Оформление" layer with a default width of 0.25.
        /// </summary>
        static LineShape L(float x1, float y1, float x2, float y2, float w = 0.25f)
        {
            return new LineShape(new PointF(x1, y1), new PointF(x2, y2)) { LineWidth = w, Layer = "Оформление" };
        }
        /// <summary>
        /// Children are built in local coordinates around the origin, and callers place the whole
        /// group with Move afterwards, as Kit does.
        /// </summary>
        static GroupShape Grp(string name, params Shape[] s)
        {
            var g = new GroupShape { Name = name };
            g.Children.AddRange(s);
            return g;
        }

        /// <summary>Рамка листа: от обреза 5 мм, с левым полем 20 мм.</summary>
        public static RectShape Frame(PlanDocument d)
        {
            // The left edge at X = 20 leaves a 20 mm binding margin. W = PageWidth - 25 puts the
            // right edge 5 mm from the page edge: for a 420 mm page, W is 395 and the right edge
            // is at 415. H = PageHeight - 10 leaves 5 mm at top and bottom.
            return new RectShape
            {
                X = 20, Y = 5, W = d.PageWidth - 25, H = d.PageHeight - 10,
                LineWidth = 0.6f, Layer = "Оформление"
            };
        }

        /// <summary>Заголовок посередь верха листа.</summary>
        public static GroupShape Title(PlanDocument d, string floor = "1")
        {
            // Two centred lines at local y 0 and 8. An empty ObjectName falls back to "Объект".
            // BuildPlot rewrites these texts by position, so their order must stay.
            return Grp("Заголовок",
                T("ПОЭТАЖНЫЙ ПЛАН", 0, 0, 6f, true, TextAlign.По_центру),
                T(string.Format("{0}, литера {1}, этаж {2}",
                    string.IsNullOrEmpty(d.ObjectName) ? "Объект" : d.ObjectName, d.Litera, floor),
                    0, 8, 3.2f, false, TextAlign.По_центру));
        }

        /// <summary>Штамп БТИ, 185 на 40 мм.</summary>
        public static GroupShape Stamp(PlanDocument d)
        {
            // Kit places the stamp using the literal numbers 185 and 40, so changing these sizes
            // means changing Kit too.
            const float w = 185, h = 40;
            // The white filled rectangle is listed first. The line at y = 8 runs full width under
            // the organization row. The left block (x < 70) is split into rows at 16, 24 and 32,
            // with labels before x = 25 and values from x = 26. The right block is split at y =
            // 22, and its corner cell from x = 140 is split again at 31 for scale and sheet. Null
            // document fields become empty strings.
            var parts = new List<Shape>
            {
                new RectShape { X = 0, Y = 0, W = w, H = h, LineWidth = 0.5f, Layer="Оформление",
                                Filled = true, FillColor = Color.White },
                L(0, 8, w, 8), L(0, 16, 70, 16), L(0, 24, 70, 24), L(0, 32, 70, 32),
                L(70, 8, 70, h, .4f), L(25, 8, 25, h), L(70, 22, w, 22),
                L(140, 22, 140, h), L(140, 31, w, 31),
                T(d.Organization ?? "", w / 2, 1.8f, 3.2f, true, TextAlign.По_центру),
                T("Исполнил",     1, 9.8f, 2.4f), T(d.Executor ?? "", 26, 9.8f, 2.4f),
                T("Проверил",     1, 17.8f, 2.4f),
                T("Дата",         1, 25.8f, 2.4f), T(d.SurveyDate ?? "", 26, 25.8f, 2.4f),
                T("Инв. №",       1, 33.8f, 2.4f), T(d.InventoryNumber ?? "", 26, 33.8f, 2.4f),
                T(d.FullAddress(), 105, 10, 2.8f, true, TextAlign.По_центру),
                T("Литера " + d.Litera + "   КН " + (d.CadastralNumber ?? ""), 105, 15.5f, 2.4f, false, TextAlign.По_центру),
                T("Поэтажный план", 105, 26, 3.4f, true, TextAlign.По_центру),
                T("Масштаб", 162, 23.5f, 2.2f, false, TextAlign.По_центру),
                T("1:" + d.Scale, 162, 26.5f, 3, true, TextAlign.По_центру),
                T("Лист 1", 162, 33.5f, 2.6f, false, TextAlign.По_центру),
            };
            return Grp("Штамп БТИ", parts.ToArray());
        }

        /// <summary>Готовый коллектив: рамка + штамп + заголовок + север.</summary>
        public static List<Shape> Kit(PlanDocument d)
        {
            // The order here is the index contract used by BuildPlot: frame, title, stamp, then
            // the north symbol.
            var shapes = new List<Shape>();
            shapes.Add(Frame(d));
            // The title group is moved to x = (PageWidth + 20) / 2, y = 10. For a 420 mm page that
            // is x = 220.
            var t = Title(d); t.Move((d.PageWidth + 20) / 2, 10); shapes.Add(t);
            // Right and bottom edges of the stamp land at PageWidth - 5 and PageHeight - 5, the
            // same as the frame's. For a 420 mm page the stamp starts at x = 230.
            var s = Stamp(d); s.Move(d.PageWidth - 5 - 185, d.PageHeight - 5 - 40); shapes.Add(s);
            // The north symbol sits 22 mm in from the right page edge and 22 mm down from the top.
            shapes.Add(new SymbolShape { Code = "NORTH", X = d.PageWidth - 22, Y = 22, Size = 14, Layer = "Оформление" });
            return shapes;
        }

        // ------------------------------------------------------------------
        // ПОЛЬЗОВАТЕЛЬСКИЙ НАБОР: папка с готовыми коллективами на диске.
        // ------------------------------------------------------------------

        public static string UserDir
        {
            get
            {
                // The folder lies under the user's application data and is created on every
                // access. CreateDirectory does nothing when it already exists.
                var d = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Inventory", "Templates");
                System.IO.Directory.CreateDirectory(d);
                return d;
            }
        }

        /// <summary>Сохраняет выделенные объекты в набор под именем.</summary>
        public static void SaveUser(string name, IEnumerable<Shape> shapes)
        {
            // The shapes go into a fresh document as the results of Clone, not as the passed
            // objects.
            var doc = new PlanDocument();
            doc.Shapes.AddRange(shapes.Select(s => s.Clone()));
            // Every character not allowed in file names becomes '_'. The stored name is therefore
            // what UserNames later returns and what LoadUser and DeleteUser expect.
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            doc.Save(System.IO.Path.Combine(UserDir, name + ".ivt"));
        }

        /// <summary>
        /// Lists set names as file names without the ".ivt" extension, sorted with the default
        /// string comparison.
        /// </summary>
        public static List<string> UserNames()
        {
            return System.IO.Directory.GetFiles(UserDir, "*.ivt").Select(System.IO.Path.GetFileNameWithoutExtension)
                .OrderBy(x => x).ToList();
        }

        /// <summary>Возвращает объекты коллектива из файла-набора.</summary>
        public static List<Shape> LoadUser(string name)
        {
            // The name is not cleaned here, so it must already be a stored name such as one from
            // UserNames.
            return PlanDocument.Load(System.IO.Path.Combine(UserDir, name + ".ivt")).Shapes;
        }

        public static void DeleteUser(string name)
        {
            // File.Delete does not throw when the file is absent.
            System.IO.File.Delete(System.IO.Path.Combine(UserDir, name + ".ivt"));
        }
    }

    /// <summary>
    /// Эталонный план: этаж с двумя квартирами и лестничной клеткой, 1:100.
    /// Контуры комнат находит детектор.
    /// </summary>
    public static class SampleBuilder
    {
        /// <summary>
        /// Plan origin is (45, 45) mm, and K = 10 mm per metre gives 1:100. For example, P(11, 13)
        /// is (155, 175).
        /// </summary>
        const float OX = 45, OY = 45, K = 10; // метры → мм на плане
        static PointF P(float xm, float ym) { return new PointF(OX + xm * K, OY + ym * K); }

        /// <summary>
        /// Coordinates come as x, y pairs in metres, and a trailing odd value is ignored. Thickness
        /// is converted with K, so 0.51 m becomes 5.1 mm.
        /// </summary>
        static WallShape W(float t, WallMaterial m, params float[] xy)
        {
            var w = new WallShape { Thickness = t * K, Material = m };
            for (int i = 0; i + 1 < xy.Length; i += 2) w.Points.Add(P(xy[i], xy[i + 1]));
            return w;
        }
        /// <summary>
        /// The door's wall thickness is the wall's metres times K plus 0.3 mm: 0.12 m gives 1.5 and
        /// 0.38 m gives 4.1.
        /// </summary>
        static DoorShape D(float xm, float ym, float wm, float ang, float wallM, bool flip = false, bool mirror = false)
        {
            var p = P(xm, ym);
            return new DoorShape { X = p.X, Y = p.Y, Width = wm * K, Angle = ang,
                WallThickness = wallM * K + 0.3f, Flip = flip, Mirror = mirror,
                Color = Color.FromArgb(0, 140, 0) };
        }
        static WindowShape Win(float xm, float ym, float lm, float ang)
        {
            // The fixed 5.4 mm equals 0.51 × 10 + 0.3, the outer wall's thickness by the same rule
            // as doors. All windows here sit in that wall.
            var p = P(xm, ym); return new WindowShape { X = p.X, Y = p.Y, Length = lm * K, Angle = ang, WallThickness = 5.4f };
        }
        static SymbolShape S(string code, float xm, float ym, float rot = 0, float size = 0)
        {
            var p = P(xm, ym);
            var def = SymbolLib.Get(code);
            // A size of zero or less takes the library's default size for the code.
            return new SymbolShape { Code = code, X = p.X, Y = p.Y, Rotation = rot, Size = size > 0 ? size : def.DefaultSize };
        }
        static void Room(PlanDocument d, float xm, float ym, string apt, string num, string purpose,
            MainAux ma, RoomUsage usage = RoomUsage.Помещение)
        {
            // The detector is seeded at a metre point inside the intended room. When it returns no
            // ring, nothing is added and the error text is not used.
            string err;
            var ring = RoomDetector.Detect(d, P(xm, ym), out err);
            if (ring == null) return;
            var r = new RoomShape { Floor = "1", Apartment = apt, Number = num, Purpose = purpose,
                MainAux = ma, Usage = usage, Height = 2.7f };
            // Common-use rooms are marked non-living and numbered in Roman style.
            if (usage == RoomUsage.Общего_пользования) { r.Living = LivingKind.Нежилая; r.Roman = true; }
            r.Points.AddRange(ring);
            d.Shapes.Add(r);
        }

        public static PlanDocument Build()
        {
            var d = new PlanDocument
            {
                City = "Ханты-Мансийск", Street = "ул. Мира", House = "12", Litera = "А",
                ObjectName = "Жилой дом", Purpose = "Жилое", InventoryNumber = "71-123-45",
                CadastralNumber = "86:12:0101001:345", BuildYear = "1987", Floors = "5",
                WallsMaterial = "Кирпич", Executor = "Иванов И.И."
            };
            PlanDocument.Current = d;
            var s = d.Shapes;
            // Kit goes in first, so the frame, title and stamp take indices 0 to 2.
            s.AddRange(TemplateBuilder.Kit(d));

            var brick = WallMaterial.Кирпичная;
            var part = WallMaterial.Перегородка;

            // Outer wall of 11 by 13 m. The start point is repeated at the end of the list and
            // then removed below, leaving four corners with Closed set.
            s.Add(W(0.51f, brick, 0, 0, 11, 0, 11, 13, 0, 13, 0, 0)); ((WallShape)s[s.Count - 1]).Closed = true;
            ((WallShape)s[s.Count - 1]).Points.RemoveAt(4); // замкнуть по углу: не дублируем ось
            // The 0.38 m wall at y = 6.6 divides apartment 1 (the rooms seeded above it) from
            // apartment 2 and the stair cell below.
            s.Add(W(0.38f, brick, 0, 6.6f, 11, 6.6f));
            // The wall at x = 7.4 below y = 6.6 separates the stair cell on the right from
            // apartment 2.
            s.Add(W(0.38f, brick, 7.4f, 6.6f, 7.4f, 13));
            // The remaining walls are 0.12 m partitions that close each room contour for
            // detection.
            s.Add(W(0.12f, part, 3.3f, 0, 3.3f, 6.6f));
            s.Add(W(0.12f, part, 0, 4.6f, 3.3f, 4.6f));
            s.Add(W(0.12f, part, 1.9f, 4.6f, 1.9f, 6.6f));
            s.Add(W(0.12f, part, 7.4f, 0, 7.4f, 6.6f));
            s.Add(W(0.12f, part, 7.4f, 3, 11, 3));      // кухня | санузел
            s.Add(W(0.12f, part, 9.4f, 3, 9.4f, 5));
            s.Add(W(0.12f, part, 7.4f, 5, 9.4f, 5));
            s.Add(W(0.12f, part, 4.2f, 6.6f, 4.2f, 13));
            s.Add(W(0.12f, part, 0, 10.2f, 4.2f, 10.2f));
            s.Add(W(0.12f, part, 4.2f, 9.2f, 7.4f, 9.2f));
            s.Add(W(0.12f, part, 4.2f, 11.2f, 7.4f, 11.2f));
            // Windows with angle 0 lie on the y = 0 and y = 13 walls, and those with angle 90 on
            // the x = 0 and x = 11 walls.
            s.Add(Win(1.65f, 0, 1.5f, 0)); s.Add(Win(5.35f, 0, 2.0f, 0)); s.Add(Win(9.2f, 0, 1.5f, 0));
            s.Add(Win(0, 2.3f, 1.5f, 90)); s.Add(Win(0, 8.4f, 1.8f, 90)); s.Add(Win(0, 11.6f, 1.2f, 90));
            s.Add(Win(2.1f, 13, 1.5f, 0));
            s.Add(Win(11, 9.8f, 1.5f, 90));

            // Each door's last size argument matches the wall it sits in. For example, (9.2, 6.6)
            // and (7.4, 7.8) are on 0.38 m walls.
            s.Add(D(3.3f, 3.6f, 0.8f, 90, 0.12f));
            s.Add(D(1f, 4.6f, 0.6f, 0, 0.12f, true));
            s.Add(D(2.6f, 4.6f, 0.6f, 0, 0.12f, true));
            s.Add(D(7.4f, 5.8f, 0.9f, 90, 0.12f, true));
            s.Add(D(10.2f, 3, 0.8f, 0, 0.12f, true));
            s.Add(D(8.4f, 5, 0.7f, 0, 0.12f, true));
            s.Add(D(9.2f, 6.6f, 0.9f, 0, 0.38f));
            s.Add(D(7.4f, 7.8f, 0.9f, 90, 0.38f, true));
            s.Add(D(4.2f, 8.4f, 0.8f, 90, 0.12f));
            s.Add(D(5.8f, 9.2f, 0.7f, 0, 0.12f));
            s.Add(D(5.8f, 11.2f, 0.7f, 0, 0.12f, true));
            s.Add(D(2.6f, 10.2f, 0.8f, 0, 0.12f, true, true));

            // Double entrance door 1.4 m wide in the outer wall at (9.2, 13), with the same 5.4 mm
            // wall thickness as the windows.
            s.Add(new DoorShape { X = P(9.2f, 13).X, Y = P(9.2f, 13).Y, Width = 1.4f * K, WallThickness = 5.4f, Double = true, Flip = true, Color = Color.FromArgb(0, 140, 0) });

            // Лестница общая для обеих квартир.
            var st = P(9.2f, 10);
            // Two 12-step flights, 42 by 12 mm, side by side at 7.5 mm either side of x = 137 (the
            // x of P(9.2, 10)), running in opposite directions.
            s.Add(new StairsShape { X = st.X - 7.5f, Y = st.Y, Length = 4.2f * K, Width = 1.2f * K, Angle = 90, Steps = 12 });
            s.Add(new StairsShape { X = st.X + 7.5f, Y = st.Y, Length = 4.2f * K, Width = 1.2f * K, Angle = 270, Steps = 12 });

            // Rooms are detected only after all walls and openings exist. Each seed point must
            // fall inside a closed contour.
            Room(d, 1.5f, 2f, "1", "5", "Жилая", MainAux.Основная);
            Room(d, 5.3f, 3f, "1", "2", "Гостиная", MainAux.Основная);
            Room(d, 1f, 5.6f, "1", "4", "Шкаф", MainAux.Вспомогательная);
            Room(d, 2.6f, 5.6f, "1", "3", "Кладовая", MainAux.Вспомогательная);
            Room(d, 9.2f, 1.5f, "1", "6", "Кухня", MainAux.Основная);
            Room(d, 8.4f, 4f, "1", "7", "Санузел", MainAux.Основная);
            Room(d, 10.2f, 5.8f, "1", "1", "Прихожая", MainAux.Вспомогательная);
            Room(d, 2.1f, 8.4f, "2", "2", "Жилая комната", MainAux.Основная);
            Room(d, 2.1f, 11.6f, "2", "3", "Кухня", MainAux.Основная);
            Room(d, 5.8f, 7.9f, "2", "1", "Прихожая", MainAux.Вспомогательная);
            Room(d, 5.8f, 10.2f, "2", "4", "Санузел", MainAux.Основная);
            Room(d, 5.8f, 12.1f, "2", "5", "Кладовая", MainAux.Вспомогательная);
            Room(d, 9.2f, 7.4f, "", "1", "Лестничная клетка", MainAux.Вспомогательная, RoomUsage.Общего_пользования);
            // Relies on the stair cell being the last RoomShape added. Its label is moved and its
            // sizes hidden.
            var stair = s.OfType<RoomShape>().LastOrDefault();
            if (stair != null) { stair.LabelDY = 26f; stair.LabelDX = -9f; stair.ShowSizes = false; }

            // мебель и оборудование
            s.Add(S("STOVE4", 10.45f, .6f, 0, 6)); s.Add(S("KSINK", 8.4f, .55f, 0)); s.Add(S("BATH", 8.4f, 3.6f, 0, 6.5f)); s.Add(S("WC", 9, 4.5f, 180)); s.Add(S("SINK", 7.8f, 4.5f, 90));
            s.Add(S("STOVE4", .6f, 12.4f, 0, 6)); s.Add(S("KSINK", .55f, 11, 90)); s.Add(S("BATH", 5.8f, 9.6f, 0, 6.5f)); s.Add(S("WC", 6.9f, 10.8f, 180)); s.Add(S("SINK", 4.7f, 10.8f, 180));
            s.Add(S("RISER", 7.65f, 3.25f, 0)); s.Add(S("RISER", 4.45f, 9.45f, 0)); s.Add(S("SHIELD", 10.5f, 6.2f, 0));

            // Apartment labels sit at x = 12.4 m, outside the 11 m east wall. The floor label sits
            // below the plan at y = 15.2 m.
            var p1 = P(12.4f, 3); var p2 = P(12.4f, 9.6f); var pf = P(5.5f, 15.2f);
            s.Add(new AreaLabelShape { Mode = UnionKind.Квартира, Value = "1", Floor = "1", X = p1.X, Y = p1.Y, Height = 3.5f });
            s.Add(new AreaLabelShape { Mode = UnionKind.Квартира, Value = "2", Floor = "1", X = p2.X, Y = p2.Y, Height = 3.5f });
            s.Add(new AreaLabelShape { Mode = UnionKind.Этаж, Value = "1", X = pf.X, Y = pf.Y, Height = 4.5f });
            // Overall dimensions run along the bottom wall (11 m) and the left wall (13 m).
            s.Add(new DimensionShape(P(0, 13), P(11, 13)) { Offset = -12 });
            s.Add(new DimensionShape(P(0, 13), P(0, 0)) { Offset = 9 });

            // Таблица размещена справа на листе, в пустом поле
            s.Add(new TableShape { X = 215, Y = 45, Width = 185, RowHeight = 4.6f });
            return d;
        }

        /// <summary>План ЗУ и ИС БТИ: схема участка с постройками и инженерными сетями.</summary>
        public static PlanDocument BuildPlot()
        {
            // Scale 1:200 is used by the title text and the stamp. OriginX and OriginY are set on
            // the document.
            var d = new PlanDocument
            {
                Scale = 200, City = "Ханты-Мансийск", Street = "ул. Лесная", House = "7", Litera = "А",
                ObjectName = "Индивидуальный жилой дом", CadastralNumber = "86:12:0103002:118",
                Executor = "Иванов И.И.",
                OriginX = 958300, OriginY = 1742150
            };
            PlanDocument.Current = d;
            d.Shapes.AddRange(TemplateBuilder.Kit(d));
            // Переписываем подписи: вместо поэтажного плана ставим схему ЗУ и ИС
            var g = (GroupShape)d.Shapes[1];
            var ts = g.Children.OfType<TextShape>().ToList();
            ts[0].Text = "СХЕМА ЗЕМЕЛЬНОГО УЧАСТКА И ИНЖЕНЕРНЫХ СЕТЕЙ";
            ts[1].Text = d.ObjectName + ", литера " + d.Litera + ", масштаб 1:" + d.Scale;
            // Replaces the stamp's plan caption text.
            foreach (var t in ((GroupShape)d.Shapes[2]).Children.OfType<TextShape>().Where(t => t.Text == "Поэтажный план"))
                t.Text = "Схема участка";
            // Converts plot metres to sheet mm at 5 mm per metre (1:200) from origin (60, 40). For
            // example, U(38, 1.5) is (250, 47.5).
            Func<float, float, PointF> U = (x, y) => new PointF(60 + x * 5, 40 + y * 5);
            // Plot boundary with five vertices.
            var plot = new PlotShape { Name = "ЗУ1", CadNumber = d.CadastralNumber, LabelDX = -45, LabelDY = 52 };
            foreach (var p in new[] { U(0, 0), U(38, 1.5f), U(39.5f, 31), U(17, 33), U(.8f, 30.5f) }) plot.Points.Add(p);
            d.Shapes.Add(plot);
            // House of 12 by 10 m drawn as a closed wall. Its 1.25 mm thickness is 0.25 m at this
            // scale.
            var h = new WallShape { Thickness = 1.25f, Closed = true, Material = WallMaterial.Кирпичная };
            foreach (var p in new[] { U(12, 8), U(24, 8), U(24, 18), U(12, 18) }) h.Points.Add(p);
            d.Shapes.Add(h);
            d.Shapes.Add(new TextShape { Text = "Жилой дом\nлит. А", X = U(18, 11.5f).X, Y = U(18, 11.5f).Y, Height = 3, Align = TextAlign.По_центру, Layer = "Земельный участок" });
            // Bath house of 6 by 5 m. Its 0.6 mm thickness is 0.12 m.
            var b = new WallShape { Thickness = 0.6f, Closed = true, Material = WallMaterial.Деревянная };
            foreach (var p in new[] { U(30, 22), U(36, 22), U(36, 27), U(30, 27) }) b.Points.Add(p);
            d.Shapes.Add(b);
            d.Shapes.Add(new TextShape { Text = "Баня\nлит. Г", X = U(33, 23.3f).X, Y = U(33, 23.3f).Y, Height = 2.4f, Align = TextAlign.По_центру, Layer = "Земельный участок" });
            // Adds one polyline of the given network kind to the document.
            Action<NetworkKind, PointF[]> N = (k, pts) =>
            {
                var ln = new NetworkShape { Network = k };
                ln.Points.AddRange(pts); d.Shapes.Add(ln);
            };
            // The water line ends at the house's north wall (y = 8) and the sewer starts at its
            // south wall (y = 18). Gas reaches the west wall (x = 12) and power the east wall (x =
            // 24).
            N(NetworkKind.Водопровод, new[] { U(-6, 4), U(18, 4), U(18, 8) });
            N(NetworkKind.Канализация, new[] { U(18, 18), U(18, 25), U(6, 25), U(6, 36) });
            N(NetworkKind.Электросеть, new[] { U(45, 6), U(24, 12) });
            N(NetworkKind.Газопровод, new[] { U(-6, 14), U(12, 14) });
            // Wells are placed on network vertices: the water bend at (18, 4) and the sewer bends
            // at (18, 25) and (6, 25).
            d.Shapes.Add(new WellShape { Network = NetworkKind.Водопровод, Number = "1", X = U(18, 4).X, Y = U(18, 4).Y, Depth = 2.2f, Diameter = 1000, RimLevel = 41.35f });
            d.Shapes.Add(new WellShape { Network = NetworkKind.Канализация, Number = "1", X = U(18, 25).X, Y = U(18, 25).Y, Depth = 1.9f, Diameter = 1000, RimLevel = 41.10f });
            var w2 = new WellShape { Network = NetworkKind.Канализация, Number = "2", X = U(6, 25).X, Y = U(6, 25).Y, Depth = 2.4f, Diameter = 1500, RimLevel = 40.95f, Material = "Ж/б кольца" };
            d.Shapes.Add(w2);
            // The last shape is w2, so the condition attribute is attached to sewer well 2.
            d.Shapes[d.Shapes.Count - 1].Attributes.Add(new Attr { Name = "Состояние", Value = "Удовлетворительное" });
            // The fence-post symbol marks the start of the power line at U(45, 6).
            d.Shapes.Add(new SymbolShape { Code = "FENCEPOST", X = U(45, 6).X, Y = U(45, 6).Y, Size = 3 });
            foreach (var p in new[] { U(4, 6), U(33, 6), U(34, 14), U(8, 18) })
                d.Shapes.Add(new SymbolShape { Code = "TREE", X = p.X, Y = p.Y, Size = 9 });
            // Entry marker just south of the house's south wall (y = 18), turned 180 degrees.
            d.Shapes.Add(new SymbolShape { Code = "ENTRY", X = U(18, 19.5f).X, Y = U(18, 19.5f).Y, Size = 5, Rotation = 180 });
            return d;
        }
    }
}
