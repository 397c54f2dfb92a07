namespace Inventory
{
    /// <summary>Пользовательский атрибут объекта: пара {имя, значение}.</summary>
    public class Attr
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public override string ToString() { return (Name ?? "") + " = " + (Value ?? ""); }
    }
}
