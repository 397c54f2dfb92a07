/*
 * Builds small modal dialogs in code, all on one fixed-size form template, and hands back what the
 * user chose. Each public method creates its form through MakeForm, adds its controls and calls
 * AddButtons so that Enter and Esc act as OK and Cancel. It then shows the form modally and reads
 * the controls only when the result is OK. On cancel, out parameters keep the defaults set at the
 * start and the method returns false, or null for text input. EditLayers is the only method that
 * writes into the document, and it does so only after OK.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Inventory
{
    /// <summary>Небольшие диалоги: ввод строки, слои, параметры экспорта и печати.</summary>
    public static class Dialogs
    {
        /// <summary>
        /// The fixed border and the disabled minimize and maximize boxes keep the form at the size
        /// the hard-coded control coordinates below were laid out for.
        /// </summary>
        static Form MakeForm(string title, int width, int height)
        {
            return new Form
            {
                Text = title, Width = width, Height = height, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
                Font = new Font("Segoe UI", 9f), ShowInTaskbar = false
            };
        }

        static void AddButtons(Form f, int top)
        {
            // Both buttons are placed from the right edge of the client area. For example, with a
            // client width of 400, OK spans 212–297 and Cancel spans 304–389.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = f.ClientSize.Width - 188, Top = top, Width = 85 };
            var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Left = f.ClientSize.Width - 96, Top = top, Width = 85 };
            f.Controls.Add(ok); f.Controls.Add(cancel);
            // AcceptButton and CancelButton let Enter and Esc close the form with that button's
            // DialogResult, which ShowDialog then returns.
            f.AcceptButton = ok; f.CancelButton = cancel;
        }

        /// <summary>Строка от пользователя или null при отмене. selectAll — выделить предложенный текст, чтобы ввод его заменял.</summary>
        public static string InputText(string title, string prompt, string value, bool selectAll = true)
        {
            using (Form f = MakeForm(title, 420, 160))
            {
                f.Controls.Add(new Label { Text = prompt, Left = 12, Top = 12, Width = 390, Height = 34 });
                var tb = new TextBox { Text = value ?? "", Left = 12, Top = 48, Width = 380 };
                f.Controls.Add(tb);
                AddButtons(f, 84);
                // Focus and selection are set in Shown, when the text box is on screen. With
                // selectAll false, the caret goes after the existing text, so typing appends to
                // it.
                f.Shown += (s, e) => { tb.Focus(); if (selectAll) tb.SelectAll(); else tb.Select(tb.TextLength, 0); };
                // The text is read before the using block disposes the form. A null result means
                // cancel, which the caller can tell apart from an empty string.
                return f.ShowDialog() == DialogResult.OK ? tb.Text : null;
            }
        }

        /// <summary>Видимость и блокировка слоёв; true — слои изменены.</summary>
        public static bool EditLayers(PlanDocument doc)
        {
            using (Form f = MakeForm("Слои", 420, 420))
            {
                var grid = new DataGridView
                {
                    Left = 12, Top = 12, Width = 380, Height = 310, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                    RowHeadersVisible = false, BackgroundColor = Color.White, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                };
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Слой", ReadOnly = true, FillWeight = 200 });
                grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Видимый", FillWeight = 70 });
                grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Заблокирован", FillWeight = 90 });
                // Rows follow the order of doc.Layers, so row i is layer i in the write-back loop.
                // Adding and deleting rows is disabled so that this mapping holds.
                foreach (LayerInfo l in doc.Layers) grid.Rows.Add(l.Name, l.Visible, l.Locked);
                f.Controls.Add(grid);
                AddButtons(f, 335);
                if (f.ShowDialog() != DialogResult.OK) return false;
                // EndEdit commits a checkbox the user was still editing, so Cells[].Value holds
                // its final state.
                grid.EndEdit();
                bool changed = false;
                for (int i = 0; i < doc.Layers.Count; i++)
                {
                    // The casts rely on each cell still holding the bool that Rows.Add put there.
                    bool vis = (bool)grid.Rows[i].Cells[1].Value, lck = (bool)grid.Rows[i].Cells[2].Value;
                    // changed accumulates over all layers. Every layer is assigned, including
                    // layers whose values did not change.
                    changed |= vis != doc.Layers[i].Visible || lck != doc.Layers[i].Locked;
                    doc.Layers[i].Visible = vis; doc.Layers[i].Locked = lck;
                }
                return changed;
            }
        }

        /// <summary>Разрешение и цветность экспорта.</summary>
        public static bool AskDpi(string title, out int dpi, out bool color)
        {
            // Out parameters must be set on every path, including cancel, so the defaults are
            // assigned first.
            dpi = 300; color = true;
            using (Form f = MakeForm(title, 320, 170))
            {
                f.Controls.Add(new Label { Text = "Разрешение, точек на дюйм:", Left = 12, Top = 16, Width = 180 });
                var cb = new ComboBox { Left = 196, Top = 12, Width = 96, DropDownStyle = ComboBoxStyle.DropDownList };
                cb.Items.AddRange(new object[] { 96, 150, 200, 300, 600 });
                // The items are boxed ints, so the selection is matched by value. On OK, the (int)
                // cast unboxes it, and DropDownList rules out typed entries.
                cb.SelectedItem = 300;
                var col = new CheckBox { Text = "Цветной (иначе чёрно-белый)", Left = 12, Top = 48, Width = 280, Checked = true };
                f.Controls.Add(cb); f.Controls.Add(col);
                AddButtons(f, 92);
                if (f.ShowDialog() != DialogResult.OK) return false;
                dpi = (int)cb.SelectedItem; color = col.Checked;
                return true;
            }
        }

        /// <summary>Число листов по горизонтали и вертикали для печати частями.</summary>
        public static bool AskTiles(out int cols, out int rows, out bool mono)
        {
            cols = 2; rows = 1; mono = false;
            using (Form f = MakeForm("Печать на нескольких листах", 320, 200))
            {
                f.Controls.Add(new Label { Text = "Листов по горизонтали:", Left = 12, Top = 16, Width = 180 });
                // Each count is limited to 1..10, so at most 100 sheets are requested. The decimal
                // Value is cast to int on OK.
                var nc = new NumericUpDown { Left = 200, Top = 12, Width = 90, Minimum = 1, Maximum = 10, Value = 2 };
                f.Controls.Add(new Label { Text = "Листов по вертикали:", Left = 12, Top = 48, Width = 180 });
                var nr = new NumericUpDown { Left = 200, Top = 44, Width = 90, Minimum = 1, Maximum = 10, Value = 1 };
                var bw = new CheckBox { Text = "Чёрно-белая печать", Left = 12, Top = 80, Width = 280 };
                f.Controls.Add(nc); f.Controls.Add(nr); f.Controls.Add(bw);
                AddButtons(f, 120);
                if (f.ShowDialog() != DialogResult.OK) return false;
                cols = (int)nc.Value; rows = (int)nr.Value; mono = bw.Checked;
                return true;
            }
        }
    }
}
