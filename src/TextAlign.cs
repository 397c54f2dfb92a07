namespace Inventory
{
    /// <summary>Выравнивание текста относительно точки вставки.</summary>
    public enum TextAlign { Влево, По_центру, Вправо }
}
