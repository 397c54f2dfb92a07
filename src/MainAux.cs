namespace Inventory
{
    /// <summary>Основная или вспомогательная площадь помещения.</summary>
    public enum MainAux { Основная, Вспомогательная }
}
