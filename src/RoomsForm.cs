/*
 * A modal dialog lists every RoomShape in the canvas document as a tree of floors, apartments and
 * rooms, and shows an editable grid of the rooms under the selected tree node. Grid edits are
 * written straight into the shapes and the canvas is repainted. Selecting grid rows replaces the
 * canvas selection with the matching shapes. The `shown` list holds the grid's rooms in row order,
 * so a row index is also a shape index, and `filling` mutes the change handlers while the form
 * writes cells itself. Search, highlight and renumber all work over `shown`, and two public flags
 * record which closing button was used.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;

namespace Inventory {

public class RoomsForm : Form {

    readonly PlanCanvas canvas;
    readonly TreeView tree;
    readonly DataGridView grid;
    readonly TextBox search;
    readonly CheckBox matchCase;
    /// <summary>
    /// Rebuilt by each FillGrid call; grid row i always shows shown[i], and CellChanged,
    /// HighlightSelected, Find and HighlightFound rely on that match.
    /// </summary>
    List<RoomShape> shown = new List<RoomShape>();
    /// <summary>
    /// True while the form fills or refreshes cells, so CellChanged and HighlightSelected return
    /// early instead of writing back into shapes or resetting the canvas selection.
    /// </summary>
    bool filling;

    /// <summary>
    /// Set by the report and table buttons just before the dialog closes with OK; the form does
    /// nothing else with them.
    /// </summary>
    public bool InsertTableRequested;
    public bool ReportRequested;

    public RoomsForm(PlanCanvas c) {
        canvas = c;
        this.Text = "Помещения и части";
        Width = 1100; Height = 640;
        StartPosition = FormStartPosition.CenterParent;
        this.Font = new Font("Segoe UI", 9f);
        MinimizeBox = false; ShowInTaskbar = false;

        var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        // The splitter position is applied on Load, after the form has its size, rather than while
        // the container is still being built.
        Load += (s, e) => { split.SplitterDistance = 250; };

        tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false, BorderStyle = BorderStyle.FixedSingle };
        split.Panel1.Controls.Add(tree);
        split.Panel1.Padding = new Padding(8, 8, 0, 0);
        split.Panel2.Padding = new Padding(0, 8, 8, 0);

        grid = new DataGridView {
            Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, BackgroundColor = Color.White,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            EditMode = DataGridViewEditMode.EditOnEnter
        };
        BuildColumns();
        var right = new Panel { Dock = DockStyle.Fill };
        var searchBar = new FlowLayoutPanel {
            Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(0, 4, 0, 0)
        };
        search = new TextBox { Width = 160 };
        matchCase = new CheckBox { Text = "С учётом регистра", AutoSize = true };
        var bNext = new Button { Text = "Следующее", AutoSize = true };
        var bPrev = new Button { Text = "Предыдущее", AutoSize = true };
        var bAll = new Button { Text = "Подсветить все", AutoSize = true };
        var bRenum = new Button { Text = "Перенумеровать", AutoSize = true };
        searchBar.Controls.AddRange(new Control[] {
            new Label { Text = "Найти:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) },
            search, bNext, bPrev, bAll, matchCase, bRenum });
        // The grid is added before the bottom-docked search bar, so the bar takes its strip first
        // and the Fill-docked grid gets the rest; split and bottom at the end of the constructor
        // follow the same order.
        right.Controls.Add(grid);
        right.Controls.Add(searchBar);
        split.Panel2.Controls.Add(right);
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 46 };
        var bReport = new Button { Text = "Отчёт...", Left = 8, Top = 10, Width = 90 };
        var bInsert = new Button { Text = "Вставить таблицу в чертёж", Left = 106, Top = 10, Width = 200 };
        var bOk = new Button { Text = "OK", Width = 90, Top = 10, Anchor = AnchorStyles.Top | AnchorStyles.Right, DialogResult = DialogResult.OK };
        var bCancel = new Button { Text = "Отмена", Width = 90, Top = 10, Anchor = AnchorStyles.Top | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
        bottom.Controls.AddRange(new Control[] { bReport, bInsert, bOk, bCancel });
        // OK and Cancel are placed from the panel's right edge on every resize.
        bottom.Resize += (s, e) => { bCancel.Left = bottom.Width - 100; bOk.Left = bottom.Width - 196; };
        // With no AcceptButton, Enter while editing a cell does not close the dialog; Escape still
        // acts as Cancel.
        AcceptButton = null; CancelButton = bCancel;
        this.Controls.Add(split);
        this.Controls.Add(bottom);

        FillTree();
        tree.AfterSelect += (s, e) => FillGrid();
        grid.CellValueChanged += (s, e) => CellChanged(e.RowIndex, e.ColumnIndex);
        // A checkbox click is committed at once, so CellValueChanged fires immediately instead of
        // when the cell loses focus.
        grid.CurrentCellDirtyStateChanged += (s, e) => {
            if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewCheckBoxCell)
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // Grid data errors are swallowed instead of being thrown.
        grid.DataError += (s, e) => { e.ThrowException = false; };
        grid.SelectionChanged += (s, e) => HighlightSelected();
        bNext.Click += (s, e) => Find(1);
        bPrev.Click += (s, e) => Find(-1);
        bAll.Click += (s, e) => HighlightFound();
        bRenum.Click += (s, e) => Renumber();
        bReport.Click += (s, e) => { ReportRequested = true; DialogResult = DialogResult.OK; Close(); };
        bInsert.Click += (s, e) => { InsertTableRequested = true; DialogResult = DialogResult.OK; Close(); };
        // Selecting the root raises AfterSelect, so the first FillGrid call shows every room.
        Shown += (s, e) => { if (tree.Nodes.Count > 0) tree.SelectedNode = tree.Nodes[0]; tree.ExpandAll(); };
    }

    /// <summary>
    /// Enumerated afresh on each use, so edits and renumbering are seen by the next FillTree or
    /// FillGrid.
    /// </summary>
    IEnumerable<RoomShape> AllRooms => canvas.Doc.AllShapesDeep().OfType<RoomShape>();

    void BuildColumns() {
        Func<string, string, float, DataGridViewColumn> tc = (name, head, w) =>
            new DataGridViewTextBoxColumn { Name = name, HeaderText = head, FillWeight = w };
        grid.Columns.Add(tc("desc", "Описание", 130));
        grid.Columns["desc"].ReadOnly = true;
        grid.Columns.Add(tc("floor", "Этаж", 45));
        grid.Columns.Add(tc("apt", "Квартира", 60));
        grid.Columns.Add(tc("num", "Номер", 50));
        var lt = new DataGridViewComboBoxColumn { Name = "type", HeaderText = "Тип", FillWeight = 70, FlatStyle = FlatStyle.Flat };
        // Combo items are enum names, so these cells hold strings that CellChanged turns back into
        // values with Enum.Parse.
        lt.Items.AddRange(Enum.GetNames(typeof(LivingKind)));
        grid.Columns.Add(lt);
        grid.Columns.Add(tc("purpose", "Назначение", 110));
        grid.Columns.Add(tc("area", "Площадь", 65));
        var ma = new DataGridViewComboBoxColumn { Name = "ma", HeaderText = "Осн./Вспом.", FillWeight = 95, FlatStyle = FlatStyle.Flat };
        ma.Items.AddRange(Enum.GetNames(typeof(MainAux)));
        grid.Columns.Add(ma);
        var us = new DataGridViewComboBoxColumn { Name = "usage", HeaderText = "Вид площади", FillWeight = 100, FlatStyle = FlatStyle.Flat };
        us.Items.AddRange(Enum.GetNames(typeof(RoomUsage)));
        grid.Columns.Add(us);
        grid.Columns.Add(tc("height", "Высота", 50));
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "unauth", HeaderText = "Самовольно", FillWeight = 60 });
        grid.Columns.Add(tc("note", "Примечание", 100));
    }

    void FillTree() {
        tree.Nodes.Clear();
        var all = AllRooms.ToList();
        var root = new TreeNode("ПЛОЩАДИ ИЗ ФАЙЛА") { Tag = "all" };
        tree.Nodes.Add(root);
        // A null floor is grouped with the empty floor. The tag's second element is null, which
        // FillGrid reads as the whole floor.
        foreach (var floor in all.Select(r => r.Floor ?? "").Distinct().OrderBy(Reports.NumKey)) {
            var fn = new TreeNode("Этаж №" + floor) { Tag = new string[] { floor, null } };
            root.Nodes.Add(fn);
            foreach (var apt in all.Where(r => (r.Floor ?? "") == floor).Select(r => r.Apartment ?? "").Distinct().OrderBy(Reports.NumKey)) {
                // The apartment element may be an empty string, which means rooms with no
                // apartment, not the whole floor.
                var an = new TreeNode(string.IsNullOrEmpty(apt) ? "Без квартиры" : "Квартира №" + apt) { Tag = new[] { floor, apt } };
                fn.Nodes.Add(an);
                foreach (var r in all.Where(x => (x.Floor ?? "") == floor && (x.Apartment ?? "") == apt).OrderBy(x => Reports.NumKey(x.Number))) {
                    // Ordinary rooms get "Комната №". Other usages get their enum name with
                    // underscores turned into spaces, followed by the number.
                    string label = (r.Usage == RoomUsage.Помещение ? "Комната №" : r.Usage.ToString().Replace('_', ' ') + " №") + r.Number;
                    an.Nodes.Add(new TreeNode(label) { Tag = r });
                }
            }
        }
    }

    /// <summary>
    /// A RoomShape tag limits the grid to that room. A string[] tag filters by floor, and by
    /// apartment unless the second element is null. The root's "all" tag matches neither cast, so
    /// every room is shown.
    /// </summary>
    void FillGrid() {
        filling = true;
        grid.Rows.Clear();
        var sel = tree.SelectedNode;
        var rooms = AllRooms.ToList();
        if (sel != null) {
            var room = sel.Tag as RoomShape;
            var floorApt = sel.Tag as string[];
            if (room != null) rooms = new List<RoomShape> { room };
            else if (floorApt != null) rooms = rooms.Where(x => (x.Floor ?? "") == floorApt[0]
                && (floorApt[1] == null || (x.Apartment ?? "") == floorApt[1])).ToList();
        }
        // Floor, then apartment, then number, each compared by Reports.NumKey; this order defines
        // row indexes until the next fill.
        shown = rooms.OrderBy(x => Reports.NumKey(x.Floor)).ThenBy(x => Reports.NumKey(x.Apartment))
                     .ThenBy(x => Reports.NumKey(x.Number)).ToList();
        foreach (var r in shown)
            grid.Rows.Add(r.Kind, r.Floor, r.Apartment, r.Number, r.Living.ToString(), r.Purpose,
                          Fmt.Area(r.Area), r.MainAux.ToString(), r.Usage.ToString(), Fmt.M(r.Height),
                          r.Unauthorized, r.Note);
        filling = false;
    }

    void CellChanged(int row, int col) {
        // A row index of -1 is the header; rows past `shown` have no shape.
        if (filling || row < 0 || row >= shown.Count) return;
        var r = shown[row];
        string v = Convert.ToString(grid.Rows[row].Cells[col].Value) ?? "";
        switch (grid.Columns[col].Name) {
            case "floor": r.Floor = v.Trim(); break;
            case "apt": r.Apartment = v.Trim(); break;
            case "num": r.Number = v.Trim(); break;
            case "type": r.Living = (LivingKind)Enum.Parse(typeof(LivingKind), v); break;
            case "purpose": r.Purpose = v; break;
            case "ma": r.MainAux = (MainAux)Enum.Parse(typeof(MainAux), v); break;
            case "usage": r.Usage = (RoomUsage)Enum.Parse(typeof(RoomUsage), v); break;
            case "height":
                // Text that does not parse as a number leaves Height unchanged.
                float h; if (TryF(v, out h)) r.Height = h; break;
            case "area":
                // A typed value within 0.05 of GeomArea is stored as 0 rather than as an override.
                // With GeomArea 12.34, typing 12.3 stores 0 and typing 13 stores 13.
                float a; if (TryF(v, out a)) r.AreaOverride = Math.Abs(a - r.GeomArea) < 0.05f ? 0 : a; break;
            case "unauth": r.Unauthorized = grid.Rows[row].Cells[col].Value is bool && (bool)grid.Rows[row].Cells[col].Value; break;
            case "note": r.Note = v; break;
        }
        // Kind and Area are read back from the shape after the edit, under `filling`, so writing
        // them does not re-enter this method. The area cell being edited keeps the text the user
        // typed.
        filling = true;
        grid.Rows[row].Cells["desc"].Value = r.Kind;
        if (grid.Columns[col].Name != "area") grid.Rows[row].Cells["area"].Value = Fmt.Area(r.Area);
        filling = false;
        canvas.Invalidate();
    }

    /// <summary>
    /// Accepts a comma or a point as the decimal mark and parses with the invariant culture, so
    /// "12,5" and "12.5" both give 12.5.
    /// </summary>
    static bool TryF(string s, out float f) {
        return float.TryParse(s.Replace(',', '.'),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f);
    }

    void HighlightSelected() {
        if (filling) return;
        // Rows whose index is outside `shown` are skipped.
        var shapes = grid.SelectedRows.Cast<DataGridViewRow>().Where(x => x.Index < shown.Count)
                         .Select(x => shown[x.Index]).ToList();
        canvas.Selection.Clear();
        canvas.Selection.AddRange(shapes);
        canvas.Invalidate();
    }

    bool Match(RoomShape r, string q) {
        // A match is a substring of the kind, purpose, number, apartment or note; null fields
        // never match.
        var cmp = matchCase.Checked ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return new[] { r.Kind, r.Purpose, r.Number, r.Apartment, r.Note }
               .Any(x => x != null && x.IndexOf(q, cmp) >= 0);
    }

    void Find(int dir) {
        string q = search.Text;
        if (string.IsNullOrEmpty(q) || shown.Count == 0) return;
        // With no current row, the search starts from -1.
        int start = grid.CurrentRow != null ? grid.CurrentRow.Index : -1;
        for (int k = 1; k <= shown.Count; k++) {
            // Wraps around in both directions. With 5 rows, current row 0 and dir -1, k=1 gives
            // ((-1 % 5) + 5) % 5 = 4. The current row itself is tried last, at k = 5.
            int i = ((start + dir * k) % shown.Count + shown.Count) % shown.Count;
            if (Match(shown[i], q)) {
                grid.ClearSelection(); grid.Rows[i].Selected = true;
                grid.CurrentCell = grid.Rows[i].Cells[0]; return;
            }
        }
    }

    /// <summary>
    /// An empty query selects every row. Each selection change runs HighlightSelected, which copies
    /// the selection to the canvas.
    /// </summary>
    void HighlightFound() {
        string q = search.Text;
        grid.ClearSelection();
        for (int i = 0; i < shown.Count; i++)
            if (string.IsNullOrEmpty(q) || Match(shown[i], q)) grid.Rows[i].Selected = true;
    }

    /// <summary>
    /// Only ordinary rooms and summer rooms among the shown rows are renumbered, from 1 within each
    /// floor and apartment pair. Non-summer rooms come first. Within each group, rooms are sorted
    /// by centroid Y in bands of 10 units, then by X. Y values 14 and 16 round to bands 1 and 2,
    /// while 12 and 14 share band 1 and are ordered by X.
    /// </summary>
    void Renumber() {
        var groups = shown.Where(r => r.Usage == RoomUsage.Помещение || r.IsSummer)
                          .GroupBy(r => (r.Floor ?? "") + "|" + (r.Apartment ?? ""));
        foreach (var g in groups) {
            int n = 1;
            foreach (var r in g.OrderBy(r => r.IsSummer)
                     .ThenBy(r => Math.Round(r.Centroid().Y / 10))
                     .ThenBy(r => r.Centroid().X))
                r.Number = (n++).ToString();
        }
        // Numbers feed both the tree labels and the sort order, so both are rebuilt. The node with
        // the same tag is selected again, so the grid keeps the chosen floor, apartment or room.
        object tag = tree.SelectedNode?.Tag;
        FillTree();
        // `same` is declared first so the lambda can call itself while walking child nodes
        // depth-first. Tags are compared element by element because FillTree creates new arrays.
        // If no node matches, the selection becomes null and FillGrid shows every room.
        Func<TreeNodeCollection, TreeNode> same = null;
        same = ns => ns.Cast<TreeNode>().Select(x => Equals(x.Tag, tag) || (x.Tag is string[] a && tag is string[] b && a.SequenceEqual(b)) ? x : same(x.Nodes))
                       .FirstOrDefault(x => x != null);
        tree.SelectedNode = same(tree.Nodes);
        FillGrid(); canvas.Invalidate();
    }
}
}
