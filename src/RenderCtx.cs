using System.Drawing;

namespace Inventory
{
    /// <summary>
    /// Условия отрисовки: экран, экспорт в изображение и печать создают свой.
    /// Ч/Б — всё тёмное чёрным, светлое белым; на тёмном листе тёмные линии рисуются светлыми.
    /// </summary>
    public class RenderCtx
    {
        public RenderCtx() { PageColor = Color.White; }
        public PlanDocument Doc { get; set; }
        public bool Mono { get; set; }
        /// <summary>Экранные подсказки: заливка помещений по виду, пунктир границ.</summary>
        public bool ScreenHints { get; set; }
        public Color PageColor { get; set; }

        bool Dark { get { return PageColor.GetBrightness() < 0.5f; } }

        internal Color Map(Color c)
        {
            if (Mono) c = Color.FromArgb(c.A, c.GetBrightness() > 0.8f ? Color.White : Color.Black);
            if (Dark && c.GetBrightness() < 0.25f) return Color.FromArgb(c.A, 235, 235, 235);
            if (Dark && c.GetBrightness() > 0.9f) return Color.FromArgb(c.A, PageColor);
            return c;
        }

        /// <summary>Новое перо толщиной в мм листа; освобождает вызывающий.</summary>
        public Pen Pen(Color c, float width) { return new Pen(Map(c), width); }
        public SolidBrush Brush(Color c) { return new SolidBrush(Map(c)); }
    }
}
