/*
 * Draws toolbar icons in code as vector shapes on a 32-unit grid and turns them into square
 * bitmaps of any requested size. Get builds one bitmap per key and size. It sets antialiasing and
 * a scale from the 32-unit grid to the target size, then hands the Graphics to Paint, which picks
 * the drawing code by the key string. The helpers P, Badge and Page hold shapes shared by several
 * icons, and some keys draw another key first and then add to it. Keys beginning with "net:" or
 * "sign:" take their colour, code or picture from Networks and SymbolLib. All results go into one
 * static cache that nothing clears, so every caller gets the same shared bitmap for a given key
 * and size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Inventory
{
    /// <summary>
    /// Иконки панелей инструментов: цветной пиктограммный набор (нарисован в коде на сетке 32px и масштабируется до нужного размера).
    /// </summary>
    public static class Icons
    {
        /// <summary>
        /// Maps "key@size" to the finished bitmap. Entries are added but never removed, so each
        /// distinct key and size pair drawn stays in memory for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>();

        /// <summary>
        /// Ink is the dark slate shade used for most outlines, text and solid fills. The four
        /// fields below are the accent colours: blue, green, red and amber, in RGB order.
        /// </summary>
        private static readonly Color Ink = Color.FromArgb(50, 60, 75);
        private static readonly Color Bl = Color.FromArgb(0, 110, 200);
        private static readonly Color Gr = Color.FromArgb(0, 150, 64);
        private static readonly Color Rd = Color.FromArgb(210, 40, 40);
        private static readonly Color Yl = Color.FromArgb(240, 180, 30);

        /// <summary>
        /// Returns the icon for key at size by size pixels, drawing it on first request and serving
        /// it from the cache afterwards. The bitmap stays owned by the cache and is handed out to
        /// every caller, so a caller must not dispose or draw on it, or later calls for the same
        /// key and size would get the damaged or disposed image.
        /// </summary>
        public static Bitmap Get(string key, int size = 32)
        {
            // The size is part of the key, so "save" at 16 and "save" at 32 are separate entries
            // ("save@16" and "save@32"), each drawn natively at its size rather than resampled
            // from another.
            string cacheKey = key + "@" + size;
            Bitmap cached;
            // A hit returns the very same Bitmap object returned before, not a copy.
            if (cache.TryGetValue(cacheKey, out cached))
            {
                return cached;
            }
            // A new Bitmap starts fully transparent, so any area an icon does not paint stays
            // see-through on the toolbar. A size of zero or less makes this constructor throw, and
            // that happens outside the try below, so the exception reaches the caller.
            cached = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(cached))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // All drawing code uses 32-unit coordinates, and this transform maps them to the
                // real size. For size 16 the factor is 0.5, so the point (26,29) lands at
                // (13,14.5); for size 24 it is 0.75. Pen widths and pixel-unit fonts shrink by the
                // same factor.
                g.ScaleTransform(size / 32f, size / 32f);
                try
                {
                    // An exception anywhere in Paint (for example int.Parse on a malformed "net:"
                    // key) is swallowed here. Whatever was drawn before the failure is kept, and
                    // the rest of the icon stays transparent.
                    Paint(g, key);
                }
                catch
                {
                    // сбой рисования — пустая кнопка
                }
            }
            // The bitmap is cached whether or not painting succeeded, so a key that failed once
            // keeps returning the same partial or blank image at that size without another
            // attempt.
            cache[cacheKey] = cached;
            return cached;
        }

        #region Примитивы рисования

        /// <summary>
        /// Builds a pen with round caps and round joins, which keeps short strokes and polyline
        /// corners soft at small sizes. The pen is new on every call and the caller owns it; every
        /// use in this class wraps it in a using block.
        /// </summary>
        private static Pen P(Color c, float w)
        {
            return new Pen(c, w) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        }

        /// <summary>
        /// Draws a file-type badge: a white sheet with a coloured band across its lower half and
        /// the text centred in that band. The band runs from x 2 to 30, four units past each side
        /// of the sheet (6 to 26), so it reads as a label wrapped around the page.
        /// </summary>
        private static void Badge(Graphics g, string text, Color c)
        {
            using (SolidBrush sb = new SolidBrush(Color.White)) { g.FillRectangle(sb, 6, 2, 20, 28); }
            using (Pen pen = new Pen(Color.FromArgb(140, 140, 140), 1.2f)) { g.DrawRectangle(pen, 6, 2, 20, 28); }
            using (SolidBrush bd = new SolidBrush(c)) { g.FillRectangle(bd, 2, 15, 28, 11); }
            // Texts longer than three characters get the smaller 6.5-unit font so they still fit
            // the 30-unit band. All badge texts in Paint are three letters, so they use 7.5.
            using (Font f = new Font("Arial", text.Length > 3 ? 6.5f : 7.5f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // The text rectangle matches the band's height (y 15 to 26), and the centred
                // StringFormat puts the text in the middle of the band both ways.
                g.DrawString(text, f, Brushes.White, new RectangleF(1, 15, 30, 11), sf);
            }
        }

        /// <summary>
        /// Draws a blank sheet with a folded top-right corner. Several document icons draw extra
        /// content on top of it.
        /// </summary>
        private static void Page(Graphics g)
        {
            using (SolidBrush w = new SolidBrush(Color.White))
            {
                // The five points trace the sheet with its top-right corner cut off diagonally
                // from (20,3) to (26,9), leaving room for the fold.
                g.FillPolygon(w, new PointF[] { new PointF(7, 3), new PointF(20, 3), new PointF(26, 9), new PointF(26, 29), new PointF(7, 29) });
            }
            using (Pen pen = new Pen(Ink, 1.4f)) { g.DrawPolygon(pen, new PointF[] { new PointF(7, 3), new PointF(20, 3), new PointF(26, 9), new PointF(26, 29), new PointF(7, 29) }); }
            // These two strokes form the turned-down flap: down from (20,3) to (20,9), then across
            // to the cut edge at (26,9).
            using (Pen pen2 = new Pen(Ink, 1.2f)) { g.DrawLines(pen2, new PointF[] { new PointF(20, 3), new PointF(20, 9), new PointF(26, 9) }); }
        }
        #endregion

        /// <summary>
        /// Draws the icon named by key in 32-unit coordinates. Matching is exact and
        /// case-sensitive, so "Save" is not "save". A key with no case and no known prefix draws
        /// nothing, and Get caches an empty bitmap for it. Some cases call Paint again for another
        /// key first and then draw on top, so the inner icon must stay unchanged for those overlays
        /// to line up.
        /// </summary>
        private static void Paint(Graphics g, string key)
        {
            switch (key)
            {
                #region Файл, история, буфер
                case "new":
                {
                    Page(g);
                    // A green plus centred at (16,18), in the lower part of the page under the
                    // fold.
                    using (Pen p = P(Gr, 2.5f)) { g.DrawLine(p, 16, 13, 16, 23); g.DrawLine(p, 11, 18, 21, 18); }
                    break;
                }
                case "open":
                {
                    using (SolidBrush back = new SolidBrush(Color.FromArgb(245, 200, 90)))
                    {
                        // The back of the folder, with its tab rising at the top left from (3,8)
                        // to (12,8) before stepping down to the main edge at y 11.
                        g.FillPolygon(back, new PointF[] { new PointF(3, 8), new PointF(12, 8), new PointF(14, 11), new PointF(28, 11), new PointF(28, 27), new PointF(3, 27) });
                    }
                    using (SolidBrush front = new SolidBrush(Color.FromArgb(250, 220, 130)))
                    {
                        // The lighter front flap is slanted (top edge 7 to 31, bottom 3 to 27), so
                        // it looks tipped open. It is drawn after the back so it covers it.
                        g.FillPolygon(front, new PointF[] { new PointF(7, 15), new PointF(31, 15), new PointF(27, 27), new PointF(3, 27) });
                    }
                    using (Pen dark = new Pen(Color.FromArgb(170, 120, 20), 1.2f))
                    {
                        // Only the back outline is stroked. The front flap is left without a
                        // border so it reads as lying in front.
                        g.DrawPolygon(dark, new PointF[] { new PointF(3, 8), new PointF(12, 8), new PointF(14, 11), new PointF(28, 11), new PointF(28, 27), new PointF(3, 27) });
                    }
                    break;
                }
                case "save":
                {
                    // A dark square forms the diskette body. The two white rectangles punch out
                    // the shutter at the top and the label at the bottom, and the small dark slot
                    // is then drawn back inside the shutter area.
                    using (SolidBrush fill = new SolidBrush(Ink)) { g.FillRectangle(fill, 4, 4, 24, 24); }
                    using (SolidBrush shut = new SolidBrush(Color.White)) { g.FillRectangle(shut, 9, 4, 14, 9); g.FillRectangle(shut, 8, 18, 16, 10); }
                    using (SolidBrush slot = new SolidBrush(Ink)) { g.FillRectangle(slot, 18, 5, 3, 6); }
                    break;
                }
                case "saveas":
                {
                    // Draws the full save icon first, then lays an amber diagonal across its
                    // lower-right corner, from (18,28) to (29,17).
                    Paint(g, "save");
                    using (Pen p = P(Yl, 3f)) { g.DrawLine(p, 18, 28, 29, 17); }
                    break;
                }
                case "print":
                case "preview":
                case "tiles":
                {
                    // The three keys share one printer: a paper sheet sticking out at the top, the
                    // grey body, and an output sheet in front at the bottom. The order matters
                    // because each later shape covers the one before.
                    using (SolidBrush w = new SolidBrush(Color.White)) { g.FillRectangle(w, 9, 3, 14, 10); }
                    using (Pen pen = new Pen(Ink, 1.3f)) { g.DrawRectangle(pen, 9, 3, 14, 10); }
                    using (SolidBrush body = new SolidBrush(Color.FromArgb(110, 120, 135))) { g.FillRectangle(body, 3, 12, 26, 11); }
                    using (SolidBrush sheet = new SolidBrush(Color.White)) { g.FillRectangle(sheet, 9, 19, 14, 10); }
                    using (Pen pen2 = new Pen(Ink, 1.3f)) { g.DrawRectangle(pen2, 9, 19, 14, 10); }
                    if (key == "preview")
                    {
                        // Preview adds a blue magnifier: a 10-unit lens centred at (20,18) with
                        // its handle running down-right to (29,28).
                        using (Pen eye = P(Bl, 2.5f)) { g.DrawEllipse(eye, 15, 13, 10, 10); g.DrawLine(eye, 23, 21, 29, 28); }
                    }
                    if (key == "tiles")
                    {
                        // Tiles splits the output sheet (x 9 to 23, y 19 to 29) into four parts
                        // with a red cross at x 16 and y 24.
                        using (Pen grid = new Pen(Rd, 1.4f))
                        {
                            g.DrawLine(grid, 16, 19, 16, 29);
                            g.DrawLine(grid, 9, 24, 23, 24);
                        }
                    }
                    break;
                }
                case "undo":
                case "redo":
                {
                    // Saving the state confines the mirror transform below to this case. Restore
                    // then brings back the scale set in Get.
                    GraphicsState st = g.Save();
                    // For redo the picture is mirrored left to right inside the 32-unit grid. The
                    // scale is applied to points first and then the shift, so x becomes 32 - x.
                    // The arrowhead tip at (3,10) ends up at (29,10), and the same code draws the
                    // opposite arrow.
                    if (key == "redo") { g.TranslateTransform(32, 0); g.ScaleTransform(-1, 1); }
                    // GDI+ measures angles clockwise from the positive x axis because y grows
                    // downward. The arc starts at 200°, on the upper left, and sweeps 250° to end
                    // at 450°, which is 90°, the bottom of the ellipse. The arrowhead is placed at
                    // the start of the arc.
                    using (Pen p = P(Bl, 3f)) { g.DrawArc(p, 8, 9, 18, 16, 200, 250); }
                    using (SolidBrush head = new SolidBrush(Bl))
                    {
                        g.FillPolygon(head, new PointF[] { new PointF(3, 10), new PointF(13, 8), new PointF(9, 18) });
                    }
                    g.Restore(st);
                    break;
                }
                case "copy":
                {
                    // The back sheet is only outlined. The front sheet is then filled white before
                    // its own outline, which hides the part of the back outline it overlaps.
                    using (Pen back = new Pen(Ink, 1.4f)) { g.DrawRectangle(back, 5, 4, 14, 18); }
                    using (SolidBrush pa = new SolidBrush(Color.White)) { g.FillRectangle(pa, 12, 10, 14, 18); }
                    using (Pen front = new Pen(Bl, 1.6f)) { g.DrawRectangle(front, 12, 10, 14, 18); }
                    break;
                }
                case "paste":
                {
                    // A brown board with a grey clip at its top. A white outlined sheet drawn last
                    // covers the lower-right part of the board.
                    using (SolidBrush pp = new SolidBrush(Color.FromArgb(190, 140, 80))) { g.FillRectangle(pp, 5, 6, 18, 23); }
                    using (SolidBrush clip = new SolidBrush(Color.FromArgb(120, 120, 120))) { g.FillRectangle(clip, 10, 3, 8, 6); }
                    using (SolidBrush sh = new SolidBrush(Color.White)) { g.FillRectangle(sh, 14, 13, 14, 16); }
                    using (Pen ph = new Pen(Bl, 1.4f)) { g.DrawRectangle(ph, 14, 13, 14, 16); }
                    break;
                }
                case "cut":
                {
                    using (Pen p = P(Ink, 2f))
                    {
                        // The two blades cross at about (16,13). Their lower ends run into the two
                        // 7-unit rings that form the handles.
                        g.DrawLine(p, 10, 4, 20, 22);
                        g.DrawLine(p, 22, 4, 12, 22);
                        g.DrawEllipse(p, 6, 21, 7, 7);
                        g.DrawEllipse(p, 19, 21, 7, 7);
                    }
                    break;
                }
                case "delete":
                {
                    // A wide red X from corner to corner of the square 8 to 24. The round caps
                    // come from P.
                    using (Pen p = P(Rd, 4f))
                    {
                        g.DrawLine(p, 8, 8, 24, 24);
                        g.DrawLine(p, 24, 8, 8, 24);
                    }
                    break;
                }
                case "select":
                {
                    using (SolidBrush fill = new SolidBrush(Color.White))
                    {
                        // The seven points trace the arrow cursor, with the tip at (8,3) and a
                        // tail running down to (17,29) and (21,28). It is filled white first and
                        // then outlined, so it stays visible on any background.
                        g.FillPolygon(fill, new PointF[] { new PointF(8, 3), new PointF(24, 19), new PointF(17, 19), new PointF(21, 28), new PointF(17, 29), new PointF(13, 21), new PointF(8, 25) });
                    }
                    using (Pen ol = new Pen(Ink, 1.5f))
                    {
                        g.DrawPolygon(ol, new PointF[] { new PointF(8, 3), new PointF(24, 19), new PointF(17, 19), new PointF(21, 28), new PointF(17, 29), new PointF(13, 21), new PointF(8, 25) });
                    }
                    break;
                }
                case "selectall":
                {
                    // Dashed marquee around the whole grid. DashPattern values are multiples of
                    // the pen width, so at 1.6 the dashes are 3.2 units and the gaps 2.4. The
                    // cursor is drawn afterwards so it sits over the frame.
                    using (Pen p = new Pen(Bl, 1.6f) { DashPattern = new float[] { 2f, 1.5f } }) { g.DrawRectangle(p, 4, 4, 24, 24); }
                    Paint(g, "select");
                    break;
                }
                #endregion

                #region Рисование
                case "line":
                {
                    // A diagonal segment with blue square handles over its ends. The squares are
                    // drawn after the line so they cover its caps.
                    using (Pen p = P(Ink, 2.2f)) { g.DrawLine(p, 5, 26, 27, 6); }
                    using (SolidBrush end = new SolidBrush(Bl))
                    {
                        g.FillRectangle(end, 3, 24, 5, 5);
                        g.FillRectangle(end, 25, 4, 5, 5);
                    }
                    break;
                }
                case "polyline":
                {
                    // An open zigzag through four points. The round joins from P keep the corners
                    // soft.
                    using (Pen p = P(Ink, 2.2f))
                    {
                        g.DrawLines(p, new PointF[] { new PointF(4, 26), new PointF(10, 8), new PointF(20, 22), new PointF(28, 6) });
                    }
                    break;
                }
                case "rect":
                {
                    // A plain Pen is used here, not P, so the rectangle keeps the default mitred,
                    // sharp corners.
                    using (Pen p = new Pen(Ink, 2.2f)) { g.DrawRectangle(p, 5, 8, 22, 16); }
                    break;
                }
                case "ellipse":
                {
                    using (Pen p = new Pen(Ink, 2.2f)) { g.DrawEllipse(p, 4, 8, 24, 16); }
                    break;
                }
                case "text":
                {
                    // A single bold serif letter. Because the font is measured in pixels it scales
                    // with the transform set in Get, like the shapes do.
                    using (Font f = new Font("Times New Roman", 24, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (SolidBrush b = new SolidBrush(Ink))
                    {
                        g.DrawString("A", f, b, 5, 1);
                    }
                    break;
                }
                case "dim":
                {
                    // Two extension lines at x 5 and 27, a dimension line between them at y 20,
                    // and short slanted ticks where they meet.
                    using (Pen p = new Pen(Ink, 1.3f))
                    {
                        g.DrawLine(p, 5, 8, 5, 26);
                        g.DrawLine(p, 27, 8, 27, 26);
                        g.DrawLine(p, 5, 20, 27, 20);
                        g.DrawLine(p, 3, 22, 7, 18);
                        g.DrawLine(p, 25, 22, 29, 18);
                    }
                    using (Font f = new Font("Arial", 8, GraphicsUnit.Pixel))
                    using (SolidBrush b = new SolidBrush(Bl))
                    {
                        // The blue sample value sits above the dimension line, between the
                        // extension lines.
                        g.DrawString("5.0", f, b, 9f, 9f);
                    }
                    break;
                }
                case "wall":
                {
                    // Square caps with mitred joins give the thick wall sharp, flat ends and
                    // corners instead of the rounded ones P would draw.
                    using (Pen p = new Pen(Color.Black, 5f) { LineJoin = LineJoin.Miter, StartCap = LineCap.Square, EndCap = LineCap.Square })
                    {
                        g.DrawLines(p, new PointF[] { new PointF(5, 6), new PointF(5, 26), new PointF(27, 26), new PointF(27, 14) });
                    }
                    break;
                }
                case "door":
                {
                    // Two wall stubs on the baseline at y 27 leave a gap from x 8 to 26 for the
                    // door. The leaf stands upright at x 8.
                    using (Pen wall = new Pen(Color.Black, 4f)) { g.DrawLine(wall, 2, 27, 8, 27); g.DrawLine(wall, 26, 27, 30, 27); }
                    using (Pen leaf = new Pen(Ink, 2f)) { g.DrawLine(leaf, 8, 27, 8, 9); }
                    // The rectangle (-10,9,36,36) has its centre at (8,27) and a radius of 18. The
                    // quarter from 270° to 360° therefore runs from the top of the leaf at (8,9)
                    // to the far end of the gap at (26,27), tracing the swing. The parts of the
                    // rectangle outside the grid are not drawn.
                    using (Pen arc = new Pen(Ink, 1.2f)) { g.DrawArc(arc, -10, 9, 36, 36, 270, 90); }
                    break;
                }
                case "window":
                {
                    using (Pen wall = new Pen(Color.Black, 6f)) { g.DrawLine(wall, 1, 16, 8, 16); g.DrawLine(wall, 24, 16, 31, 16); }
                    // The frame fills the gap between the thick wall stubs, and the line through
                    // its middle at y 16 follows the wall axis.
                    using (Pen frame = new Pen(Ink, 1.2f)) { g.DrawRectangle(frame, 8, 13, 16, 6); g.DrawLine(frame, 8, 16, 24, 16); }
                    break;
                }
                case "stairs":
                {
                    using (Pen p = new Pen(Ink, 1.5f))
                    {
                        g.DrawRectangle(p, 4, 8, 24, 16);
                        // Treads at x 8, 12, 16, 20 and 24 (i from 1 to 5) split the 24-unit
                        // flight into six equal steps. The red line along the middle is drawn last
                        // so it crosses all of them.
                        for (int i = 1; i < 6; i++) g.DrawLine(p, 4 + i * 4, 8, 4 + i * 4, 24);
                    }
                    using (Pen up = P(Rd, 1.5f)) { g.DrawLine(up, 6, 16, 26, 16); }
                    break;
                }
                case "pathmain":
                case "pathres":
                {
                    using (Pen p = P(Gr, 2.6f))
                    {
                        // Only the second path key is dashed. In pen-width multiples at 2.6 that
                        // is a dash of 5.2 units and a gap of about 3.1.
                        if (key == "pathres") p.DashPattern = new float[] { 2f, 1.2f };
                        // The L-shaped route stops at x 22, inside the arrowhead. The filled
                        // triangle with its tip at (30,24) finishes it.
                        g.DrawLines(p, new PointF[] { new PointF(4, 6), new PointF(4, 24), new PointF(22, 24) });
                    }
                    using (SolidBrush arr = new SolidBrush(Gr))
                    {
                        g.FillPolygon(arr, new PointF[] { new PointF(30, 24), new PointF(20, 18), new PointF(20, 30) });
                    }
                    break;
                }
                case "image":
                {
                    // Layers are drawn back to front: sky, then hills, then the sun, and the
                    // border last so it sits over the fill edges.
                    using (SolidBrush sky = new SolidBrush(Color.FromArgb(200, 225, 250))) { g.FillRectangle(sky, 3, 5, 26, 22); }
                    using (SolidBrush mt = new SolidBrush(Color.FromArgb(70, 150, 70)))
                    {
                        g.FillPolygon(mt, new PointF[] { new PointF(3, 27), new PointF(12, 14), new PointF(19, 22), new PointF(23, 18), new PointF(29, 27) });
                    }
                    using (SolidBrush sun = new SolidBrush(Yl)) { g.FillEllipse(sun, 20, 8, 6, 6); }
                    using (Pen border = new Pen(Ink, 1.3f)) { g.DrawRectangle(border, 3, 5, 26, 22); }
                    break;
                }
                #endregion

                #region Вид
                case "lock":
                {
                    // The shackle is the upper half of an ellipse, from 180° to 360°. The amber
                    // body drawn next covers its lower ends, so the arc seems to enter the lock.
                    using (Pen shackle = P(Ink, 2.5f)) { g.DrawArc(shackle, 9, 4, 14, 16, 180, 180); }
                    using (SolidBrush body = new SolidBrush(Yl)) { g.FillRectangle(body, 6, 13, 20, 15); }
                    using (Pen border = new Pen(Ink, 1.3f)) { g.DrawRectangle(border, 6, 13, 20, 15); }
                    break;
                }
                case "zoomin":
                case "zoomout":
                case "zoomsel":
                {
                    using (Pen glass = P(Ink, 2.5f))
                    {
                        // The lens and handle are shared by the three zoom keys. The horizontal
                        // bar at y 13 is drawn for all three as well.
                        g.DrawEllipse(glass, 4, 4, 18, 18);
                        g.DrawLine(glass, 20, 20, 28, 28);
                    }
                    using (Pen sign = P(Bl, 2.4f))
                    {
                        g.DrawLine(sign, 9, 13, 17, 13);
                        // Zoom-in adds the vertical stroke to turn the bar into a plus.
                        if (key == "zoomin") g.DrawLine(sign, 13, 9, 13, 17);
                        // The zoom-to-selection key narrows the same pen to 1.5 and draws a square
                        // around the bar. The bar drawn above stays in place.
                        if (key == "zoomsel") { sign.Width = 1.5f; g.DrawRectangle(sign, 8, 8, 10, 10); }
                    }
                    break;
                }
                case "fit":
                {
                    using (Pen arrows = P(Ink, 2.2f))
                    {
                        // Four corner brackets, each a short polyline running out seven units from
                        // a corner of the square 4 to 28. The blue square in the centre stands for
                        // the content being fitted.
                        g.DrawLines(arrows, new PointF[] { new PointF(4, 11), new PointF(4, 4), new PointF(11, 4) });
                        g.DrawLines(arrows, new PointF[] { new PointF(21, 4), new PointF(28, 4), new PointF(28, 11) });
                        g.DrawLines(arrows, new PointF[] { new PointF(4, 21), new PointF(4, 28), new PointF(11, 28) });
                        g.DrawLines(arrows, new PointF[] { new PointF(21, 28), new PointF(28, 28), new PointF(28, 21) });
                    }
                    using (SolidBrush plan = new SolidBrush(Bl)) { g.FillRectangle(plan, 10, 10, 12, 12); }
                    break;
                }
                case "layers":
                {
                    // The tops run from bottom to top (18, 12, 6), so each higher diamond is drawn
                    // over the one below. The fill is picked by the exact top value: 6 gives blue,
                    // 12 green, and 18 amber.
                    float[] tops = { 18f, 12f, 6f };
                    foreach (float top in tops)
                    {
                        // A flat diamond 26 wide and 12 tall whose top point is at (16, top). For
                        // top 6 its points are (16,6), (29,12), (16,18) and (3,12).
                        PointF[] pts = new PointF[] { new PointF(16, top), new PointF(29, top + 6), new PointF(16, top + 12), new PointF(3, top + 6) };
                        using (SolidBrush fill = new SolidBrush(top == 6f ? Bl : (top == 12f ? Gr : Yl))) { g.FillPolygon(fill, pts); }
                        // A thin white outline separates the overlapping diamonds.
                        using (Pen pen = new Pen(Color.White, 1f)) { g.DrawPolygon(pen, pts); }
                    }
                    break;
                }
                case "bw":
                {
                    // The pie starts at 90°, the bottom, and sweeps 180° clockwise through the
                    // left side to the top. This fills the left half black, and the outline
                    // completes the circle.
                    using (SolidBrush b = new SolidBrush(Color.Black)) { g.FillPie(b, 4, 4, 24, 24, 90, 180); }
                    using (Pen p = new Pen(Color.Black, 1.5f)) { g.DrawEllipse(p, 4, 4, 24, 24); }
                    break;
                }
                case "dark":
                {
                    using (SolidBrush d = new SolidBrush(Color.Black)) { g.FillRectangle(d, 3, 5, 26, 22); }
                    using (Pen glow = new Pen(Color.White, 1.6f))
                    {
                        // A white zigzag on a black panel, stroked with a plain pen.
                        g.DrawLines(glow, new PointF[] { new PointF(7, 22), new PointF(14, 10), new PointF(19, 18), new PointF(25, 9) });
                    }
                    break;
                }
                case "grid":
                {
                    using (Pen p = new Pen(Color.FromArgb(120, 140, 170), 1f))
                    {
                        // Five lines each way at 4, 10, 16, 22 and 28 (i from 0 to 4) give a 4 by
                        // 4 grid of 6-unit cells.
                        for (int i = 0; i <= 4; i++)
                        {
                            g.DrawLine(p, 4 + i * 6, 4, 4 + i * 6, 28);
                            g.DrawLine(p, 4, 4 + i * 6, 28, 4 + i * 6);
                        }
                    }
                    break;
                }
                case "measure":
                {
                    using (SolidBrush body = new SolidBrush(Yl)) { g.FillRectangle(body, 2, 11, 28, 10); }
                    using (Pen p = new Pen(Ink, 1.2f))
                    {
                        g.DrawRectangle(p, 2, 11, 28, 10);
                        // Ticks stand at x 6, 10, 14, 18, 22 and 26. Even i gives a long tick to y
                        // 18, odd i a short one to y 15, so long and short alternate along the
                        // rule.
                        for (int i = 1; i < 7; i++) g.DrawLine(p, 2 + i * 4, 11, 2 + i * 4, i % 2 == 0 ? 18 : 15);
                    }
                    break;
                }
                case "area":
                {
                    // Alpha 120 of 255 makes the blue fill about half transparent, so the outline
                    // and label drawn after it stand out.
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(120, 0, 120, 255)))
                    {
                        g.FillPolygon(fill, new PointF[] { new PointF(4, 26), new PointF(8, 6), new PointF(26, 10), new PointF(28, 26) });
                    }
                    using (Pen pen = new Pen(Bl, 1.8f))
                    {
                        g.DrawPolygon(pen, new PointF[] { new PointF(4, 26), new PointF(8, 6), new PointF(26, 10), new PointF(28, 26) });
                    }
                    using (Font f = new Font("Arial", 9, FontStyle.Bold, GraphicsUnit.Pixel)) { g.DrawString("м²", f, Brushes.White, 10, 12); }
                    break;
                }
                #endregion

                #region Печать и экспорт
                // The export keys draw only a badge, each with its own text and band colour.
                case "pdf": Badge(g, "PDF", Rd); break;
                case "png": Badge(g, "PNG", Bl); break;
                case "doc": Badge(g, "DOC", Color.FromArgb(40, 90, 180)); break;
                case "xls": Badge(g, "XLS", Color.FromArgb(30, 130, 70)); break;
                case "dxf": Badge(g, "DXF", Color.FromArgb(120, 60, 160)); break;
                case "dxfin":
                {
                    // Same badge as "dxf", plus a green downward arrow on the white sheet above
                    // the band. The shaft runs from y 4 to 12 and the two strokes meet at (16,13).
                    Badge(g, "DXF", Color.FromArgb(120, 60, 160));
                    using (Pen p = P(Gr, 2.5f))
                    {
                        g.DrawLine(p, 16, 4, 16, 12);
                        g.DrawLine(p, 12, 9, 16, 13);
                        g.DrawLine(p, 20, 9, 16, 13);
                    }
                    break;
                }
                case "evp": Badge(g, "EVP", Gr); break;
                case "frame":
                {
                    // A sheet border, a dark title bar near the top and a grey cell below it.
                    using (Pen border = new Pen(Color.FromArgb(20, 40, 120), 2.5f)) { g.DrawRectangle(border, 3, 5, 26, 22); }
                    using (SolidBrush tb = new SolidBrush(Ink)) { g.FillRectangle(tb, 9, 8, 14, 3); }
                    using (Pen cell = new Pen(Color.Gray, 1f)) { g.DrawRectangle(cell, 6, 14, 20, 10); }
                    break;
                }
                case "kit":
                {
                    // Draws the frame icon first, then adds a red mark at the upper left and a
                    // green mark at the lower right on top of it.
                    Paint(g, "frame");
                    using (SolidBrush red = new SolidBrush(Rd)) { g.FillRectangle(red, 5, 7, 5, 4); }
                    using (SolidBrush green = new SolidBrush(Gr)) { g.FillRectangle(green, 20, 20, 5, 4); }
                    break;
                }
                case "legend":
                {
                    Color[] swatch = { Gr, Rd, Yl };
                    // Three rows 9 units apart. Each swatch is 7 tall and starts at 5 + 9i, and
                    // its line runs at 8.5 + 9i, so the line passes through the middle of the
                    // swatch (8.5, 17.5, 26.5).
                    for (int i = 0; i < 3; i++)
                    {
                        using (SolidBrush b = new SolidBrush(swatch[i])) { g.FillRectangle(b, 4, 5 + i * 9, 7, 7); }
                        using (Pen p = new Pen(Ink, 1.6f)) { g.DrawLine(p, 14, 8.5f + i * 9, 28, 8.5f + i * 9); }
                    }
                    break;
                }
                case "phones":
                {
                    using (SolidBrush bg = new SolidBrush(Rd)) { g.FillRectangle(bg, 2, 7, 28, 18); }
                    // The white text is placed by its top-left corner at (7,11), inside the red
                    // box that runs from y 7 to 25.
                    using (Font f = new Font("Arial", 9, FontStyle.Bold, GraphicsUnit.Pixel)) { g.DrawString("112", f, Brushes.White, 7f, 11f); }
                    break;
                }
                case "actions":
                {
                    using (Pen p = new Pen(Ink, 1.3f)) { g.DrawRectangle(p, 3, 4, 26, 24); }
                    using (Font f = new Font("Arial", 8, FontStyle.Bold, GraphicsUnit.Pixel))
                    {
                        // Numbers 1 to 3 sit at y 6, 13 and 20. Each grey line drawn next is at
                        // the matching y + 4 (10, 17, 24), so it lines up with its number.
                        for (int i = 0; i < 3; i++) g.DrawString((i + 1).ToString(), f, Brushes.Black, 5f, 6 + i * 7);
                    }
                    using (Pen p = new Pen(Color.Gray, 1.2f))
                    {
                        for (int i = 0; i < 3; i++) g.DrawLine(p, 12, 10 + i * 7, 26, 10 + i * 7);
                    }
                    break;
                }
                case "header":
                {
                    // Bold dark word above two lines, the second shorter, drawn as a centred
                    // heading.
                    using (Font f = new Font("Arial", 9, FontStyle.Bold, GraphicsUnit.Pixel)) using (SolidBrush b = new SolidBrush(Ink)) { g.DrawString("ПЛАН", f, b, 3f, 6f); }
                    using (Pen p = new Pen(Ink, 1.5f))
                    {
                        g.DrawLine(p, 6, 20, 26, 20);
                        g.DrawLine(p, 9, 25, 23, 25);
                    }
                    break;
                }
                #endregion

                #region Объекты
                case "group":
                {
                    // The dashed frame encloses both shapes, showing them as one group.
                    using (Pen p = new Pen(Bl, 1.2f) { DashPattern = new float[] { 2f, 1.5f } }) { g.DrawRectangle(p, 3, 3, 26, 26); }
                    using (SolidBrush s = new SolidBrush(Gr)) { g.FillRectangle(s, 7, 7, 10, 10); }
                    using (SolidBrush c = new SolidBrush(Rd)) { g.FillEllipse(c, 14, 14, 12, 12); }
                    break;
                }
                case "ungroup":
                {
                    // The same two shapes pulled apart to opposite corners. Each one gets its own
                    // dashed frame, and the two frames share the point (15,15)–(16,16) where they
                    // meet.
                    using (SolidBrush s = new SolidBrush(Gr)) { g.FillRectangle(s, 3, 3, 11, 11); }
                    using (SolidBrush c = new SolidBrush(Rd)) { g.FillEllipse(c, 17, 17, 12, 12); }
                    using (Pen p = new Pen(Bl, 1.2f) { DashPattern = new float[] { 2f, 1.5f } })
                    {
                        g.DrawRectangle(p, 1, 1, 15, 15);
                        g.DrawRectangle(p, 15, 15, 16, 16);
                    }
                    break;
                }
                case "alignl":
                case "alignch":
                case "alignr":
                case "disth":
                {
                    // ax is the axis the blocks line up on: 5 for left, 27 for right, and 16
                    // otherwise. The distribute key does not use it.
                    float ax = key == "alignl" ? 5 : (key == "alignr" ? 27 : 16);
                    using (SolidBrush blk = new SolidBrush(Bl))
                    {
                        if (key == "disth")
                        {
                            // Three equal blocks at x 3, 13 and 23, each 6 wide, leave two equal
                            // gaps, 9 to 13 and 19 to 23. The red marks below are drawn exactly
                            // across those gaps.
                            g.FillRectangle(blk, 3, 8, 6, 16);
                            g.FillRectangle(blk, 13, 8, 6, 16);
                            g.FillRectangle(blk, 23, 8, 6, 16);
                        }
                        else
                        {
                            float w = 20, w2 = 12;
                            // Each bar's left edge is placed so the bar meets the axis on the
                            // chosen side. For alignr, x1 = 27 - 20 = 7, so the bar runs 7 to 27,
                            // and x2 = 27 - 12 = 15, running 15 to 27. For centre alignment, x1 =
                            // 16 - 10 = 6 and x2 = 16 - 6 = 10, so both bars are centred on 16.
                            float x1 = key == "alignl" ? ax : (key == "alignr" ? ax - w : ax - w / 2);
                            float x2 = key == "alignl" ? ax : (key == "alignr" ? ax - w2 : ax - w2 / 2);
                            g.FillRectangle(blk, x1, 7, w, 7);
                            g.FillRectangle(blk, x2, 18, w2, 7);
                        }
                    }
                    using (Pen axis = new Pen(Rd, 1.6f))
                    {
                        if (key == "disth")
                        {
                            g.DrawLine(axis, 9, 28, 13, 28);
                            g.DrawLine(axis, 19, 28, 23, 28);
                        }
                        else g.DrawLine(axis, ax, 3, ax, 29);
                    }
                    break;
                }
                case "alignt":
                case "alignm":
                case "alignb":
                case "distv":
                {
                    // The vertical version of the previous case, with ay as the horizontal axis: 5
                    // for top, 27 for bottom, 16 otherwise.
                    float ay = key == "alignt" ? 5 : (key == "alignb" ? 27 : 16);
                    using (SolidBrush blk = new SolidBrush(Bl))
                    {
                        if (key == "distv")
                        {
                            // Blocks at y 3, 13 and 23, each 6 tall, with gaps 9 to 13 and 19 to
                            // 23. These gaps match the red marks drawn at x 28.
                            g.FillRectangle(blk, 8, 3, 16, 6);
                            g.FillRectangle(blk, 8, 13, 16, 6);
                            g.FillRectangle(blk, 8, 23, 16, 6);
                        }
                        else
                        {
                            float h = 20, h2 = 12;
                            // Worked for alignb: y1 = 27 - 20 = 7 and y2 = 27 - 12 = 15, so both
                            // columns end on y 27. For alignt both start at 5.
                            float y1 = key == "alignt" ? ay : (key == "alignb" ? ay - h : ay - h / 2);
                            float y2 = key == "alignt" ? ay : (key == "alignb" ? ay - h2 : ay - h2 / 2);
                            g.FillRectangle(blk, 7, y1, 7, h);
                            g.FillRectangle(blk, 18, y2, 7, h2);
                        }
                    }
                    using (Pen axis = new Pen(Rd, 1.6f))
                    {
                        if (key == "distv")
                        {
                            g.DrawLine(axis, 28, 9, 28, 13);
                            g.DrawLine(axis, 28, 19, 28, 23);
                        }
                        else g.DrawLine(axis, 3, ay, 29, ay);
                    }
                    break;
                }
                case "guides":
                {
                    using (SolidBrush sh = new SolidBrush(Color.FromArgb(200, 225, 250)))
                    {
                        g.FillRectangle(sh, 4, 4, 12, 10);
                        g.FillRectangle(sh, 12, 18, 16, 10);
                    }
                    using (Pen frame = new Pen(Ink, 1.2f))
                    {
                        g.DrawRectangle(frame, 4, 4, 12, 10);
                        g.DrawRectangle(frame, 12, 18, 16, 10);
                    }
                    using (Pen guide = new Pen(Color.FromArgb(230, 0, 140), 1.6f) { DashPattern = new float[] { 2f, 1.5f } })
                    {
                        // The vertical guide at x 12 runs along the left edge of the lower box.
                        // The horizontal one at y 14 runs along the bottom edge of the upper box
                        // (4 + 10), showing both snapped to guides.
                        g.DrawLine(guide, 12, 1, 12, 31);
                        g.DrawLine(guide, 1, 14, 31, 14);
                    }
                    break;
                }
                case "buy":
                {
                    // The handle and frame of the cart are one polyline. The green basket and the
                    // two wheels are drawn against it.
                    using (Pen p = P(Ink, 2.2f)) { g.DrawLines(p, new PointF[] { new PointF(2, 6), new PointF(7, 6), new PointF(11, 21), new PointF(26, 21) }); }
                    using (SolidBrush cart = new SolidBrush(Gr)) { g.FillPolygon(cart, new PointF[] { new PointF(8.5f, 9), new PointF(29, 9), new PointF(26, 18), new PointF(11, 18) }); }
                    using (SolidBrush wheels = new SolidBrush(Ink)) { g.FillEllipse(wheels, 10, 23, 5, 5); g.FillEllipse(wheels, 22, 23, 5, 5); }
                    break;
                }
                case "rotate":
                {
                    // The arc starts at -60°, which is 300° on the upper right, and sweeps 290°,
                    // leaving a 70° gap at the top. The filled head sits at the upper-right end of
                    // that gap.
                    using (Pen arrow = P(Bl, 2.8f)) { g.DrawArc(arrow, 6, 6, 20, 20, -60, 290); }
                    using (SolidBrush head = new SolidBrush(Bl))
                    {
                        g.FillPolygon(head, new PointF[] { new PointF(21, 2), new PointF(28, 10), new PointF(19, 12) });
                    }
                    break;
                }
                case "front":
                case "back":
                {
                    // For back, the lower-left square is the blue one and the light square is
                    // drawn over it. This puts the highlighted square visually underneath the
                    // other one, the reverse of front.
                    using (SolidBrush below = new SolidBrush(key == "back" ? Bl : Color.FromArgb(180, 190, 200))) { g.FillRectangle(below, 4, 4, 16, 16); }
                    // This square is drawn second, so it always overlaps the first. Whichever
                    // square is blue shows which way the object moves.
                    using (SolidBrush above = new SolidBrush(key == "front" ? Bl : Color.FromArgb(220, 225, 230))) { g.FillRectangle(above, 12, 12, 16, 16); }
                    break;
                }
                case "template":
                {
                    using (SolidBrush paper = new SolidBrush(Color.FromArgb(255, 240, 200))) { g.FillRectangle(paper, 4, 4, 24, 24); }
                    using (Pen pen = new Pen(Color.FromArgb(200, 150, 40), 1.5f)) { g.DrawRectangle(pen, 4, 4, 24, 24); }
                    // A green plus on cream paper marks the template.
                    using (Pen plus = P(Gr, 2.5f)) { g.DrawLine(plus, 16, 9, 16, 23); g.DrawLine(plus, 9, 16, 23, 16); }
                    break;
                }
                case "props":
                {
                    using (Pen p = new Pen(Ink, 1.4f))
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            // Four rows 7 units apart, each a small box with a line beside it. The
                            // line's y of 6.5 + 7i is the middle of its 5-unit box.
                            g.DrawRectangle(p, 4, 4 + i * 7, 6, 5);
                            g.DrawLine(p, 13, 6.5f + i * 7, 28, 6.5f + i * 7);
                        }
                    }
                    break;
                }
                #endregion

                #region Помощь и БТИ
                case "help":
                {
                    using (SolidBrush bg = new SolidBrush(Bl)) { g.FillEllipse(bg, 3, 3, 26, 26); }
                    // White question mark on a blue disc, placed by its top-left corner at (9,5).
                    using (Font f = new Font("Arial", 18, FontStyle.Bold, GraphicsUnit.Pixel)) { g.DrawString("?", f, Brushes.White, 9f, 5f); }
                    break;
                }
                case "sample":
                    // Draws the same picture as the "evp" badge.
                    Paint(g, "evp");
                    break;
                case "wallmat":
                {
                    using (SolidBrush brick = new SolidBrush(Color.FromArgb(242, 128, 128))) { g.FillRectangle(brick, 3, 6, 12, 20); }
                    // The left panel is a solid brick colour. The right one uses a diagonal hatch,
                    // with the first colour for the stripes and the second for the background.
                    using (HatchBrush concrete = new HatchBrush(HatchStyle.WideUpwardDiagonal, Color.FromArgb(170, 120, 60), Color.FromArgb(236, 206, 150)))
                    {
                        g.FillRectangle(concrete, 17, 6, 12, 20);
                    }
                    using (Pen pen = new Pen(Color.FromArgb(110, 30, 30), 1.4f))
                    {
                        g.DrawRectangle(pen, 3, 6, 12, 20);
                        g.DrawRectangle(pen, 17, 6, 12, 20);
                    }
                    break;
                }
                case "wallw":
                {
                    using (SolidBrush brick = new SolidBrush(Color.FromArgb(242, 128, 128))) { g.FillRectangle(brick, 4, 10, 24, 12); }
                    using (Pen pen = new Pen(Color.FromArgb(110, 30, 30), 1.4f)) { g.DrawRectangle(pen, 4, 10, 24, 12); }
                    using (Pen dims = P(Bl, 1.6f))
                    {
                        // Dimension arrows above and below the wall block, from y 2 to 9 and from
                        // 30 to 23. The slanted pairs meet at (16,9) and (16,23), so both
                        // arrowheads point at the wall faces.
                        g.DrawLine(dims, 16, 2, 16, 9);
                        g.DrawLine(dims, 16, 23, 16, 30);
                        g.DrawLine(dims, 13, 6, 16, 9);
                        g.DrawLine(dims, 19, 6, 16, 9);
                        g.DrawLine(dims, 13, 26, 16, 23);
                        g.DrawLine(dims, 19, 26, 16, 23);
                    }
                    break;
                }
                case "opening":
                {
                    using (Pen wall = new Pen(Color.Black, 5f))
                    {
                        // Two thick wall pieces leave an opening from x 9 to 23. The green strokes
                        // at both ends mark its edges.
                        g.DrawLine(wall, 1, 16, 9, 16);
                        g.DrawLine(wall, 23, 16, 31, 16);
                    }
                    using (Pen space = new Pen(Gr, 1.5f))
                    {
                        g.DrawLine(space, 9, 12, 9, 20);
                        g.DrawLine(space, 23, 12, 23, 20);
                    }
                    break;
                }
                case "rooms":
                {
                    // A green sheet split into three rooms by a vertical line at x 16 and a
                    // horizontal line at y 16 on the left half. The numbers 1, 2 and 3 sit in
                    // those parts.
                    using (SolidBrush paper = new SolidBrush(Color.FromArgb(200, 235, 200))) { g.FillRectangle(paper, 3, 3, 26, 26); }
                    using (Pen pen = new Pen(Color.FromArgb(110, 30, 30), 2f))
                    {
                        g.DrawRectangle(pen, 3, 3, 26, 26);
                        g.DrawLine(pen, 16, 3, 16, 29);
                        g.DrawLine(pen, 3, 16, 16, 16);
                    }
                    using (Font f = new Font("Arial", 7, FontStyle.Bold, GraphicsUnit.Pixel))
                    {
                        g.DrawString("1", f, Brushes.Black, 7f, 6f);
                        g.DrawString("2", f, Brushes.Black, 7f, 19f);
                        g.DrawString("3", f, Brushes.Black, 20f, 12f);
                    }
                    break;
                }
                case "roomauto":
                {
                    // The semi-transparent green fill (alpha 150) stays one unit inside the
                    // thicker outline. The text below puts "1" over a rule with a sample area
                    // value under it.
                    using (SolidBrush room = new SolidBrush(Color.FromArgb(150, 80, 200, 80))) { g.FillRectangle(room, 5, 5, 22, 22); }
                    using (Pen pen = new Pen(Color.FromArgb(110, 30, 30), 2.4f)) { g.DrawRectangle(pen, 4, 4, 24, 24); }
                    using (Font f = new Font("Arial", 8, FontStyle.Bold, GraphicsUnit.Pixel))
                    {
                        g.DrawString("1", f, Brushes.Black, 12, 6);
                        // Pens.Black is a shared stock pen that belongs to the framework, so it is
                        // used without a using block, unlike the pens created here.
                        g.DrawLine(Pens.Black, 9, 16, 23, 16);
                        g.DrawString("12,5", f, Brushes.Black, 7, 17);
                    }
                    break;
                }
                case "roompoly":
                {
                    using (SolidBrush room = new SolidBrush(Color.FromArgb(120, 0, 120, 255)))
                    {
                        // The six points trace an L-shaped room: the top-right quarter from
                        // (16,16) to (28,28) is left out.
                        g.FillPolygon(room, new PointF[] { new PointF(4, 4), new PointF(28, 4), new PointF(28, 16), new PointF(16, 16), new PointF(16, 28), new PointF(4, 28) });
                    }
                    using (Pen pen = new Pen(Bl, 1.8f))
                    {
                        g.DrawPolygon(pen, new PointF[] { new PointF(4, 4), new PointF(28, 4), new PointF(28, 16), new PointF(16, 16), new PointF(16, 28), new PointF(4, 28) });
                    }
                    break;
                }
                case "apt":
                {
                    using (SolidBrush paper = new SolidBrush(Color.FromArgb(255, 230, 160))) { g.FillRectangle(paper, 3, 3, 26, 26); }
                    using (Pen pen = new Pen(Ink, 1.6f))
                    {
                        // A line across at y 15 splits the sheet in two, and a line at x 16 splits
                        // the top half again. The label sits in the lower half.
                        g.DrawRectangle(pen, 3, 3, 26, 26);
                        g.DrawLine(pen, 3, 15, 29, 15);
                        g.DrawLine(pen, 16, 3, 16, 15);
                    }
                    using (Font f = new Font("Arial", 8, FontStyle.Bold, GraphicsUnit.Pixel)) { g.DrawString("кв", f, Brushes.Black, 9f, 17f); }
                    break;
                }
                case "floor":
                {
                    using (Pen sheet = new Pen(Ink, 1.6f))
                    {
                        // Three sheets 8.5 units apart at y 4, 12.5 and 21, each 7 tall. The blue
                        // fill drawn next sits just inside the lowest one to mark it as current.
                        for (int i = 0; i < 3; i++) g.DrawRectangle(sheet, 4f, 4f + i * 8.5f, 24f, 7f);
                    }
                    using (SolidBrush current = new SolidBrush(Bl)) { g.FillRectangle(current, 5f, 21.5f, 23f, 6f); }
                    break;
                }
                case "table":
                {
                    using (SolidBrush white = new SolidBrush(Color.White)) { g.FillRectangle(white, 3, 4, 26, 24); }
                    using (Pen pen = new Pen(Ink, 1.2f))
                    {
                        g.DrawRectangle(pen, 3, 4, 26, 24);
                        // Horizontal rules at y 10, 16 and 22 make four 6-unit rows. The two
                        // column lines are at x 12 and 21.
                        for (int i = 1; i < 4; i++) g.DrawLine(pen, 3, 4 + i * 6, 29, 4 + i * 6);
                        g.DrawLine(pen, 12, 4, 12, 28);
                        g.DrawLine(pen, 21, 4, 21, 28);
                    }
                    // A semi-transparent blue fill over the first row (y 4 to 10), inset by 0.6 so
                    // the grid lines stay visible. It makes that row the header.
                    using (SolidBrush hl = new SolidBrush(Color.FromArgb(120, 0, 110, 200))) { g.FillRectangle(hl, 3.6f, 4.6f, 25f, 5.4f); }
                    break;
                }
                case "report":
                case "explication":
                {
                    Page(g);
                    // Both keys draw the page with four text lines at y 13, 17, 21 and 25, blue
                    // for report and green for explication.
                    using (Pen lines = new Pen(key == "report" ? Bl : Gr, 1.4f))
                    {
                        for (int i = 0; i < 4; i++) g.DrawLine(lines, 10, 13 + i * 4, 23, 13 + i * 4);
                    }
                    if (key == "explication")
                    {
                        using (Pen grid = new Pen(Ink, 1f))
                        {
                            // Explication adds two column lines at x 15 and 19 across the text
                            // lines, turning them into a table.
                            g.DrawLine(grid, 15, 11, 15, 27);
                            g.DrawLine(grid, 19, 11, 19, 27);
                        }
                    }
                    break;
                }
                case "plot":
                {
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(70, 255, 200, 0)))
                    {
                        // A pale, mostly transparent fill (alpha 70) under a red outline through
                        // the same four corners.
                        g.FillPolygon(fill, new PointF[] { new PointF(4, 8), new PointF(26, 4), new PointF(29, 25), new PointF(7, 28) });
                    }
                    using (Pen pen = new Pen(Color.FromArgb(200, 0, 0), 2f))
                    {
                        g.DrawPolygon(pen, new PointF[] { new PointF(4, 8), new PointF(26, 4), new PointF(29, 25), new PointF(7, 28) });
                    }
                    using (SolidBrush nodes = new SolidBrush(Color.FromArgb(200, 0, 0)))
                    {
                        foreach (PointF node in new PointF[] { new PointF(4, 8), new PointF(26, 4), new PointF(29, 25), new PointF(7, 28) })
                        {
                            // A 4-unit dot centred on each corner: subtracting 2 from x and y
                            // moves the ellipse's top-left corner so the vertex is at its centre.
                            g.FillEllipse(nodes, node.X - 2, node.Y - 2, 4, 4);
                        }
                    }
                    break;
                }
                case "coords":
                {
                    // Draws the full table first, then puts white text over the blue header row it
                    // highlights.
                    Paint(g, "table");
                    using (Font f = new Font("Arial", 7, FontStyle.Bold, GraphicsUnit.Pixel)) { g.DrawString("XY", f, Brushes.White, 5f, 4f); }
                    break;
                }
                case "well":
                {
                    // A white disc with a thick brown ring and a smaller filled centre.
                    using (SolidBrush white = new SolidBrush(Color.White)) { g.FillEllipse(white, 5, 5, 22, 22); }
                    using (Pen pen = new Pen(Color.FromArgb(120, 70, 30), 2.5f)) { g.DrawEllipse(pen, 5, 5, 22, 22); }
                    using (SolidBrush dot = new SolidBrush(Color.FromArgb(120, 70, 30))) { g.FillEllipse(dot, 12, 12, 8, 8); }
                    break;
                }
                #endregion

                default:
                {
                    // A key such as "net:2" takes the text after the four-character prefix as a
                    // number and casts it to NetworkKind. Text that is not a number makes
                    // int.Parse throw, and Get catches that, leaving the icon blank.
                    if (key.StartsWith("net:"))
                    {
                        NetworkKind kind = (NetworkKind)int.Parse(key.Substring(4));
                        Color clr = Networks.ColorOf(kind);
                        using (Pen curve = P(clr, 3f))
                        {
                            // These two kinds get a dashed line; every other kind gets a solid
                            // one.
                            if (kind == NetworkKind.Электросеть || kind == NetworkKind.Связь)
                            {
                                curve.DashPattern = new float[] { 3f, 1.2f };
                            }
                            // A stepped line from the lower left to the upper right. The kind's
                            // code text is drawn in the same colour in the space to the right of
                            // the step.
                            g.DrawLines(curve, new PointF[] { new PointF(3, 25), new PointF(14, 25), new PointF(14, 8), new PointF(29, 8) });
                        }
                        using (Font f = new Font("Arial", 9, FontStyle.Bold, GraphicsUnit.Pixel))
                        using (SolidBrush b = new SolidBrush(clr))
                        {
                            g.DrawString(Networks.CodeOf(kind), f, b, 16, 13);
                        }
                    }
                    else if (key.StartsWith("sign:"))
                    {
                        // The text after "sign:" is passed on as the symbol name. The symbol
                        // bitmap is requested at 28, drawn into a 28-unit square with a 2-unit
                        // margin, so the transform from Get scales it with the rest of the grid,
                        // and it is disposed right after drawing.
                        using (Bitmap symbol = SymbolLib.SquareIcon(key.Substring(5), 28))
                        {
                            g.DrawImage(symbol, 2, 2, 28, 28);
                        }
                    }

                    // Any other unknown key reaches here without drawing anything.
                    break;
                }
            }
        }
    }
}
