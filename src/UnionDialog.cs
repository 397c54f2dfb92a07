/*
 * Shows a modal WinForms dialog where the user confirms or edits a floor and, optionally, an
 * apartment number, and chooses whether a label should be placed. The caller passes current values
 * by ref, and they are overwritten with trimmed text only when OK is pressed. The out flag reports
 * the checkbox state, and the optional apartment row pushes the checkbox and buttons down.
 */
namespace Inventory;

using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Подтверждение границ квартиры и параметры будущей метки.</summary>
public static class UnionDialog
{
    /// <returns>false — отмена</returns>
    public static bool Ask(string title, ref string floor, ref string apt, out bool addLabel, bool askApt = true)
    {
        // An out parameter must be assigned on every path, including cancel, so it is set to true
        // before the dialog is shown.
        addLabel = true;
        using var form = new Form
        {
            Text = title,
            Width = 360,
            Height = askApt ? 220 : 190,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            Font = new Font("Segoe UI", 9f),
            ShowInTaskbar = false
        };
        form.Controls.Add(new Label { Text = "Этаж:", Left = 12, Top = 18, Width = 120 });
        var tbFl = new TextBox { Left = 140, Top = 15, Width = 180, Text = floor };
        form.Controls.Add(tbFl);
        TextBox? tbAp = null;
        // Sets the checkbox's vertical position: 50 without the apartment row, 85 with it, and the
        // buttons sit 38 pixels lower (88 or 123).
        int afterApt = 50;
        if (askApt)
        {
            form.Controls.Add(new Label { Text = "Квартира (помещение) №:", Left = 12, Top = 53, Width = 128 });
            tbAp = new TextBox { Left = 140, Top = 50, Width = 180, Text = apt };
            form.Controls.Add(tbAp);
            afterApt = 85;
        }
        var cb = new CheckBox
        {
            Text = askApt
                ? "Поставить метку квартиры (номер / площадь)"
                : "Поставить метку этажа (номер / площадь)",
            Left = 12,
            Top = afterApt,
            Width = 320,
            Checked = true
        };
        form.Controls.Add(cb);
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 150, Top = afterApt + 38, Width = 80 };
        var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Left = 240, Top = afterApt + 38, Width = 80 };
        form.Controls.Add(ok);
        form.Controls.Add(cancel);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // On cancel or when the window is closed, floor and apt keep the caller's values.
        if (form.ShowDialog() != DialogResult.OK)
        {
            return false;
        }

        floor = tbFl.Text.Trim();
        // tbAp is null when askApt is false, so apt is left unchanged.
        if (tbAp != null)
        {
            apt = tbAp.Text.Trim();
        }

        addLabel = cb.Checked;
        return true;
    }
}
