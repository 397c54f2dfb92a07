/*
 * Tests the drawing aids through the test canvas. Grid snap, object snap, ortho, tracking and
 * smart guides are judged by where the clicked wall points land. Function keys, ink colour rules
 * and room tinting are judged by the resulting state or by rendered pixels.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Inventory.Tests
{
    public class AidsTests
    {
        static CanvasDriver Walled()
        {
            var c = CanvasDriver.Walled();
            c.SetTool(ToolKind.Wall);
            return c;
        }

        /// <summary>
        /// Enter finishes the wall in progress, which is expected to be the last shape in the
        /// document.
        /// </summary>
        static PointF[] NewWall(CanvasDriver c) { c.Key(Keys.Enter); return ((WallShape)c.Doc.Shapes.Last()).Points.ToArray(); }

        [Fact]
        public void GridSnapRoundsPointsToTheGridStep()
        {
            var c = Walled();
            c.Doc.GridStep = 5;
            c.GridSnap = true;
            c.ClickAt(new PointF(202, 51)); c.ClickAt(new PointF(238, 74));
            // With step 5, (202, 51) rounds to (200, 50) and (238, 74) rounds to (240, 75).
            Assert.Equal(new[] { new PointF(200, 50), new PointF(240, 75) }, NewWall(c));
        }

        [Fact]
        public void ObjectSnapTakesANearbyVertex()
        {
            var c = Walled();
            c.OSnap = true;
            // (151.5, 51) lies about 1.8 units from the existing corner (150, 50) and takes that
            // corner exactly.
            c.ClickAt(new PointF(151.5f, 51)); c.ClickAt(new PointF(220, 80));
            Assert.Equal(new PointF(150, 50), NewWall(c)[0]);
        }

        [Fact]
        public void OrthoKeepsTheNextPointLevel()
        {
            var c = Walled();
            c.Ortho = true;
            c.ClickAt(new PointF(200, 60)); c.ClickAt(new PointF(250, 64));
            var p = NewWall(c);
            Assert.Equal(p[0].Y, p[1].Y);
        }

        [Fact]
        public void TrackingLocksToTheLineThroughAVisitedPoint()
        {
            var c = Walled();
            c.Tracking = true;
            // Hovering over the wall corner (150, 120) records it, so the click at y 121 is pulled
            // onto the line y = 120.
            c.MoveTo(new PointF(150, 120));
            c.ClickAt(new PointF(200, 121)); c.ClickAt(new PointF(260, 90));
            Assert.Equal(120, NewWall(c)[0].Y);

            c.MoveTo(new PointF(300, 121));
            c.Key(Keys.Escape);
            c.MoveTo(new PointF(300, 160));
            Assert.Equal(ToolKind.Select, c.Tool);
            // After Escape the tool is Select. The region from (150, 115) to (300, 160) must then
            // hold no clearly green pixel, that is, none whose green beats both red and blue by
            // more than 60.
            using (var bmp = new Bitmap(c.Width, c.Height))
            {
                c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height));
                Point a = Point.Round(c.W2S(new PointF(150, 115))), b = Point.Round(c.W2S(new PointF(300, 160)));
                for (int x = a.X; x < b.X; x++)
                    for (int y = a.Y; y < b.Y; y++)
                    {
                        Color px = bmp.GetPixel(x, y);
                        Assert.False(px.G - px.R > 60 && px.G - px.B > 60, "линия отслеживания в «Выборе»");
                    }
            }
        }

        [Fact]
        public void SmartGuidesSnapADraggedShapeToANeighbourUnlessAltIsHeld()
        {
            var a = new RectShape(new RectangleF(50, 50, 20, 10)) { Filled = true };
            var b = new RectShape(new RectangleF(100, 80, 20, 10)) { Filled = true };
            var d = new PlanDocument();
            d.Shapes.Add(a); d.Shapes.Add(b);
            var c = new CanvasDriver(d) { SmartGuides = true };
            // The drag moves a by 51, to x 101, and the guide pulls it to 100, which is b's left
            // edge. With Alt held the guides are suspended, so a 1-unit drag leaves a past 100.5.
            c.DragFrom(new PointF(55, 55), new PointF(106, 175));
            Assert.Equal(100, a.X, 3);
            c.Alt = true;
            c.DragFrom(new PointF(105, 175), new PointF(106, 175));
            Assert.True(a.X > 100.5f);
        }

        [Theory]
        [InlineData(Keys.F3, "OSnap")]
        [InlineData(Keys.F6, "SmartGuides")]
        [InlineData(Keys.F7, "ShowGrid")]
        [InlineData(Keys.F8, "Ortho")]
        [InlineData(Keys.F9, "GridSnap")]
        [InlineData(Keys.F11, "Tracking")]
        public void FunctionKeysToggleAndTellTheWindow(Keys key, string property)
        {
            var c = Walled();
            int raised = 0;
            c.TogglesChanged += (s, e) => raised++;
            var prop = typeof(PlanCanvas).GetProperty(property);
            c.Key(key);
            Assert.True((bool)prop.GetValue(c));
            c.Key(key);
            Assert.False((bool)prop.GetValue(c));
            // Two presses give two events: TogglesChanged fires on every toggle, both on and off.
            Assert.Equal(2, raised);
        }

        [Fact]
        public void MonoAndDarkSheetChangeTheInk()
        {
            // Mono turns a blue pen black, a black sheet makes a black pen bright, and the default
            // context leaves a brush colour unchanged.
            Assert.Equal(Color.Black.ToArgb(), new RenderCtx { Mono = true }.Pen(Color.FromArgb(0, 90, 220), 1).Color.ToArgb());
            Assert.True(new RenderCtx { PageColor = Color.Black }.Pen(Color.Black, 1).Color.GetBrightness() > 0.8f);
            Assert.Equal(Color.Red.ToArgb(), new RenderCtx().Brush(Color.Red).Color.ToArgb());
        }

        static Color PixelAt(PlanCanvas c, PointF world)
        {
            using (var bmp = new Bitmap(c.Width, c.Height))
            {
                c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height));
                PointF s = c.W2S(world);
                // Renders the whole control and reads the pixel under a world point, truncating
                // the screen coordinates.
                return bmp.GetPixel((int)s.X, (int)s.Y);
            }
        }

        [Fact]
        public void RoomHintsTintRoomsAndTheDarkSheetIsBlack()
        {
            var d = new PlanDocument();
            var r = new RoomShape { ShowLabel = false, ShowSizes = false };
            r.Points.AddRange(new[] { new PointF(50, 50), new PointF(150, 50), new PointF(150, 120), new PointF(50, 120) });
            d.Shapes.Add(r);
            var c = new CanvasDriver(d);
            // Room hints tint the room's inside. Without them the page shows white there, and the
            // dark background makes it black.
            Assert.NotEqual(Color.White.ToArgb(), PixelAt(c, new PointF(100, 85)).ToArgb());
            c.RoomHints = false;
            Assert.Equal(Color.White.ToArgb(), PixelAt(c, new PointF(100, 85)).ToArgb());
            c.DarkBg = true;
            Assert.Equal(Color.Black.ToArgb(), PixelAt(c, new PointF(100, 85)).ToArgb());
        }
    }
}
