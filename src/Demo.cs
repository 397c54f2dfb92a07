using System;
using System.Windows.Forms;

namespace Inventory
{
    /// <summary>
    /// Демо-версия: сохранение, экспорт и печать доступны только в полной версии.
    /// Ничто — ни ключ, ни настройка, ни файл — эти ограничения не снимает.
    /// </summary>
    public static class Demo
    {
        const string Title = "Инвентаризация (демо-версия)";
        const string BuyUrl = "https://britelor.example/";

        static string Message(string feature)
        {
            return (string.IsNullOrEmpty(feature) ? "Эта функция" : "«" + feature + "»") + " доступна только в полной версии программы.";
        }

        /// <summary>Сообщает, что функция есть только в полной версии; всегда возвращает true.</summary>
        public static bool Block(IWin32Window owner, string feature)
        {
            MessageBox.Show(owner, Message(feature) + "\nКупить: britelor.example", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        /// <summary>Для кода без окна: прерывает операцию исключением.</summary>
        public static void Guard() { throw new InvalidOperationException(Message(null)); }

        public static void ShowBuy(IWin32Window owner, string feature)
        {
            string text = (string.IsNullOrEmpty(feature) ? "" : Message(feature) + "\n\n")
                + "Полная версия добавляет:\n"
                + "  • сохранение чертежей и пользовательских шаблонов;\n"
                + "  • экспорт в PDF, PNG/JPG/BMP и DXF;\n"
                + "  • печать, в том числе на нескольких листах;\n"
                + "  • сохранение отчётов в HTML, Word и Excel.\n\n"
                + "Купить: britelor.example";
            MessageBox.Show(owner, text, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Открывает страницу магазина в браузере; где браузер не открывается, ничего не делает.</summary>
        public static void OpenBuyPage()
        {
            try { System.Diagnostics.Process.Start(BuyUrl); } catch { }
        }
    }
}
