namespace Inventory
{
    /// <summary>Что суммирует метка площади.</summary>
    public enum UnionKind { Квартира, Этаж, Здание }
}
