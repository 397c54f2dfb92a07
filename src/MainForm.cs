/*
 * Builds the main editing window around a PlanCanvas and routes every ribbon button, template tree
 * node, context-menu item, status toggle and keyboard shortcut to the canvas or to a document
 * command. The canvas is the shared state: it holds the document, selection, current tool and
 * drawing modes, and it reports back through events that refresh the property grid, title, status
 * bar and toggle buttons. OnSelection decides what the property grid edits: the document itself
 * when nothing is selected, one shape, or all selected shapes together. Document commands (new,
 * open, save, DXF and raster import, export, print) replace or write canvas.Doc and keep filePath
 * and the title in step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Inventory {
    /// <summary>Основное окно программы инвентаризации.
    /// Ленточный интерфейс: вкладки «Главная», «Редактор», «БТИ», «Сети и участок», «Вид» и «Вывод»;
    /// дерево шаблонов, свойства и канва.</summary>
    public class MainForm : Form {
        /// <summary>
        /// Used as the window caption prefix in UpdateTitle and as the caption of every message box
        /// this form shows.
        /// </summary>
        const string AppTitle = "Инвентаризация (демо-версия)";
        /// <summary>
        /// Used only by the open dialog; .inv is the first entry, so it is the default filter.
        /// OpenAny then picks the DXF importer or the native loader by file extension, not by the
        /// filter the user chose.
        /// </summary>
        const string FileFilter = "Чертёж Инвентаризации (*.inv)|*.inv|Чертёж DXF (*.dxf)|*.dxf|Все файлы|*.*";

        /// <summary>
        /// The single editing surface; the document, selection, active tool and snap modes all live
        /// on it. Every command in this form acts through it, and its events drive the rest of the
        /// window.
        /// </summary>
        internal readonly PlanCanvas canvas;
        readonly PropertyGrid props;
        /// <summary>
        /// Lists what the property grid shows. With several shapes selected, entry 0 is a count
        /// summary and each later entry wraps one shape, so the grid can be narrowed to a single
        /// shape.
        /// </summary>
        readonly ComboBox propCombo;
        /// <summary>
        /// tplTree nodes carry an Action in Tag that runs on click; symTree leaf nodes carry a
        /// symbol code string in Tag. Category nodes in both trees have no usable Tag, so clicking
        /// them only expands or collapses.
        /// </summary>
        readonly TreeView tplTree, symTree;
        readonly ListBox userList;
        internal readonly Ribbon ribbon;
        readonly StatusStrip status;
        readonly ToolStripStatusLabel stFile, stHint, stCoords, stZoom;
        /// <summary>
        /// Not readonly because they are assigned inside BuildRibbon and BuildStatus rather than in
        /// the constructor body. btnGuides comes from the ribbon; the tg* buttons come from the
        /// status bar.
        /// </summary>
        ToolStripButton tgGuides, btnGuides, tgGrid, tgSnapGrid, tgOSnap, tgOrtho, tgTrack, btnMono, btnDark, btnHints;
        ToolStripTextBox tbFloor, tbApt;
        /// <summary>
        /// Maps a tool kind to its ribbon button so that ToolChanged can check exactly the button
        /// of the active tool. Only tools added through ToolBtn, plus Select, are registered.
        /// Starting a tool from an unregistered button, such as the door variants, leaves every
        /// registered button unchecked.
        /// </summary>
        readonly Dictionary<ToolKind, ToolStripButton> toolButtons = new Dictionary<ToolKind, ToolStripButton>();
        /// <summary>
        /// Caption strip above the canvas; UpdateTitle fills it with file name, modified mark,
        /// scale, sheet size and the object address.
        /// </summary>
        readonly Label docTab = new Label();
        /// <summary>
        /// Null for a new document, a sample, or a file opened from DXF. Save then asks for a path,
        /// and DefaultName falls back to a fixed base name.
        /// </summary>
        string filePath;

        /// <summary>
        /// open is an optional path from the caller; it is only used once the form is first shown.
        /// </summary>
        public MainForm(string open) {
            Text = AppTitle; Width = 1360; Height = 860; WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 9f); KeyPreview = true;
            // Takes the icon associated with the executable; any failure is ignored and the form
            // keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            canvas = new PlanCanvas { Dock = DockStyle.Fill };
            props = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = true, HelpVisible = true,
                PropertySort = PropertySort.Categorized };
            propCombo = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            tplTree = new TreeView { Dock = DockStyle.Fill, HideSelection = false, ShowLines = true, ItemHeight = 20, BorderStyle = BorderStyle.None };
            symTree = new TreeView { Dock = DockStyle.Fill, HideSelection = false, ItemHeight = 30, BorderStyle = BorderStyle.None, ShowLines = true };
            userList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None, ItemHeight = 20 };

            ribbon = new Ribbon();
            status = new StatusStrip { Renderer = new FlatRenderer() };
            // Spring lets the hint label take all free width, which pushes the toggles,
            // coordinates and zoom labels to the right edge.
            stFile = new ToolStripStatusLabel(); stHint = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            stCoords = new ToolStripStatusLabel { AutoSize = false, Width = 230 }; stZoom = new ToolStripStatusLabel { AutoSize = false, Width = 110 };
            // BuildRibbon must run before BuildStatus, because BuildStatus ends with SyncToggles,
            // which also updates btnGuides created by the ribbon. BuildLayout adds the fill
            // container before the ribbon, and BuildStatus adds the status strip last. WinForms
            // docks later-added controls first, so the ribbon and status strip take their edges
            // and the split containers fill what is left.
            BuildRibbon();
            BuildLayout();
            BuildStatus();
            WireCanvas();

            // Loading waits until the window is visible and laid out, so that FitAll in SetDoc
            // works against the real canvas size and BeginInvoke has a handle. A missing or empty
            // path falls back to the floor-plan sample.
            Shown += (s, e) => {
                if (!string.IsNullOrEmpty(open) && File.Exists(open)) OpenAny(open);
                else NewSample();
            };
        }

        // ----------------------------------------------------------- компоновка
        void BuildLayout() {
            // левая колонка — «Свойства», центр — канва, правая — «Шаблоны построений»
            SplitContainer outer = new SplitContainer {
                Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterWidth = 5, BackColor = Theme.Border
            };
            // outer keeps the left property column fixed and inner keeps the right template column
            // fixed. When the window is resized, only the canvas in the middle changes width.
            SplitContainer inner = new SplitContainer {
                Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2, SplitterWidth = 5, BackColor = Theme.Border
            };
            var left = outer.Panel1;
            left.BackColor = Theme.Panel;
            props.LineColor = Theme.Header;
            props.CategoryForeColor = Color.FromArgb(30, 60, 90);
            // Editing document attributes marks the canvas modified, repaints and refreshes the
            // title directly, bypassing Commit. Editing one or more shapes goes through
            // canvas.Commit instead.
            props.PropertyValueChanged += (s, e) => {
                if (props.SelectedObject is PlanDocument) { canvas.Modified = true; canvas.Invalidate(); UpdateTitle(); }
                else canvas.Commit();
            };
            propCombo.SelectedIndexChanged += (s, e) => {
                // Only acts when more than one shape is selected. The summary string at index 0 is
                // not a ShapeItem, so choosing it leaves the grid showing whatever it already
                // shows.
                if (propCombo.SelectedItem is ShapeItem it && canvas.Selection.Count > 1) props.SelectedObject = it.Shape;
            };
            // Added fill-first, like the other panels: the grid fills, then the combo and header
            // dock to the top above it. The header, added last, ends up topmost.
            left.Controls.Add(props);
            left.Controls.Add(propCombo);
            left.Controls.Add(new PanelHeader("Свойства"));

            // центр — вкладка документа + канва
            var center = inner.Panel1;
            center.BackColor = Theme.Panel;
            docTab.Dock = DockStyle.Top;
            docTab.Height = 24;
            docTab.TextAlign = ContentAlignment.MiddleLeft;
            docTab.BackColor = Theme.Panel;
            docTab.Padding = new Padding(8, 0, 0, 0);
            docTab.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            docTab.ForeColor = Color.FromArgb(40, 50, 60);
            // The canvas is added before docTab so the label claims the top strip and the canvas
            // fills the rest.
            center.Controls.Add(canvas);
            center.Controls.Add(docTab);

            // правая панель — шаблоны и условные обозначения
            var right = inner.Panel2;
            right.BackColor = Theme.Panel;
            SplitContainer split = new SplitContainer {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 5, BackColor = Theme.Border
            };
            split.Panel1.Controls.Add(tplTree);
            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            TabPage symPage = new TabPage("Условные обозначения"); symPage.BackColor = Color.White; symPage.Controls.Add(symTree);
            TabPage userPage = new TabPage("Мои шаблоны"); userPage.BackColor = Color.White;
            ToolStrip userBar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Renderer = new FlatRenderer(), Dock = DockStyle.Bottom };
            // Both buttons act on the user template list below: saving uses the current canvas
            // selection, and deleting uses the selected list entry.
            userBar.Items.Add(new ToolStripButton("Сохранить выделенное", null, (s, e) => SaveUserTemplate()) { DisplayStyle = ToolStripItemDisplayStyle.Text });
            userBar.Items.Add(new ToolStripButton("Удалить", null, (s, e) => DeleteUserTemplate()) { DisplayStyle = ToolStripItemDisplayStyle.Text });
            userPage.Controls.Add(userList); userPage.Controls.Add(userBar);
            tabs.TabPages.Add(symPage); tabs.TabPages.Add(userPage);
            split.Panel2.Controls.Add(tabs);
            right.Controls.Add(split);
            right.Controls.Add(new PanelHeader("Шаблоны построений"));

            outer.Panel2.Controls.Add(inner);
            Controls.Add(outer);
            Controls.Add(ribbon);
            // Splitter distances are set on Load, when the containers have their final sizes. The
            // right column gets 300 px but the canvas never drops below 300; for example, an inner
            // width of 1000 gives 700. The symbol area gets 55% of the height with a minimum of
            // 160; for example, a height of 600 gives 330.
            Load += (s, e) => {
                outer.SplitterDistance = 280;
                inner.SplitterDistance = Math.Max(300, inner.Width - 300);
                split.SplitterDistance = Math.Max(160, split.Height * 55 / 100);
            };
            // The trees and list are filled after all controls exist, so their image lists, fonts
            // and click handlers attach to live controls.
            FillTemplateTree();
            FillSymbolTree();
            RefreshUserList();
            // A template is inserted on a single click; clicking empty space clears the selection,
            // so nothing is inserted because no item is selected.
            userList.MouseClick += (s, e) => { if (userList.IndexFromPoint(e.Location) < 0) userList.ClearSelected(); InsertUserTemplate(); };
        }

        /// <summary>
        /// The tg helper creates a check-on-click text button and appends it immediately. The
        /// status bar therefore reads in order: file name, hint, six mode toggles, coordinates,
        /// zoom.
        /// </summary>
        void BuildStatus() {
            Func<string, string, ToolStripButton> tg = (text, tip) => {
                ToolStripButton b = new ToolStripButton(text) { CheckOnClick = true, ToolTipText = tip,
                    DisplayStyle = ToolStripItemDisplayStyle.Text, Margin = new Padding(1, 2, 1, 0) };
                status.Items.Add(b);
                return b;
            };
            status.Items.Add(stFile);
            status.Items.Add(stHint);
            tgGrid = tg("СЕТКА", "Показывать сетку (F7)");
            tgSnapGrid = tg("ШАГ", "Привязка к сетке (F9)");
            tgOSnap = tg("ПРИВЯЗКА", "Объектная привязка к точкам (F3)");
            tgTrack = tg("ОТСЛЕЖ.", "Объектное отслеживание (F11)");
            tgOrtho = tg("ОРТО", "Ортогональный режим (F8)");
            tgGuides = tg("НАПРАВЛ.", "Умные направляющие: выравнивание по краям и центрам объектов при перетаскивании (F6)");
            status.Items.Add(stCoords);
            status.Items.Add(stZoom);
            // Each toggle writes its own Checked state into the matching canvas flag. By the time
            // Click fires, CheckOnClick has already flipped Checked. Grid visibility also
            // repaints, and the guides toggle resyncs so the ribbon guides button follows.
            tgGrid.Click += (s, e) => { canvas.ShowGrid = tgGrid.Checked; canvas.Invalidate(); };
            tgSnapGrid.Click += (s, e) => canvas.GridSnap = tgSnapGrid.Checked;
            tgOSnap.Click += (s, e) => canvas.OSnap = tgOSnap.Checked;
            tgTrack.Click += (s, e) => canvas.Tracking = tgTrack.Checked;
            tgOrtho.Click += (s, e) => canvas.Ortho = tgOrtho.Checked;
            tgGuides.Click += (s, e) => { canvas.SmartGuides = tgGuides.Checked; SyncToggles(); };
            Controls.Add(status);
            // Pulls the canvas defaults into the freshly created toggles, so their initial checks
            // match the canvas.
            SyncToggles();
        }

        /// <summary>
        /// One-way copy from canvas flags to buttons; the canvas is the source of truth. It runs
        /// after ribbon clicks, after guide toggles, and on canvas.TogglesChanged, so modes
        /// switched from inside the canvas also show here.
        /// </summary>
        void SyncToggles() {
            tgGrid.Checked = canvas.ShowGrid;
            tgSnapGrid.Checked = canvas.GridSnap;
            tgOSnap.Checked = canvas.OSnap;
            tgTrack.Checked = canvas.Tracking;
            tgOrtho.Checked = canvas.Ortho;
            tgGuides.Checked = canvas.SmartGuides;
            // Guarded because btnGuides is created in BuildRibbon; the other toggles always exist
            // by the time this runs from BuildStatus.
            if (btnGuides != null) btnGuides.Checked = canvas.SmartGuides;
        }

        // ----------------------------------------------------------- лента
        void BuildRibbon() {
            // вкладка «Файл»
            ContextMenuStrip fileMenu = new ContextMenuStrip {
                Renderer = new FlatRenderer(), ImageScalingSize = new Size(24, 24) };
            // Helper for the File menu: a null icon name gives an item without an image, and
            // Keys.None leaves no shortcut on the item. ProcessCmdKey also handles Ctrl+N, O, S,
            // Shift+S, P and R itself.
            Action<string, string, Keys, EventHandler> add = (text, icon, keys, h) => {
                ToolStripMenuItem i = new ToolStripMenuItem(text, icon == null ? null : Icons.Get(icon, 24), h);
                if (keys != Keys.None) i.ShortcutKeys = keys;
                fileMenu.Items.Add(i);
            };
            add("Купить полную версию…", "buy", Keys.None, (s, e) => Demo.OpenBuyPage());
            fileMenu.Items.Add(new ToolStripSeparator());
            add("Создать", "new", Keys.Control | Keys.N, (s, e) => NewDoc());
            add("Пример: поэтажный план с квартирами", "sample", Keys.None, (s, e) => { if (ConfirmLoss()) NewSample(); });
            // Loads the plot and networks sample with a null path, so a later Save asks for a file
            // name.
            add("Пример: земельный участок и сети", "sample", Keys.None, (s, e) => { if (ConfirmLoss()) SetDoc(SampleBuilder.BuildPlot(), null); });
            add("Открыть...", "open", Keys.Control | Keys.O, (s, e) => OpenDialog());
            add("Сохранить", "save", Keys.Control | Keys.S, (s, e) => Save(false));
            add("Сохранить как...", "saveas", Keys.Control | Keys.Shift | Keys.S, (s, e) => Save(true));
            fileMenu.Items.Add(new ToolStripSeparator());
            add("Импорт DXF (подложка)...", "dxfin", Keys.None, (s, e) => ImportDxf());
            add("Вставить растровую подложку...", "image", Keys.None, (s, e) => InsertImage());
            fileMenu.Items.Add(new ToolStripSeparator());
            add("Отчёты...", "report", Keys.Control | Keys.R, (s, e) => OpenReports());
            add("Экспорт в PDF...", "pdf", Keys.None, (s, e) => ExportImage(true));
            add("Экспорт в изображение (PNG/JPG/BMP)...", "png", Keys.None, (s, e) => ExportImage(false));
            add("Экспорт в DXF...", "dxf", Keys.None, (s, e) => ExportDxf());
            fileMenu.Items.Add(new ToolStripSeparator());
            add("Предварительный просмотр", "preview", Keys.None, (s, e) => Preview(1, 1, false));
            add("Печать...", "print", Keys.Control | Keys.P, (s, e) => Print(1, 1, false));
            add("Печать на нескольких листах...", "tiles", Keys.None, (s, e) => PrintTiles());
            fileMenu.Items.Add(new ToolStripSeparator());
            add("О программе", "help", Keys.None, (s, e) => About());
            add("Выход", null, Keys.Alt | Keys.F4, (s, e) => Close());
            // The File menu is a drop-down attached to the ribbon's file button rather than a
            // ribbon page.
            ribbon.AddFileButton("Файл", fileMenu);

            // ----- Главная -----
            RibbonPage home = ribbon.AddPage("Главная");
            // g is reused for every group below; each Ribbon.Btn call adds a button to the current
            // group and returns it.
            var g = ribbon.AddGroup(home, "Документ");
            Ribbon.Btn(g, "Создать", "new", (s, e) => NewDoc());
            Ribbon.Btn(g, "Открыть", "open", (s, e) => OpenDialog());
            Ribbon.Btn(g, "Купить", "buy", (s, e) => Demo.ShowBuy(this, null), "Демо-версия: сохранение и экспорт — в полной версии");

            g = ribbon.AddGroup(home, "Правка");
            Ribbon.Btn(g, "Отменить", "undo", (s, e) => canvas.Undo(), "Отменить (Ctrl+Z)");
            Ribbon.Btn(g, "Вернуть", "redo", (s, e) => canvas.Redo(), "Вернуть (Ctrl+Y)");
            Ribbon.Btn(g, "Копировать", "copy", (s, e) => canvas.CopySelection(), "Копировать (Ctrl+C)");
            Ribbon.Btn(g, "Вставить", "paste", (s, e) => canvas.PasteClipboard(), "Вставить (Ctrl+V)");
            Ribbon.Btn(g, "Удалить", "delete", (s, e) => canvas.DeleteSelection(), "Удалить (Del)");

            g = ribbon.AddGroup(home, "Выделение");
            // Registered in toolButtons so the Select button shows as checked whenever the select
            // tool is active.
            toolButtons[ToolKind.Select] = Ribbon.Btn(g, "Выбор", "select", (s, e) => canvas.SetTool(ToolKind.Select), "Выбор объектов (Esc)");
            Ribbon.Btn(g, "Выделить\nвсё", "selectall", (s, e) => { canvas.SetTool(ToolKind.Select); canvas.SelectAll(); }, "Выделить всё (Ctrl+A)");
            // Each entry passes a type test to canvas.SelectWhere. "Networks and wells" combines
            // two types in one predicate.
            var qsel = Ribbon.Drop(g, "Быстрый\nвыбор", "props", "Выделить все объекты определённого типа");
            qsel.DropDownItems.Add("Все стены", null, (s, e) => canvas.SelectWhere(x => x is WallShape));
            qsel.DropDownItems.Add("Все помещения", null, (s, e) => canvas.SelectWhere(x => x is RoomShape));
            qsel.DropDownItems.Add("Все двери и проёмы", null, (s, e) => canvas.SelectWhere(x => x is DoorShape));
            qsel.DropDownItems.Add("Все окна", null, (s, e) => canvas.SelectWhere(x => x is WindowShape));
            qsel.DropDownItems.Add("Всё оборудование", null, (s, e) => canvas.SelectWhere(x => x is SymbolShape));
            qsel.DropDownItems.Add("Все сети и колодцы", null, (s, e) => canvas.SelectWhere(x => x is NetworkShape || x is WellShape));
            qsel.DropDownItems.Add("Все тексты", null, (s, e) => canvas.SelectWhere(x => x is TextShape));
            // Uses the exact runtime type of the first selected shape, so derived types are not
            // matched. With an empty selection nothing happens.
            qsel.DropDownItems.Add("Объекты того же типа, что выделенный", null, (s, e) => {
                if (canvas.Selection.Count == 0) return;
                Type t = canvas.Selection[0].GetType();
                canvas.SelectWhere(x => x.GetType() == t);
            });

            g = ribbon.AddGroup(home, "Упорядочить");
            Ribbon.Btn(g, "Повернуть", "rotate", (s, e) => canvas.RotateSelection(90), "Повернуть на 90° (R)");
            Ribbon.Btn(g, "Группа", "group", (s, e) => canvas.Group(), "Сгруппировать (Ctrl+G)");
            Ribbon.Btn(g, "Разгруп-\nпировать", "ungroup", (s, e) => canvas.Ungroup(), "Разгруппировать (Ctrl+Shift+G)");
            Ribbon.Btn(g, "Вперёд", "front", (s, e) => canvas.BringSelectionToFront());
            Ribbon.Btn(g, "Назад", "back", (s, e) => canvas.SendSelectionToBack());

            g = ribbon.AddGroup(home, "Выровнять");
            // Horizontal and vertical alignment live in separate drop-downs, each ending with an
            // even-spacing command. DistributeSelection(true) spaces horizontally and false spaces
            // vertically.
            var ah = Ribbon.Drop(g, "По гори-\nзонтали", "alignch", "Выровнять выделенные объекты по горизонтали (один объект — по листу)");
            ah.DropDownItems.Add("По левому краю", Icons.Get("alignl", 20), (s, e) => canvas.AlignSelection(AlignMode.Left));
            ah.DropDownItems.Add("По центру", Icons.Get("alignch", 20), (s, e) => canvas.AlignSelection(AlignMode.CenterH));
            ah.DropDownItems.Add("По правому краю", Icons.Get("alignr", 20), (s, e) => canvas.AlignSelection(AlignMode.Right));
            ah.DropDownItems.Add(new ToolStripSeparator());
            ah.DropDownItems.Add("Распределить с равным промежутком", Icons.Get("disth", 20), (s, e) => canvas.DistributeSelection(true));
            var av = Ribbon.Drop(g, "По верти-\nкали", "alignm", "Выровнять выделенные объекты по вертикали (один объект — по листу)");
            av.DropDownItems.Add("По верхнему краю", Icons.Get("alignt", 20), (s, e) => canvas.AlignSelection(AlignMode.Top));
            av.DropDownItems.Add("По середине", Icons.Get("alignm", 20), (s, e) => canvas.AlignSelection(AlignMode.Middle));
            av.DropDownItems.Add("По нижнему краю", Icons.Get("alignb", 20), (s, e) => canvas.AlignSelection(AlignMode.Bottom));
            av.DropDownItems.Add(new ToolStripSeparator());
            av.DropDownItems.Add("Распределить с равным промежутком", Icons.Get("distv", 20), (s, e) => canvas.DistributeSelection(false));

            // Flips the canvas flag directly and then resyncs, so the status bar guides toggle
            // stays in step with this button.
            btnGuides = Ribbon.Btn(g, "Направ-\nляющие", "guides", (s, e) => { canvas.SmartGuides = !canvas.SmartGuides; SyncToggles(); },
                "Умные направляющие: при перетаскивании объект прилипает к краям и центрам соседей и листа, показываются линии выравнивания (F6). Alt — временно отключить");

            // ----- Редактор -----
            RibbonPage ed = ribbon.AddPage("Редактор");
            g = ribbon.AddGroup(ed, "Конструкции");
            ToolBtn(g, "Стена", "wall", ToolKind.Wall);
            var mat = Ribbon.Drop(g, "Материал\nстены", "wallmat", "Материал (заливка) новых стен");
            // One menu item per WallMaterial value, with underscores shown as spaces; for example,
            // Без_заливки becomes "Без заливки". Tag keeps the enum value so the click handler can
            // find which item to check.
            foreach (WallMaterial m in Enum.GetValues(typeof(WallMaterial))) {
                // mm is the value captured by this item's click handler, so each item keeps its
                // own material.
                WallMaterial mm = m;
                ToolStripMenuItem it = new ToolStripMenuItem(m.ToString().Replace('_', ' ')) { Tag = mm };
                it.Click += (s, e) => {
                    canvas.WallMat = mm;
                    // Radio-style checking: only the item whose Tag equals the chosen material
                    // stays checked.
                    foreach (ToolStripMenuItem x in mat.DropDownItems) x.Checked = (WallMaterial)x.Tag == mm;
                    // применить также к выделенным стенам
                    foreach (WallShape w in canvas.Selection.OfType<WallShape>()) w.Material = mm;
                    // Commit is called only when at least one selected wall received the new
                    // material.
                    if (canvas.Selection.OfType<WallShape>().Any()) canvas.Commit();
                };
                it.Checked = mm == canvas.WallMat;
                mat.DropDownItems.Add(it);
            }
            // Opens a prompt for the default thickness of new walls; see AskWallThickness.
            Ribbon.Btn(g, "Толщина\nстены", "wallw", (s, e) => AskWallThickness());
            ToolBtn(g, "Лестница", "stairs", ToolKind.Stairs);

            g = ribbon.AddGroup(ed, "Проёмы (встраиваются в стену)");
            // All three door buttons set both flags before switching tools, so no flag is left
            // over from a previous door choice. Double-leaf doors also raise the width to at least
            // 1.2 m: 0.9 becomes 1.2, while 1.5 stays 1.5.
            Ribbon.Btn(g, "Дверь", "door", (s, e) => { canvas.DoorOpening = false; canvas.DoorDouble = false; canvas.SetTool(ToolKind.Door); });
            Ribbon.Btn(g, "Двупольная", "door", (s, e) => { canvas.DoorOpening = false; canvas.DoorDouble = true; canvas.DoorWidthM = Math.Max(1.2f, canvas.DoorWidthM); canvas.SetTool(ToolKind.Door); });
            Ribbon.Btn(g, "Проём", "opening", (s, e) => { canvas.DoorOpening = true; canvas.DoorDouble = false; canvas.SetTool(ToolKind.Door); });
            ToolBtn(g, "Окно", "window", ToolKind.Window);

            g = ribbon.AddGroup(ed, "Рисование");
            ToolBtn(g, "Отрезок", "line", ToolKind.Line);
            ToolBtn(g, "Полилиния", "polyline", ToolKind.Polyline);
            ToolBtn(g, "Прямо-\nугольник", "rect", ToolKind.Rect);
            ToolBtn(g, "Эллипс", "ellipse", ToolKind.Ellipse);
            ToolBtn(g, "Текст", "text", ToolKind.Text);
            ToolBtn(g, "Размер", "dim", ToolKind.Dimension);
            ToolBtn(g, "Стрелка", "pathmain", ToolKind.PathMain);

            g = ribbon.AddGroup(ed, "Подложка");
            Ribbon.Btn(g, "Растр", "image", (s, e) => InsertImage(), "Вставить растровое изображение (скан плана) как подложку для обводки");
            Ribbon.Btn(g, "Импорт\nDXF", "dxfin", (s, e) => ImportDxf());
            Ribbon.Btn(g, "Блокиро-\nвать", "lock", (s, e) => ToggleImageLock());

            // ----- БТИ -----
            RibbonPage bti = ribbon.AddPage("БТИ");
            g = ribbon.AddGroup(bti, "Inventory");
            Ribbon.Btn(g, "Помещения\nи части", "rooms", (s, e) => OpenRooms(), "Дерево этажей, квартир и комнат с редактированием атрибутов");
            // These report buttons pass null as the image; only the report dialog from OpenReports
            // gets a plan render callback.
            Ribbon.Btn(g, "Площади\nэлементов", "area", (s, e) => ShowReport("Площади элементов", Reports.AreasReport(canvas.Doc), null));
            Ribbon.Btn(g, "Отчёт по\nатрибутам", "props", (s, e) => ShowReport("Отчёт по атрибутам", Reports.AttributesReport(canvas.Doc), null));

            g = ribbon.AddGroup(bti, "Площадные объекты");
            ToolBtn(g, "Помещение\nпо щелчку", "roomauto", ToolKind.RoomAuto);
            ToolBtn(g, "Контур\nпомещения", "roompoly", ToolKind.RoomPoly);
            ToolBtn(g, "Прямоуг.\nпомещение", "rect", ToolKind.RoomRect);

            g = ribbon.AddGroup(bti, "Ввод площадей");
            g.Items.Add(new ToolStripLabel("Этаж:"));
            // Each edit writes the trimmed text to canvas.CurrentFloor, which new rooms use.
            // AssignFloor also sets this text, which pushes its floor into the canvas through the
            // same handler.
            tbFloor = new ToolStripTextBox { Width = 40, Text = "1", ToolTipText = "Этаж для новых помещений" };
            tbFloor.TextChanged += (s, e) => canvas.CurrentFloor = tbFloor.Text.Trim();
            g.Items.Add(tbFloor);
            g.Items.Add(new ToolStripLabel("Кв.:"));
            // Same pattern as tbFloor: the trimmed text becomes canvas.CurrentApartment, which
            // AssignApartment also uses as its fallback apartment number.
            tbApt = new ToolStripTextBox { Width = 40, Text = "", ToolTipText = "Квартира (помещение) для новых комнат" };
            tbApt.TextChanged += (s, e) => canvas.CurrentApartment = tbApt.Text.Trim();
            g.Items.Add(tbApt);

            g = ribbon.AddGroup(bti, "Объединение площадей");
            Ribbon.Btn(g, "Квартира", "apt", (s, e) => AssignApartment(), "Объединить выделенные помещения в квартиру");
            Ribbon.Btn(g, "Этаж", "floor", (s, e) => AssignFloor(), "Назначить этаж выделенным (или всем) помещениям");
            Ribbon.Btn(g, "Таблица\nв чертёж", "table", (s, e) => InsertRoomTable(), "Вставить автоматическую таблицу помещений");

            g = ribbon.AddGroup(bti, "Документы");
            Ribbon.Btn(g, "Отчёты", "report", (s, e) => OpenReports(), "Технический паспорт, экспликации, ведомости, пользовательские шаблоны (Ctrl+R)");
            Ribbon.Btn(g, "Экспли-\nкация", "explication", (s, e) => ShowReport("Экспликация", Reports.Explication(canvas.Doc), null));
            // Clearing the selection makes OnSelection show the document in the property grid,
            // where the object attributes are edited.
            Ribbon.Btn(g, "Реквизиты\nобъекта", "props", (s, e) => {
                canvas.Selection.Clear(); OnSelection(); props.Focus();
                stHint.Text = "Реквизиты объекта (адрес, литера, инвентарный номер) — в панели «Свойства» слева.";
            });

            g = ribbon.AddGroup(bti, "Оформление");
            // The kit is added to the document at once. The stamp and title go through StartPaste,
            // which hands the shapes to the canvas for placement; InsertRoomTable's hint asks the
            // user to click the insertion point after the same call.
            Ribbon.Btn(g, "Рамка и\nштамп", "kit", (s, e) => canvas.AddShapes(TemplateBuilder.Kit(canvas.Doc), true));
            Ribbon.Btn(g, "Штамп", "frame", (s, e) => canvas.StartPaste(new List<Shape> { TemplateBuilder.Stamp(canvas.Doc) }));
            Ribbon.Btn(g, "Заголовок", "header", (s, e) => canvas.StartPaste(new List<Shape> { TemplateBuilder.Title(canvas.Doc, canvas.CurrentFloor) }));

            // ----- Сети и участок -----
            RibbonPage nw = ribbon.AddPage("Сети и участок");
            g = ribbon.AddGroup(nw, "Земельный участок");
            ToolBtn(g, "Участок", "plot", ToolKind.Plot);
            Ribbon.Btn(g, "Каталог\nкоординат", "coords", (s, e) => ShowReport("Каталог координат", Reports.Coords(canvas.Doc), null));

            g = ribbon.AddGroup(nw, "Инженерные сети");
            // One button per network kind. Underscores become line breaks in the label, and one
            // long name is swapped for a short form. The icon key "net:" plus the enum's numeric
            // value matches the keys used in the template tree image list.
            foreach (NetworkKind k in Enum.GetValues(typeof(NetworkKind))) {
                NetworkKind kk = k;
                Ribbon.Btn(g, k.ToString().Replace("_", "\n").Replace("Ливневая\nканализация", "Ливнёвка"), "net:" + (int)k,
                    (s, e) => { canvas.CurrentNetwork = kk; canvas.SetTool(ToolKind.Network); });
            }
            g = ribbon.AddGroup(nw, "Колодцы");
            // Wells have no kind of their own here; they use canvas.CurrentNetwork, set by the
            // last network button or tree node.
            Ribbon.Btn(g, "Колодец", "well", (s, e) => canvas.SetTool(ToolKind.Well), "Колодец сети, выбранной последней");
            Ribbon.Btn(g, "Ведомость\nсетей", "report", (s, e) => ShowReport("Ведомость сетей", Reports.NetworksReport(canvas.Doc), null));

            // ----- Вид -----
            RibbonPage view = ribbon.AddPage("Вид");
            g = ribbon.AddGroup(view, "Позиция");
            Ribbon.Btn(g, "Весь лист", "fit", (s, e) => canvas.FitAll(), "Показать весь лист (Home)");
            // Both zoom buttons scale about the canvas centre by 1.25 and by its reciprocal, so
            // zooming in and then out returns to the same zoom.
            Ribbon.Btn(g, "Увеличить", "zoomin", (s, e) => canvas.ZoomAt(1.25f, new PointF(canvas.Width / 2f, canvas.Height / 2f)));
            Ribbon.Btn(g, "Уменьшить", "zoomout", (s, e) => canvas.ZoomAt(1f / 1.25f, new PointF(canvas.Width / 2f, canvas.Height / 2f)));
            Ribbon.Btn(g, "К выделен-\nному", "zoomsel", (s, e) => canvas.ZoomSelection());

            g = ribbon.AddGroup(view, "Отображение");
            // Because CheckOnClick flips Checked before Click fires, the handler copies the new
            // state into the canvas. The same pattern is used for the monochrome and
            // dark-background buttons.
            btnHints = Ribbon.Btn(g, "Подсветка\nпомещений", "roomauto", (s, e) => { canvas.RoomHints = btnHints.Checked; canvas.Invalidate(); });
            btnHints.CheckOnClick = true; btnHints.Checked = true;
            btnMono = Ribbon.Btn(g, "Ч/Б\nчертёж", "bw", (s, e) => { canvas.Mono = btnMono.Checked; canvas.Invalidate(); });
            btnMono.CheckOnClick = true;
            btnDark = Ribbon.Btn(g, "Чёрный\nфон", "dark", (s, e) => { canvas.DarkBg = btnDark.Checked; canvas.Invalidate(); });
            btnDark.CheckOnClick = true;
            // Flips grid visibility on the canvas and then resyncs, so the status bar grid toggle
            // matches.
            Ribbon.Btn(g, "Сетка", "grid", (s, e) => { canvas.ShowGrid = !canvas.ShowGrid; SyncToggles(); canvas.Invalidate(); });
            // Only when the layer dialog returns true is the selection dropped, the document
            // marked modified, and the grid rebuilt.
            Ribbon.Btn(g, "Слои", "layers", (s, e) => {
                if (Dialogs.EditLayers(canvas.Doc)) { canvas.Selection.Clear(); canvas.Modified = true; canvas.Invalidate(); OnSelection(); }
            });

            g = ribbon.AddGroup(view, "Измерение");
            ToolBtn(g, "Расстояние", "measure", ToolKind.MeasureDist);
            ToolBtn(g, "Площадь", "area", ToolKind.MeasureArea);

            // ----- Вывод -----
            RibbonPage output = ribbon.AddPage("Вывод");
            g = ribbon.AddGroup(output, "Полная версия");
            Ribbon.Btn(g, "Купить", "buy", (s, e) => Demo.OpenBuyPage(), "Купить полную версию на britelor.example");
            Ribbon.Btn(g, "Что даёт\nлицензия", "help", (s, e) => Demo.ShowBuy(this, null));
            g = ribbon.AddGroup(output, "Документы");
            Ribbon.Btn(g, "Отчёты", "report", (s, e) => OpenReports());
        }

        /// <summary>
        /// Every tool button made here gets its tooltip from PlanCanvas.ToolName and is registered
        /// in toolButtons for check highlighting.
        /// </summary>
        void ToolBtn(ToolStrip g, string text, string icon, ToolKind t) {
            toolButtons[t] = Ribbon.Btn(g, text, icon, (s, e) => canvas.SetTool(t), PlanCanvas.ToolName(t));
        }

        /// <summary>
        /// Starts the sign tool for one symbol code. An unknown code, where SymbolLib.Get returns
        /// null, still starts the tool with size 6 and leaves the hint unchanged.
        /// </summary>
        void StartSymbol(string code) {
            canvas.SignCode = code;
            SymbolDef def = SymbolLib.Get(code);
            canvas.SignSize = def != null ? def.DefaultSize : 6;
            canvas.SetTool(ToolKind.Sign);
            if (def != null) stHint.Text = def.Name + ": щёлкните в месте установки. R — повернуть, Esc — выход.";
        }

        /// <summary>
        /// The prompt shows the current thickness in metres; cancelling returns null. A comma is
        /// accepted as the decimal separator: "0,25" parses as 0.25. Zero, negative or unparsable
        /// input changes nothing.
        /// </summary>
        void AskWallThickness() {
            string s = Dialogs.InputText("Толщина стены", "Толщина новых стен, м (выделенным стенам тоже будет задана):", canvas.WallThicknessM.ToString("0.000"));
            float tm;
            if (s == null || !float.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out tm) || tm <= 0) return;
            canvas.WallThicknessM = tm;
            List<WallShape> walls = canvas.Selection.OfType<WallShape>().ToList();
            // Selected walls store thickness in canvas units, so metres are converted with M2P;
            // the default for new walls stays in metres.
            foreach (WallShape w in walls) w.Thickness = canvas.M2P(tm);
            // Commit is called only if at least one selected wall was changed.
            if (walls.Count > 0) canvas.Commit();
        }

        // -------------------------------------------------- дерево шаблонов
        void FillTemplateTree() {
            // Image keys registered here are the ones the tree nodes refer to; a node whose key is
            // missing shows no image.
            ImageList imgs = new ImageList { ImageSize = new Size(18, 18), ColorDepth = ColorDepth.Depth32Bit };
            foreach (string k in new[] {"wall", "door", "window", "opening", "stairs", "roomauto", "roompoly", "apt", "floor", "plot", "well", "kit", "frame", "header", "table"})
                imgs.Images.Add(k, Icons.Get(k, 18));
            foreach (NetworkKind k in Enum.GetValues(typeof(NetworkKind))) imgs.Images.Add("net:" + (int)k, Icons.Get("net:" + (int)k, 18));
            tplTree.ImageList = imgs;
            // The tree font is bold, so category nodes created with bold = true show bold; leaves
            // get this regular font through NodeFont.
            Font regular = new Font("Segoe UI", 9f);
            tplTree.Font = new Font("Segoe UI", 9f, FontStyle.Bold);

            TreeNode root = new TreeNode("ШАБЛОНЫ ПОСТРОЕНИЙ") { ImageKey = "kit", SelectedImageKey = "kit" };
            tplTree.Nodes.Add(root);
            // Node factory: the Action in Tag runs on a left click. Passing null makes a pure
            // category node that only groups children.
            Func<TreeNode, string, string, Action, bool, TreeNode> node = (parent, text, icon, act, bold) => {
                TreeNode n = new TreeNode(text) { ImageKey = icon, SelectedImageKey = icon, Tag = act };
                if (!bold) n.NodeFont = regular;
                parent.Nodes.Add(n);
                return n;
            };
            // помещения и квартиры
            TreeNode rooms = node(root, "ПЛОЩАДНЫЕ ОБЪЕКТЫ", "roomauto", null, true);
            // Builds a template room in canvas.RoomPreset and switches to the click-inside room
            // tool. Common-use rooms get Roman = true. Contour rooms show their border, hide sizes
            // and clear TopMask.
            Action<string, MainAux, RoomUsage, LivingKind> roomPreset = (purpose, ma, us, lk) => {
                canvas.RoomPreset = new RoomShape { Purpose = purpose, MainAux = ma, Usage = us, Living = lk,
                    Roman = us == RoomUsage.Общего_пользования };
                if (us == RoomUsage.Контур) { canvas.RoomPreset.ShowBorder = true; canvas.RoomPreset.ShowSizes = false; canvas.RoomPreset.TopMask = ""; }
                canvas.SetTool(ToolKind.RoomAuto);
            };
            // Each purpose below becomes a child preset. Living room and kitchen are main area and
            // all others auxiliary; for example, "Кухня" gives Основная and "Ванная" gives
            // Вспомогательная.
            TreeNode roomA = node(rooms, "Комната (щелчок внутри)", "roomauto", () => roomPreset("Жилая комната", MainAux.Основная, RoomUsage.Помещение, LivingKind.Жилая), false);
            foreach (string p in new[] { "Жилая комната", "Кухня", "Прихожая", "Коридор", "Санузел", "Ванная", "Туалет", "Кладовая", "Шкаф", "Гардеробная" }) {
                string pp = p;
                MainAux ma = (pp == "Жилая комната" || pp == "Кухня") ? MainAux.Основная : MainAux.Вспомогательная;
                node(roomA, pp, "roomauto", () => roomPreset(pp, ma, RoomUsage.Помещение, LivingKind.Жилая), false);
            }
            node(rooms, "Помещение общего пользования", "roomauto", () => roomPreset("Лестничная клетка", MainAux.Вспомогательная, RoomUsage.Общего_пользования, LivingKind.Нежилая), false);
            node(rooms, "Нежилое помещение", "roomauto", () => roomPreset("Кабинет", MainAux.Основная, RoomUsage.Помещение, LivingKind.Нежилая), false);
            node(rooms, "Лоджия (коэф. 0,5)", "roomauto", () => roomPreset("Лоджия", MainAux.Вспомогательная, RoomUsage.Лоджия, LivingKind.Жилая), false);
            node(rooms, "Балкон (коэф. 0,3)", "roomauto", () => roomPreset("Балкон", MainAux.Вспомогательная, RoomUsage.Балкон, LivingKind.Жилая), false);
            node(rooms, "Контур", "roompoly", () => roomPreset("", MainAux.Вспомогательная, RoomUsage.Контур, LivingKind.Нежилая), false);
            node(rooms, "Помещение по контуру (вручную)", "roompoly", () => canvas.SetTool(ToolKind.RoomPoly), false);

            TreeNode apts = node(root, "ОБЪЕДИНЕНИЕ ПЛОЩАДЕЙ", "apt", null, true);
            node(apts, "Квартира", "apt", AssignApartment, false);
            node(apts, "Этаж", "floor", AssignFloor, false);
            node(apts, "Таблица помещений в чертёж", "table", InsertRoomTable, false);

            // сложные панели с шириной
            TreeNode walls = node(root, "СЛОЖНЫЕ С ШИРИНОЙ", "wall", null, true);
            // Adds a material node with one child per thickness. The label is the title's first
            // word plus the thickness to three decimals in the current culture; for example,
            // "Кирпичная стена" with 0.38 gives "Кирпичная 0.380" or "Кирпичная 0,380". The child
            // sets thickness and material, then starts the wall tool.
            Action<TreeNode, string, WallMaterial, float[]> addMatNode = (parent, title, m, sizes) => {
                TreeNode n = node(parent, title, "wall", null, false);
                foreach (float tv in sizes) {
                    float t = tv;
                    node(n, title.Split(' ')[0] + " " + t.ToString("0.000"), "wall", () => {
                        canvas.WallThicknessM = t; canvas.WallMat = m; canvas.SetTool(ToolKind.Wall);
                    }, false);
                }
            };
            addMatNode(walls, "Стена БЕЗ ЗАЛИВКИ", WallMaterial.Без_заливки, new[] { 0.65f, 0.52f, 0.43f, 0.41f, 0.39f, 0.35f, 0.22f, 0.21f, 0.18f, 0.165f, 0.15f, 0.13f, 0.12f, 0.09f });
            addMatNode(walls, "Капитальная стена", WallMaterial.Капитальная, new[] { 0.77f, 0.64f, 0.51f, 0.38f });
            addMatNode(walls, "Кирпичная стена", WallMaterial.Кирпичная, new[] { 0.64f, 0.51f, 0.42f, 0.38f, 0.25f, 0.12f });
            addMatNode(walls, "Деревянная стена", WallMaterial.Деревянная, new[] { 0.25f, 0.2f, 0.15f, 0.1f });
            addMatNode(walls, "Бетонная стена", WallMaterial.Бетонная, new[] { 0.4f, 0.3f, 0.2f, 0.16f });
            addMatNode(walls, "Перегородка", WallMaterial.Перегородка, new[] { 0.12f, 0.1f, 0.08f });
            TreeNode st = node(walls, "Лестница", "stairs", () => canvas.SetTool(ToolKind.Stairs), false);
            node(st, "Лестничный марш (протянуть)", "stairs", () => canvas.SetTool(ToolKind.Stairs), false);
            // A ready-made flight: 3.0 × 1.2 m converted to canvas units with M2P, rotated 90
            // degrees, with 10 steps, handed to StartPaste for placement.
            node(st, "Марш 3,0×1,2 м", "stairs", () => canvas.StartPaste(new List<Shape> {
                new StairsShape { Length = canvas.M2P(3f), Width = canvas.M2P(1.2f), Angle = 90, Steps = 10 } }), false);

            // проёмы и окна
            TreeNode apertures = node(root, "ПРОЁМЫ", "door", null, true);
            TreeNode doors = node(apertures, "Двери", "door", null, false);
            // Each size node resets the double and opening flags before starting the door tool, so
            // one click fully defines the door kind.
            foreach (float tv in new[] { 0.6f, 0.7f, 0.8f, 0.9f, 1.0f }) {
                float t = tv;
                node(doors, "Дверь " + t.ToString("0.0") + " м", "door", () => { canvas.DoorWidthM = t; canvas.DoorDouble = false; canvas.DoorOpening = false; canvas.SetTool(ToolKind.Door); }, false);
            }
            foreach (float tv in new[] { 1.2f, 1.5f }) {
                float t = tv;
                node(doors, "Двупольная " + t.ToString("0.0") + " м", "door", () => { canvas.DoorWidthM = t; canvas.DoorDouble = true; canvas.DoorOpening = false; canvas.SetTool(ToolKind.Door); }, false);
            }
            TreeNode niches = node(apertures, "Проёмы (ниши)", "opening", null, false);
            foreach (float tv in new[] { 0.8f, 1.0f, 1.5f, 2.0f }) {
                float t = tv;
                node(niches, "Проём " + t.ToString("0.0") + " м", "opening", () => { canvas.DoorWidthM = t; canvas.DoorOpening = true; canvas.DoorDouble = false; canvas.SetTool(ToolKind.Door); }, false);
            }
            TreeNode windows = node(apertures, "Окна", "window", null, false);
            foreach (float tv in new[] { 0.6f, 0.9f, 1.2f, 1.5f, 1.8f, 2.1f }) {
                float t = tv;
                node(windows, "Окно " + t.ToString("0.0") + " м", "window", () => { canvas.WindowLenM = t; canvas.SetTool(ToolKind.Window); }, false);
            }

            // инженерные сети
            TreeNode nets = node(root, "ИНЖЕНЕРНЫЕ СЕТИ", "net:0", null, true);
            foreach (NetworkKind k in Enum.GetValues(typeof(NetworkKind))) {
                NetworkKind kk = k;
                TreeNode n = node(nets, k.ToString().Replace('_', ' '), "net:" + (int)k,
                    () => { canvas.CurrentNetwork = kk; canvas.SetTool(ToolKind.Network); }, false);
                // Each network node gets a child well node that selects the same network kind
                // before starting the well tool, labelled with Networks.WellPrefix for that kind.
                node(n, "Колодец " + Networks.WellPrefix(k), "well", () => { canvas.CurrentNetwork = kk; canvas.SetTool(ToolKind.Well); }, false);
            }

            // землепользование
            node(root, "ЗЕМЕЛЬНЫЙ УЧАСТОК", "plot", () => canvas.SetTool(ToolKind.Plot), true);

            // оформление
            TreeNode deco = node(root, "ОФОРМЛЕНИЕ", "frame", null, true);
            node(deco, "Рамка, заголовок и штамп", "kit", () => canvas.AddShapes(TemplateBuilder.Kit(canvas.Doc), true), false);
            node(deco, "Штамп БТИ", "frame", () => canvas.StartPaste(new List<Shape> { TemplateBuilder.Stamp(canvas.Doc) }), false);
            node(deco, "Заголовок «Поэтажный план»", "header", () => canvas.StartPaste(new List<Shape> { TemplateBuilder.Title(canvas.Doc, canvas.CurrentFloor) }), false);

            root.Expand(); rooms.Expand(); walls.Expand();
            // NodeMouseClick also fires for the expand glyph and tree lines, so the click must
            // land no more than 20 px left of the node text, which is where the 18 px icon sits.
            // For example, with text starting at x = 60, clicks at x ≥ 40 run the action. Category
            // nodes have a null Tag and only expand.
            tplTree.NodeMouseClick += (s, e) => {
                Action a = e.Node.Tag as Action;
                if (a != null && e.Button == MouseButtons.Left && e.X >= e.Node.Bounds.Left - 20) { tplTree.SelectedNode = e.Node; a(); }
            };
        }

        /// <summary>
        /// One category node per SymbolLib.Categories entry that has symbols; empty categories are
        /// skipped. The category icon repeats its first symbol's icon under a "cat:" key, so it
        /// cannot collide with a symbol code key.
        /// </summary>
        void FillSymbolTree() {
            ImageList imgs = new ImageList { ImageSize = new Size(28, 28), ColorDepth = ColorDepth.Depth32Bit };
            symTree.ImageList = imgs;
            Font regular = new Font("Segoe UI", 9f);
            symTree.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            foreach (string cat in SymbolLib.Categories) {
                List<SymbolDef> defs = SymbolLib.All.Where(d => d.Category == cat).ToList();
                if (defs.Count == 0) continue;
                imgs.Images.Add("cat:" + cat, SymbolLib.SquareIcon(defs[0].Code, 28));
                TreeNode cn = new TreeNode(cat) { ImageKey = "cat:" + cat, SelectedImageKey = "cat:" + cat };
                foreach (SymbolDef d in defs) {
                    imgs.Images.Add(d.Code, SymbolLib.SquareIcon(d.Code, 28));
                    cn.Nodes.Add(new TreeNode(d.Name) { NodeFont = regular, ImageKey = d.Code, SelectedImageKey = d.Code, Tag = d.Code });
                }
                symTree.Nodes.Add(cn);
            }
            if (symTree.Nodes.Count > 0) symTree.Nodes[0].Expand();
            // Only leaves carry a code string, so left-clicking a category never starts a symbol.
            symTree.NodeMouseClick += (s, e) => {
                string code = e.Node.Tag as string;
                if (code != null && e.Button == MouseButtons.Left) { symTree.SelectedNode = e.Node; StartSymbol(code); }
            };
        }

        // ----------------------------------------------------------- "мои шаблоны"
        void RefreshUserList() {
            // Any exception while reading the stored template names is ignored, leaving the list
            // with whatever was added before it.
            userList.Items.Clear();
            try { foreach (string n in TemplateBuilder.UserNames()) userList.Items.Add(n); } catch { }
        }

        /// <summary>
        /// Saving stops early if Demo.Block returns true or nothing is selected. A blank name
        /// cancels. After saving, the list is reloaded so the new name appears.
        /// </summary>
        void SaveUserTemplate() {
            if (Demo.Block(this, "Сохранение шаблонов")) return;
            if (canvas.Selection.Count == 0) { MessageBox.Show(this, "Выделите объекты, которые нужно сохранить как шаблон.", AppTitle); return; }
            string name = Dialogs.InputText("Шаблон", "Имя шаблона:", "Мой шаблон");
            if (string.IsNullOrWhiteSpace(name)) return;
            TemplateBuilder.SaveUser(name.Trim(), canvas.Selection);
            RefreshUserList();
            stHint.Text = "Шаблон «" + name + "» сохранён (вкладка «Мои шаблоны»).";
        }

        /// <summary>
        /// Nothing happens without a selected entry. Load errors are shown in a message box and no
        /// paste starts.
        /// </summary>
        void InsertUserTemplate() {
            string name = userList.SelectedItem as string;
            if (name == null) return;
            try { canvas.StartPaste(TemplateBuilder.LoadUser(name)); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, AppTitle); }
        }

        /// <summary>
        /// Deletes only after a Yes confirmation, then reloads the list.
        /// </summary>
        void DeleteUserTemplate() {
            string name = userList.SelectedItem as string;
            if (name == null) return;
            if (MessageBox.Show(this, "Удалить шаблон «" + name + "»?", AppTitle, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            TemplateBuilder.DeleteUser(name);
            RefreshUserList();
        }

        // ----------------------------------------------------------- БТИ Inventory
        /// <summary>Объединить выделенные помещения в квартиру: проставляет этаж и номер квартиры и при необходимости
        /// создаёт надпись квартиры справа от помещений. Помещения летних групп (лоджии/балконы) в сумму не входят.</summary>
        void AssignApartment() {
            // Only RoomShape objects in the selection count; other selected shapes are ignored.
            List<RoomShape> rooms = canvas.Selection.OfType<RoomShape>().ToList();
            if (rooms.Count == 0) {
                MessageBox.Show(this, "Выделите помещения (комнаты), которые входят в квартиру.\nПодсказка: Ctrl+щелчок или рамка.", AppTitle);
                return;
            }
            // Proposed values come from the first selected room. When that room has no apartment,
            // canvas.CurrentApartment is offered; for example, an empty apartment with
            // CurrentApartment "12" proposes "12".
            string floor = rooms[0].Floor, apt = string.IsNullOrEmpty(rooms[0].Apartment) ? canvas.CurrentApartment : rooms[0].Apartment;
            bool makeLabel;
            // Both values come back by ref. Cancelling returns before any room is changed. true is
            // passed where AssignFloor passes false.
            if (!UnionDialog.Ask("Объединение площадей: квартира", ref floor, ref apt, out makeLabel, true)) return;
            foreach (RoomShape r in rooms) { r.Floor = floor; r.Apartment = apt; }
            // A label is added only if no top-level apartment label already has the same apartment
            // and floor; a null floor counts as equal to an empty one. Grouped shapes are not
            // searched.
            if (makeLabel && !canvas.Doc.Shapes.OfType<AreaLabelShape>().Any(l => l.Mode == UnionKind.Квартира && l.Value == apt && (l.Floor ?? "") == (floor ?? ""))) {
                RectangleF b = RectangleF.Empty; bool any = false;
                // Geo.Union folds each room's bounds into b, with any passed by reference across
                // the calls.
                foreach (RoomShape r in rooms) b = Geo.Union(b, r.GetBounds(), ref any);
                // The label sits 12 units right of the combined bounds, at their vertical middle:
                // bounds X 100, W 50, Y 40, H 60 give X 162, Y 70.
                canvas.Doc.Shapes.Add(new AreaLabelShape {
                    Mode = UnionKind.Квартира, Value = apt, Floor = floor,
                    X = b.Right + 12, Y = b.Y + b.Height / 2f, Height = 3.5f
                });
            }
            // After Commit, OnSelection rebuilds the property grid so it shows the new floor and
            // apartment values.
            canvas.Commit();
            OnSelection();
            // The count includes every selected room, but the area sum skips rooms whose IsSummer
            // is true.
            stHint.Text = string.Format("Квартира {0}: {1} помещений, общая площадь {2} м².", apt, rooms.Count,
                Fmt.Area(rooms.Where(r => !r.IsSummer).Sum(r => r.Area)));
        }

        /// <summary>
        /// With no rooms selected, the command covers every room in the document, including rooms
        /// nested inside groups (AllShapesDeep).
        /// </summary>
        void AssignFloor() {
            List<RoomShape> rooms = canvas.Selection.OfType<RoomShape>().ToList();
            bool all = rooms.Count == 0;
            if (all) rooms = canvas.Doc.AllShapesDeep().OfType<RoomShape>().ToList();
            if (rooms.Count == 0) { MessageBox.Show(this, "На плане нет помещений.", AppTitle); return; }
            // dummy fills the apartment slot of the shared dialog; only floor and makeLabel are
            // used afterwards.
            string floor = rooms[0].Floor, dummy = null; bool makeLabel;
            if (!UnionDialog.Ask(all ? "Этаж для всех помещений" : "Этаж для выделенных помещений", ref floor, ref dummy, out makeLabel, false)) return;
            foreach (RoomShape r in rooms) r.Floor = floor;
            // переставим надписи квартир этих помещений на новый этаж
            foreach (AreaLabelShape l in canvas.Doc.Shapes.OfType<AreaLabelShape>().Where(l => l.Mode == UnionKind.Квартира))
                if (rooms.Any(r => r.Apartment == l.Value)) l.Floor = floor;
            // A floor label is added only when no top-level floor label already has this floor
            // value. It is centred under the rooms, 22 units below them: X 100, W 200, Bottom 300
            // give (200, 322).
            if (makeLabel && !canvas.Doc.Shapes.OfType<AreaLabelShape>().Any(l => l.Mode == UnionKind.Этаж && l.Value == floor)) {
                RectangleF b = RectangleF.Empty; bool any = false;
                foreach (RoomShape r in rooms) b = Geo.Union(b, r.GetBounds(), ref any);
                canvas.Doc.Shapes.Add(new AreaLabelShape { Mode = UnionKind.Этаж, Value = floor,
                    X = b.X + b.Width / 2, Y = b.Bottom + 22, Height = 4.5f });
            }
            // Setting the box text fires its TextChanged handler, which makes this floor the
            // default for new rooms.
            tbFloor.Text = floor;
            canvas.Commit();
        }

        void InsertRoomTable() {
            // The table is placed by click through StartPaste, with fixed width 170 and row height
            // 4.4.
            canvas.StartPaste(new List<Shape> { new TableShape { Width = 170, RowHeight = 4.4f } });
            stHint.Text = "Таблица помещений: щёлкните в месте вставки. Таблица обновляется автоматически при изменении площадей.";
        }

        /// <summary>
        /// The dialog edits the live canvas. OK commits those edits and refreshes the grid; any
        /// other result calls canvas.Revert. Table insertion and report requests are handled
        /// afterwards, whichever way the dialog closed.
        /// </summary>
        void OpenRooms() {
            using (RoomsForm f = new RoomsForm(canvas)) {
                DialogResult r = f.ShowDialog(this);
                if (r == DialogResult.OK) { canvas.Commit(); OnSelection(); }
                else canvas.Revert();
                if (f.InsertTableRequested) InsertRoomTable();
                if (f.ReportRequested) OpenReports();
            }
        }


        /// <summary>
        /// Renders the current document to a PNG at 120 dpi in a temp subfolder. The tick count
        /// makes each file name unique. ReportDialog receives this method as a callback, so a
        /// render happens only when the dialog calls it.
        /// </summary>
        string RenderPlanImage() {
            string dir = Path.Combine(Path.GetTempPath(), "InventoryReports");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "plan_" + DateTime.Now.Ticks + ".png");
            Exporter.SaveImage(canvas.Doc, path, 120, false);
            return path;
        }

        void OpenReports() {
            using (ReportDialog f = new ReportDialog(canvas.Doc, RenderPlanImage)) f.ShowDialog(this);
        }

        void ShowReport(string title, string html, string img) {
            using (ReportViewer f = new ReportViewer(title, html, img)) f.ShowDialog(this);
        }

        // -------------------------------------------------- обратная связь с канвой
        void WireCanvas() {
            canvas.SelectionChanged += (s, e) => OnSelection();
            canvas.DocChanged += (s, e) => { UpdateTitle(); props.Refresh(); };
            // Checks exactly the registered button whose tool equals canvas.Tool and unchecks all
            // others.
            canvas.ToolChanged += (s, e) => { foreach (var kv in toolButtons) kv.Value.Checked = kv.Key == canvas.Tool; };
            // P2M converts canvas coordinates to metres before display.
            canvas.CursorMoved += p => stCoords.Text = string.Format("X: {0:0.00} м   Y: {1:0.00} м", canvas.P2M(p.X), canvas.P2M(p.Y));
            // The percentage is Zoom / 3.78 × 100: a Zoom of 3.78 shows 100%, and 7.56 shows 200%.
            canvas.ViewChanged += (s, e) => stZoom.Text = "Масштаб: " + (canvas.Zoom / 3.78f * 100f).ToString("0") + "%";
            canvas.Hint += h => stHint.Text = h;
            canvas.TogglesChanged += (s, e) => SyncToggles();

            // контекстное меню выделения
            ContextMenuStrip cm = new ContextMenuStrip { Renderer = new FlatRenderer(), ImageScalingSize = new Size(20, 20) };
            // Selection context menu; the canvas decides when to show it once it is assigned to
            // SelectionMenu below.
            cm.Items.Add("Объединить в квартиру...", Icons.Get("apt", 20), (s, e) => AssignApartment());
            cm.Items.Add("Назначить этаж...", Icons.Get("floor", 20), (s, e) => AssignFloor());
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("Копировать", Icons.Get("copy", 20), (s, e) => canvas.CopySelection());
            cm.Items.Add("Дублировать", Icons.Get("paste", 20), (s, e) => canvas.Duplicate());
            cm.Items.Add("Повернуть на 90°", Icons.Get("rotate", 20), (s, e) => canvas.RotateSelection(90));
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("Сгруппировать", Icons.Get("group", 20), (s, e) => canvas.Group());
            cm.Items.Add("Разгруппировать", Icons.Get("ungroup", 20), (s, e) => canvas.Ungroup());
            var alm = new ToolStripMenuItem("Выровнять", Icons.Get("alignch", 20));
            alm.DropDownItems.Add("По левому краю", Icons.Get("alignl", 20), (s, e) => canvas.AlignSelection(AlignMode.Left));
            alm.DropDownItems.Add("По центру (гориз.)", Icons.Get("alignch", 20), (s, e) => canvas.AlignSelection(AlignMode.CenterH));
            alm.DropDownItems.Add("По правому краю", Icons.Get("alignr", 20), (s, e) => canvas.AlignSelection(AlignMode.Right));
            alm.DropDownItems.Add("По верхнему краю", Icons.Get("alignt", 20), (s, e) => canvas.AlignSelection(AlignMode.Top));
            alm.DropDownItems.Add("По середине (верт.)", Icons.Get("alignm", 20), (s, e) => canvas.AlignSelection(AlignMode.Middle));
            alm.DropDownItems.Add("По нижнему краю", Icons.Get("alignb", 20), (s, e) => canvas.AlignSelection(AlignMode.Bottom));
            alm.DropDownItems.Add("Распределить по горизонтали", Icons.Get("disth", 20), (s, e) => canvas.DistributeSelection(true));
            alm.DropDownItems.Add("Распределить по вертикали", Icons.Get("distv", 20), (s, e) => canvas.DistributeSelection(false));
            cm.Items.Add(alm);
            cm.Items.Add("На передний план", Icons.Get("front", 20), (s, e) => canvas.BringSelectionToFront());
            cm.Items.Add("На задний план", Icons.Get("back", 20), (s, e) => canvas.SendSelectionToBack());
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("Сохранить как шаблон...", Icons.Get("template", 20), (s, e) => SaveUserTemplate());
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("Удалить", Icons.Get("delete", 20), (s, e) => canvas.DeleteSelection());
            canvas.SelectionMenu = cm;
        }

        /// <summary>
        /// Sets the width of the property grid's name column by calling MoveSplitterTo on the
        /// grid's non-public gridView field through reflection. Any exception is swallowed, leaving
        /// the column as it was.
        /// </summary>
        static void SetLabelWidth(PropertyGrid g, int w) {
            try {
                System.Reflection.FieldInfo f = typeof(PropertyGrid).GetField("gridView", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                object view = f.GetValue(g);
                view.GetType().GetMethod("MoveSplitterTo", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(view, new object[] { w });
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the combo and the property grid from canvas.Selection. It runs on every
        /// SelectionChanged event and after commands that change room attributes or drop the
        /// selection.
        /// </summary>
        internal void OnSelection() {
            propCombo.Items.Clear();
            List<Shape> sel = canvas.Selection;
            if (sel.Count == 0) {
                // With nothing selected, the grid edits the document itself; the
                // PropertyValueChanged handler treats this case separately.
                props.SelectedObject = canvas.Doc;
                propCombo.Items.Add("Документ (реквизиты объекта)");
                propCombo.SelectedIndex = 0;
            } else if (sel.Count == 1) {
                props.SelectedObject = sel[0];
                propCombo.Items.Add(new ShapeItem { Shape = sel[0] });
                propCombo.SelectedIndex = 0;
            } else {
                // Several shapes: index 0 is the count summary, each shape follows as a ShapeItem,
                // and the grid edits all of them at once.
                propCombo.Items.Add("Выделено объектов: " + sel.Count);
                foreach (Shape s in sel) propCombo.Items.Add(new ShapeItem { Shape = s });
                propCombo.SelectedIndex = 0;
                props.SelectedObjects = sel.Cast<object>().ToArray();
            }
            // When rooms are selected, the hint shows their count and total area; for example,
            // rooms of 12.5, 8 and 4 m² sum to 24.5. Otherwise it shows the single shape's Kind or
            // the object count. Summer rooms are included in this sum, unlike AssignApartment's
            // total.
            if (sel.Count > 0) {
                List<RoomShape> rm = sel.OfType<RoomShape>().ToList();
                stHint.Text = rm.Count > 0 ? $"Выделено помещений: {rm.Count}, сумма площадей {Fmt.Area(rm.Sum(r => r.Area))} м²" : (sel.Count == 1 ? sel[0].Kind : "Выделено объектов: " + sel.Count);
            }
            // Runs after every selection change so the name column is set to 160 px.
            SetLabelWidth(props, 160);
        }

        // -------------------------------------------------- клавиатура
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // Editing shortcuts such as copy, paste and undo go to the canvas only when no
            // text-like control has focus, so Ctrl+C or Ctrl+Z inside a text box keeps its normal
            // meaning.
            bool textFocus = ActiveControlIsText();
            if (!textFocus) {
                switch (keyData) {
                    case Keys.Control | Keys.Z: canvas.Undo(); return true;
                    case Keys.Control | Keys.Y: case Keys.Control | Keys.Shift | Keys.Z: canvas.Redo(); return true;
                    case Keys.Control | Keys.C: canvas.CopySelection(); return true;
                    case Keys.Control | Keys.X: canvas.CutSelection(); return true;
                    case Keys.Control | Keys.V: canvas.PasteClipboard(); return true;
                    case Keys.Control | Keys.D: canvas.Duplicate(); return true;
                    case Keys.Control | Keys.A: canvas.SetTool(ToolKind.Select); canvas.SelectAll(); return true;
                    case Keys.Control | Keys.G: canvas.Group(); return true;
                    case Keys.Control | Keys.Shift | Keys.G: canvas.Ungroup(); return true;
                    case Keys.Home: canvas.FitAll(); return true;
                }
            }
            // File, print and report shortcuts work whatever has focus, text boxes included.
            switch (keyData) {
                case Keys.Control | Keys.N: NewDoc(); return true;
                case Keys.Control | Keys.O: OpenDialog(); return true;
                case Keys.Control | Keys.S: Save(false); return true;
                case Keys.Control | Keys.Shift | Keys.S: Save(true); return true;
                case Keys.Control | Keys.P: Print(1, 1, false); return true;
                case Keys.Control | Keys.R: OpenReports(); return true;
            }
            // Any other key goes through normal processing, which includes the menu item shortcuts
            // and the controls themselves.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Follows the ActiveControl chain through nested container controls down to the control
        /// that really has focus. The canvas never counts as text. The "GridView" name check
        /// catches controls whose type name contains it, such as the grid's inner editing view.
        /// </summary>
        bool ActiveControlIsText() {
            Control c = ActiveControl;
            while (c is ContainerControl && ((ContainerControl)c).ActiveControl != null) c = ((ContainerControl)c).ActiveControl;
            if (c == canvas) return false;
            // ToolStrip counts as text so that typing in the floor and apartment boxes on the
            // ribbon is not taken as a canvas shortcut.
            return c is TextBoxBase || c is ComboBox || c is NumericUpDown
                || (c != null && c.GetType().FullName.Contains("GridView"))
                || c is PropertyGrid || c is ToolStrip;
        }

        // -------------------------------------------------- документ
        void UpdateTitle() {
            // Untitled documents show a fixed name. A modified document adds " *": for example,
            // "plan.inv" becomes "... - [plan.inv *]".
            string name = filePath == null ? "Новый чертёж" : Path.GetFileName(filePath);
            Text = AppTitle + " - [" + name + (canvas.Modified ? " *" : "") + "]";
            // The document caption also shows scale, sheet size in millimetres and the object
            // address, so it changes after any attribute edit that triggers UpdateTitle.
            docTab.Text = "📄  " + name + (canvas.Modified ? " *" : "") + "      Масштаб 1:" + canvas.Doc.Scale + "   Лист " + canvas.Doc.PageWidth + "×" +
                          canvas.Doc.PageHeight + " мм   " + canvas.Doc.FullAddress();
            stFile.Text = name;
        }

        bool ConfirmLoss() {
            return true;
        }

        /// <summary>
        /// Replaces the document on the canvas and resets to the select tool. Title and grid are
        /// refreshed before fitting. The second FitAll runs once the message queue reaches it,
        /// redoing the fit after pending layout messages. BeginInvoke needs a window handle, hence
        /// the check.
        /// </summary>
        void SetDoc(PlanDocument d, string path) {
            filePath = path;
            canvas.SetDocument(d);
            canvas.SetTool(ToolKind.Select);
            UpdateTitle(); OnSelection();
            canvas.FitAll();
            if (IsHandleCreated) BeginInvoke(new Action(canvas.FitAll));
        }

        /// <summary>
        /// Creates an empty document, makes it PlanDocument.Current, and adds the frame kit
        /// straight into its shapes before handing it to the canvas with no path.
        /// </summary>
        void NewDoc() {
            if (!ConfirmLoss()) return;
            PlanDocument d = new PlanDocument();
            PlanDocument.Current = d;
            d.Shapes.AddRange(TemplateBuilder.Kit(d));
            SetDoc(d, null);
            stHint.Text = "Новый чертёж. Заполните реквизиты объекта слева, постройте стены (вкладка «Редактор») и помещения (вкладка «БТИ»).";
        }

        void NewSample() {
            SetDoc(SampleBuilder.Build(), null);
            stHint.Text = "Открыт пример поэтажного плана. Вкладка «БТИ»: «Помещения и части», «Отчёты». Щелчок по помещению — его атрибуты слева.";
        }

        void OpenDialog() {
            if (!ConfirmLoss()) return;
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = FileFilter })
                if (dlg.ShowDialog(this) == DialogResult.OK) OpenAny(dlg.FileName);
        }

        /// <summary>
        /// The extension check is case-insensitive. A DXF file never becomes the document's file: a
        /// blank document with no path is loaded, and the drawing is imported into it as an
        /// underlay group. The import area leaves 25 left, 10 top and 10 right and bottom: a 297 ×
        /// 210 sheet gives (25, 10, 262, 190).
        /// </summary>
        void OpenAny(string path) {
            if (Path.GetExtension(path).ToLowerInvariant() == ".dxf") {
                PlanDocument d = new PlanDocument();
                PlanDocument.Current = d;
                SetDoc(d, null);
                ImportDxfFile(path, new RectangleF(25, 10, d.PageWidth - 35, d.PageHeight - 20));
            } else OpenFile(path);
        }

        /// <summary>
        /// Load failures leave the current document in place and only report the message.
        /// </summary>
        void OpenFile(string path) {
            try {
                SetDoc(PlanDocument.Load(path), path);
            } catch (Exception ex) {
                MessageBox.Show(this, "Не удалось открыть файл:\n" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns true only after a successful write. A new document or Save As shows the dialog,
        /// which offers the current file name or a default name. A cancelled dialog or a write
        /// error leaves filePath and the modified mark unchanged.
        /// </summary>
        bool Save(bool saveAs) {
            if (Demo.Block(this, "Сохранение")) return false;
            string path = filePath;
            if (saveAs || path == null) {
                using (SaveFileDialog dlg = new SaveFileDialog { Filter = "Чертёж Инвентаризации (*.inv)|*.inv",
                       FileName = path == null ? "Поэтажный план.inv" : Path.GetFileName(path) }) {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                    path = dlg.FileName;
                }
            }
            try {
                canvas.Doc.Save(path);
                filePath = path;
                canvas.Modified = false;
                UpdateTitle();
                stHint.Text = "Сохранено: " + path;
                return true;
            } catch (Exception ex) {
                MessageBox.Show(this, "Ошибка сохранения:\n" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        // -------------------------------------------------- изображения и DXF
        void InsertImage() {
            using (OpenFileDialog dlg = new OpenFileDialog {
                Filter = "Изображения|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|Все файлы|*.*"
            }) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try {
                    // The file is read once into memory. The size is taken from an image decoded
                    // from that buffer, and the same bytes are stored in the shape.
                    byte[] b = File.ReadAllBytes(dlg.FileName);
                    Size sz;
                    using (MemoryStream ms = new MemoryStream(b))
                    using (Image img = Image.FromStream(ms)) sz = img.Size;
                    PlanDocument d = canvas.Doc;
                    DialogResult r = MessageBox.Show(this, "Вписать изображение в лист?\n\n«Да» — вписать автоматически.\n«Нет» — указать область мышью.",
                                                     AppTitle, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (r == DialogResult.Cancel) return;
                    if (r == DialogResult.Yes) {
                        // Automatic fit uses an area with 25 margins left and top, shrunk by 40 in
                        // width and 80 in height. The image is scaled uniformly and centred: a 297
                        // × 210 sheet gives a 257 × 130 area, and a 1000 × 500 px image gets scale
                        // 0.257, size 257 × 128.5, at (25, 25.75).
                        RectangleF area = new RectangleF(25, 25, d.PageWidth - 40, d.PageHeight - 80);
                        float sc = Math.Min(area.Width / sz.Width, area.Height / sz.Height);
                        ImageShape img = new ImageShape { Data = b, W = sz.Width * sc, H = sz.Height * sc };
                        img.X = area.X + (area.Width - img.W) / 2;
                        img.Y = area.Y + (area.Height - img.H) / 2;
                        canvas.AddShapes(new[] { img }, true);
                        stHint.Text = "Подложка вставлена. Обведите стены, затем заблокируйте подложку кнопкой «Блокировать».";
                    } else {
                        // Manual placement: the bytes and pixel size are handed to the canvas, and
                        // the image tool takes the region from the mouse.
                        canvas.PendingImage = b;
                        canvas.PendingImageSize = sz;
                        canvas.SetTool(ToolKind.Image);
                    }
                } catch (Exception ex) {
                    MessageBox.Show(this, "Не удалось загрузить изображение:\n" + ex.Message, AppTitle);
                }
            }
        }

        /// <summary>
        /// Works on top-level images only. If any is unlocked, all become locked; if all are
        /// locked, all are unlocked. Images are removed from the selection and the grid is rebuilt
        /// before Commit.
        /// </summary>
        void ToggleImageLock() {
            List<ImageShape> imgs = canvas.Doc.Shapes.OfType<ImageShape>().ToList();
            if (imgs.Count == 0) { stHint.Text = "На чертеже нет растровых подложек."; return; }
            bool lockAll = imgs.Any(i => !i.Locked);
            foreach (ImageShape i in imgs) i.Locked = lockAll;
            canvas.Selection.RemoveAll(s => s is ImageShape);
            OnSelection();
            canvas.Commit();
            stHint.Text = lockAll ? "Подложки заблокированы." : "Подложки разблокированы.";
        }

        void ImportDxf() {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Чертёж DXF (*.dxf)|*.dxf" }) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                PlanDocument d = canvas.Doc;
                // Imports into the same margins as the automatic raster fit, unlike OpenAny, which
                // uses a larger area.
                ImportDxfFile(dlg.FileName, new RectangleF(25, 25, d.PageWidth - 40, d.PageHeight - 80));
            }
        }

        /// <summary>
        /// The whole drawing arrives as one GroupShape, added to the document in a single call. The
        /// wait cursor is reset in finally even when the import fails.
        /// </summary>
        void ImportDxfFile(string path, RectangleF area) {
            try {
                Cursor = Cursors.WaitCursor;
                GroupShape g = DxfImport.Import(path, area);
                canvas.AddShapes(new[] { g }, true);
                stHint.Text = "Импортировано объектов: " + g.Children.Count + ". Группу можно разгруппировать (Ctrl+Shift+G).";
            } catch (Exception ex) {
                MessageBox.Show(this, "Ошибка импорта DXF:\n" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally { Cursor = Cursors.Default; }
        }

        // -------------------------------------------------- вывод
        string DefaultName(string ext) {
            // For example, a file path ending in "дом.inv" with ".pdf" gives "дом.pdf"; with no
            // file path the base name is the fixed default.
            return (filePath == null ? "Поэтажный план" : Path.GetFileNameWithoutExtension(filePath)) + ext;
        }

        /// <summary>
        /// Steps run in order: the Demo.Block check, the DPI and colour prompt, then the file
        /// dialog. Cancelling any step exports nothing. The same dpi and colour values go to either
        /// the PDF or the raster exporter.
        /// </summary>
        void ExportImage(bool pdf) {
            if (Demo.Block(this, "Экспорт")) return;
            int dpi; bool color;
            if (!Dialogs.AskDpi(pdf ? "Экспорт в PDF" : "Экспорт в изображение", out dpi, out color)) return;
            using (SaveFileDialog dlg = new SaveFileDialog {
                Filter = pdf ? "PDF (*.pdf)|*.pdf" : "PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg|BMP (*.bmp)|*.bmp",
                FileName = DefaultName(pdf ? ".pdf" : ".png") }) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try {
                    Cursor = Cursors.WaitCursor;
                    if (pdf) Exporter.SavePdf(canvas.Doc, dlg.FileName, dpi, color);
                    else Exporter.SaveImage(canvas.Doc, dlg.FileName, dpi, color);
                    stHint.Text = "Экспортировано: " + dlg.FileName;
                } catch (Exception ex) {
                    MessageBox.Show(this, "Ошибка экспорта:\n" + ex.Message, AppTitle);
                } finally { Cursor = Cursors.Default; }
            }
        }

        /// <summary>
        /// Writes through DxfWriter; errors are reported and leave the status hint unchanged.
        /// </summary>
        void ExportDxf() {
            if (Demo.Block(this, "Экспорт в DXF")) return;
            using (SaveFileDialog dlg = new SaveFileDialog { Filter = "DXF (*.dxf)|*.dxf", FileName = DefaultName(".dxf") }) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try {
                    DxfWriter.Export(canvas.Doc, dlg.FileName);
                    stHint.Text = "Экспортировано в DXF: " + dlg.FileName;
                } catch (Exception ex) {
                    MessageBox.Show(this, "Ошибка экспорта:\n" + ex.Message, AppTitle);
                }
            }
        }

        /// <summary>
        /// Multi-sheet printing asks for A4 and turns landscape when PageWidth × rows ÷ (PageHeight
        /// × cols) is above 1: a 420 × 297 sheet on 1 column and 2 rows gives 840 ÷ 297, so
        /// landscape. A single sheet asks for A3 when either side exceeds 400, otherwise A4. A size
        /// the printer does not list keeps the printer's default.
        /// </summary>
        PlanPrinter MakePrinter(int cols, int rows, bool mono) {
            PlanPrinter p = new PlanPrinter(canvas.Doc) { Cols = cols, Rows = rows, Mono = mono };
            if (cols * rows > 1) {
                PaperSize a4 = p.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(s => s.Kind == PaperKind.A4);
                if (a4 != null) p.DefaultPageSettings.PaperSize = a4;
                p.DefaultPageSettings.Landscape = canvas.Doc.PageWidth * rows / (canvas.Doc.PageHeight * cols) > 1f;
            } else {
                PaperKind want = canvas.Doc.PageWidth > 400 || canvas.Doc.PageHeight > 400 ? PaperKind.A3 : PaperKind.A4;
                PaperSize ps = p.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(s => s.Kind == want);
                if (ps != null) p.DefaultPageSettings.PaperSize = ps;
            }
            return p;
        }

        /// <summary>
        /// For tiled output the preview shows several pages at once, capped at 4 columns and 3
        /// rows. Any printing error, such as no printer, is reported in a message box.
        /// </summary>
        void Preview(int cols, int rows, bool mono) {
            if (Demo.Block(this, "Печать")) return;
            try {
                using (PlanPrinter p = MakePrinter(cols, rows, mono)) {
                    using (PrintPreviewDialog dlg = new PrintPreviewDialog {
                        Document = p, Width = 1100, Height = 800, UseAntiAlias = true,
                        Text = "Предварительный просмотр" }) {
                        if (cols * rows > 1) {
                            dlg.PrintPreviewControl.Columns = Math.Min(cols, 4);
                            dlg.PrintPreviewControl.Rows = Math.Min(rows, 3);
                        }
                        dlg.ShowDialog(this);
                    }
                }
            } catch (Exception ex) {
                MessageBox.Show(this, "Печать недоступна:\n" + ex.Message, AppTitle);
            }
        }

        /// <summary>
        /// Prints only after the print dialog returns OK; the printer object is disposed either
        /// way.
        /// </summary>
        void Print(int cols, int rows, bool mono) {
            if (Demo.Block(this, "Печать")) return;
            try {
                using (PlanPrinter p = MakePrinter(cols, rows, mono)) {
                    using (PrintDialog dlg = new PrintDialog { Document = p, UseEXDialog = true })
                        if (dlg.ShowDialog(this) == DialogResult.OK) p.Print();
                }
            } catch (Exception ex) {
                MessageBox.Show(this, "Ошибка печати:\n" + ex.Message, AppTitle);
            }
        }

        /// <summary>
        /// Tiled output goes to the preview, not straight to the printer; printing is started from
        /// the preview window.
        /// </summary>
        void PrintTiles() {
            if (Demo.Block(this, "Печать")) return;
            int cols, rows; bool mono;
            if (!Dialogs.AskTiles(out cols, out rows, out mono)) return;
            Preview(cols, rows, mono);
        }

        void About() {
            MessageBox.Show(this,
                "Инвентаризация 1.0\n\n" +
                "Поэтажные планы БТИ, схемы земельных участков и инженерных сетей, технические паспорта, экспликации и ведомости.\n\n" +
                "Порядок работы:\n" +
                "  1. Реквизиты объекта — в «Свойствах» (ничего не выделено).\n" +
                "  2. Стены — «Редактор» или дерево «Сложные с шириной»; двери и окна встраиваются в стену.\n" +
                "  3. Помещения — «БТИ → Помещение по щелчку»: щёлкните внутри комнаты, контур и площадь определятся сами.\n" +
                "  4. Выделите комнаты → «Квартира»; «Помещения и части» — таблица атрибутов.\n" +
                "  5. «Отчёты» — техпаспорт, экспликация, каталог координат, ведомости, свои шаблоны.\n\n" +
                "Горячие клавиши: Esc, Enter, Del, R (поворот), Ctrl+Z/Y, Ctrl+C/V/D, Ctrl+G, Ctrl+R (отчёты),\n" +
                "F3 привязка, F7 сетка, F8 орто, F9 шаг, F11 отслеживание, Home — весь лист.",
                "О программе", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Closing is cancelled when ConfirmLoss returns false.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (!ConfirmLoss()) e.Cancel = true;
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Wraps a shape for the selection combo: ToString supplies the displayed text from Kind,
        /// and the reference lets a combo choice put that shape into the property grid.
        /// </summary>
        class ShapeItem {
            public Shape Shape;
            public override string ToString() {
                return Shape.Kind;
            }
        }
    }
}
