using System.Collections.Generic;
using System.Drawing;

namespace Inventory
{
    /// <summary>Шрифты в миллиметрах листа. Шрифты кэшируются: вызывающие их не освобождают.</summary>
    public static class Fonts
    {
        static readonly Dictionary<string, Font> cache = new Dictionary<string, Font>();
        static readonly Graphics measure = Graphics.FromImage(new Bitmap(1, 1));
        /// <summary>Размер, на котором строка измеряется, чтобы хинтинг мелкого кегля не искажал ширину.</summary>
        const float MeasureSize = 100f;

        public static Font Get(string name, float height, bool bold)
        {
            if (height <= 0) height = 0.1f;
            string key = (name ?? "Arial") + "|" + height + "|" + bold;
            Font f;
            lock (cache)
                if (!cache.TryGetValue(key, out f))
                    cache[key] = f = new Font(name ?? "Arial", height, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.World);
            return f;
        }

        /// <summary>Размер строки, мм. maxWidth &gt; 0 — перенос по этой ширине.</summary>
        public static SizeF Measure(string text, string name, float height, bool bold = false, float maxWidth = 0)
        {
            if (string.IsNullOrEmpty(text) || height <= 0) return new SizeF(0, height > 0 ? height * 1.15f : 0);
            float k = height / MeasureSize;
            SizeF s;
            lock (cache)
                s = maxWidth > 0
                    ? measure.MeasureString(text, Get(name, MeasureSize, bold), (int)(maxWidth / k))
                    : measure.MeasureString(text, Get(name, MeasureSize, bold));
            return new SizeF(s.Width * k, s.Height * k);
        }
    }
}
