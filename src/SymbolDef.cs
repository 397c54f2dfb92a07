namespace Inventory;

using System;
using System.Drawing;

/// <summary>Одно условное обозначение из библиотеки.</summary>
public class SymbolDef
{
    public string Code;
    public string Name;
    public string Category;
    /// <summary>
    /// For example, 2 means the symbol is twice as wide as tall.
    /// </summary>
    public float Aspect = 1.0f;   // W/H
    public float DefaultSize = 6f; // линейный размер на плане
    public Action<Graphics, RenderCtx> Paint;
}
