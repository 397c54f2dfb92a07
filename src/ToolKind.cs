/*
 * Lists the canvas tools; the tests switch to Wall and expect Escape to return to Select.
 */
namespace Inventory
{
    /// <summary>Инструменты канвы.</summary>
    public enum ToolKind
    {
        Select, Wall, Stairs, Door, Window, Line, Polyline, Rect, Ellipse, Text, Dimension, PathMain,
        RoomAuto, RoomPoly, RoomRect, Plot, Network, Well, Sign, Image, MeasureDist, MeasureArea
    }
}
