namespace Inventory
{
    /// <summary>Жилое или нежилое помещение.</summary>
    public enum LivingKind { Жилая, Нежилая }
}
