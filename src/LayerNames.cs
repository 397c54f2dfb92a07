/*
 * Fixed list of standard drawing layer names, offered as layer choices when no document is
 * current.
 */
namespace Inventory
{
    /// <summary>Стандартные слои чертежа.</summary>
    public static class LayerNames
    {
        public static readonly string[] All = {
            "Построения", "Стены", "Проёмы", "Лестницы", "Помещения", "Квартиры и этажи", "Оборудование",
            "Размеры", "Оформление", "Подложка", "Инженерные сети", "Земельный участок" };
    }
}
