namespace Inventory
{
    /// <summary>Формат листа.</summary>
    public enum PaperFormat { A4_альбомный, A4_книжный, A3_альбомный, A3_книжный, A2_альбомный, A2_книжный, Произвольный }
}
