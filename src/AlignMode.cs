namespace Inventory
{
    /// <summary>Способ выравнивания выделенных объектов.</summary>
    public enum AlignMode { Left, CenterH, Right, Top, Middle, Bottom }
}
