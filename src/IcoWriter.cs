/*
 * Writes an ICO file in which each entry holds one bitmap encoded as PNG, with the widest image
 * first. All PNGs are encoded into memory before the file is opened, because each 16-byte
 * directory entry must carry its image's byte length and the offset where that image's data
 * begins.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Inventory
{
    /// <summary>Файл .ico: каждый растр — отдельный элемент в формате PNG, крупные первыми.</summary>
    public static class IcoWriter
    {
        public static void Write(string path, Bitmap[] bitmaps)
        {
            var images = bitmaps.OrderByDescending(b => b.Width).ToArray();
            var pngs = images.Select(b => { using (var ms = new MemoryStream()) { b.Save(ms, ImageFormat.Png); return ms.ToArray(); } }).ToArray();
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // ICO header: a reserved zero, image type 1 for an icon, then the number of
                // entries.
                w.Write((short)0); w.Write((short)1); w.Write((short)images.Length);
                // Image data starts after the 6-byte header and one 16-byte entry per image, so
                // with three images the first PNG begins at byte 54.
                int offset = 6 + 16 * images.Length;
                for (int i = 0; i < images.Length; i++)
                {
                    // размер 256 записывается как 0
                    w.Write((byte)(images[i].Width >= 256 ? 0 : images[i].Width));
                    w.Write((byte)(images[i].Height >= 256 ? 0 : images[i].Height));
                    w.Write((byte)0); w.Write((byte)0);
                    // One colour plane and 32 bits per pixel; the colour count and the reserved
                    // byte before them stay zero.
                    w.Write((short)1); w.Write((short)32);
                    w.Write(pngs[i].Length); w.Write(offset);
                    offset += pngs[i].Length;
                }
                foreach (byte[] p in pngs) w.Write(p);
            }
        }
    }
}
