namespace Inventory
{
    /// <summary>Материал стены: задаёт заливку или штриховку.</summary>
    public enum WallMaterial { Без_заливки, Капитальная, Кирпичная, Деревянная, Бетонная, Перегородка }
}
