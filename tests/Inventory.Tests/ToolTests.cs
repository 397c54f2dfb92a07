/*
 * Exercises the canvas drawing tools through CanvasDriver, which builds a canvas with walls
 * already drawn and replays clicks, drags and keys on it. Each test sets tool options, drives
 * input, and then checks the last shape in the document, the active tool or the latest hint
 * message. The hint field is filled by a handler that Walled attaches, so a test sees messages
 * only if it builds its canvas through that method. The expected sizes are the metre settings
 * multiplied by ten, so a 0.25 m wall gets thickness 2.5.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Inventory.Tests
{
    public class ToolTests
    {
        /// <summary>
        /// Builds the walled fixture and subscribes to Hint, so the newest message replaces the
        /// value in hint. xUnit creates a new class instance for each test, so one test's hint
        /// never reaches another.
        /// </summary>
        CanvasDriver Walled()
        {
            var c = CanvasDriver.Walled();
            c.Hint += s => hint = s;
            return c;
        }
        string hint;
        /// <summary>
        /// Takes the first space-separated token after the label, so any units that follow the
        /// number are dropped. A comma decimal becomes a dot before the invariant parse, so "5,0"
        /// reads as 5.0.
        /// </summary>
        static float Number(string hint, string after)
        {
            string s = hint.Substring(hint.IndexOf(after) + after.Length).Trim().Split(' ')[0];
            return float.Parse(s.Replace(',', '.'), CultureInfo.InvariantCulture);
        }

        [Fact]
        public void WallOfThreePointsTakesThicknessAndMaterial()
        {
            var c = Walled();
            c.WallThicknessM = 0.25f; c.WallMat = WallMaterial.Бетонная;
            c.SetTool(ToolKind.Wall);
            // Three clicks give three vertices, and Enter then finishes the wall as an open shape.
            // The test expects the Wall tool to stay active afterwards.
            c.ClickAt(new PointF(200, 50)); c.ClickAt(new PointF(250, 50)); c.ClickAt(new PointF(250, 100));
            c.Key(Keys.Enter);
            var w = (WallShape)c.Doc.Shapes.Last();
            Assert.Equal(3, w.Points.Count);
            // 0.25 m times ten gives a thickness of 2.5.
            Assert.Equal(2.5f, w.Thickness, 3);
            Assert.Equal(WallMaterial.Бетонная, w.Material);
            Assert.False(w.Closed);
            Assert.Equal(ToolKind.Wall, c.Tool);
        }

        [Fact]
        public void DoorAndWindowAreSetIntoTheWall()
        {
            var c = Walled();
            c.DoorWidthM = 0.8f; c.DoorDouble = true;
            c.SetTool(ToolKind.Door);
            // The click is one unit off the wall and is expected to snap to x 150 at a 90 degree
            // angle. The 0.8 m width becomes 8.
            c.ClickAt(new PointF(151, 80));
            var door = (DoorShape)c.Doc.Shapes.Last();
            Assert.Equal(150, door.X, 0);
            Assert.Equal(80, door.Y, 0);
            Assert.Equal(90, door.Angle, 1);
            Assert.Equal(8, door.Width, 3);
            Assert.True(door.Double);
            Assert.Equal(3.8f + 2 * 0.25f, door.WallThickness, 3);

            c.WindowLenM = 1.5f;
            c.SetTool(ToolKind.Window);
            // The click at y 49 is expected to snap to 50 on a wall at 0 degrees, and 1.5 m
            // becomes a length of 15.
            c.ClickAt(new PointF(100, 49));
            var win = (WindowShape)c.Doc.Shapes.Last();
            Assert.Equal(50, win.Y, 0);
            Assert.Equal(0, win.Angle, 1);
            Assert.Equal(15, win.Length, 3);
        }

        [Fact]
        public void DoorAwayFromEveryWallIsNotPlaced()
        {
            var c = Walled();
            c.SetTool(ToolKind.Door);
            // With no wall near this point, nothing is added: the document still holds only its
            // single starting shape, and the hint gives the reason.
            c.ClickAt(new PointF(100, 85));
            Assert.Single(c.Doc.Shapes);
            Assert.Contains("нет стены", hint);
        }

        [Fact]
        public void RoomByClickIsFoundOnTheCurrentFloorAndNumberedNext()
        {
            var c = Walled();
            // A seeded room numbered 3 on the same floor and apartment makes the next number 4.
            c.Doc.Shapes.Add(new RoomShape { Floor = "2", Apartment = "5", Number = "3" });
            c.CurrentFloor = "2"; c.CurrentApartment = "5";
            c.SetTool(ToolKind.RoomAuto);
            c.ClickAt(new PointF(100, 85));
            var r = (RoomShape)c.Doc.Shapes.Last();
            Assert.Equal("4", r.Number);
            Assert.Equal("2", r.Floor);
            Assert.Equal("5", r.Apartment);
            // The expected area is 96.2 by 66.2 units divided by 100, which converts square units
            // to square metres at ten units per metre.
            Assert.Equal(96.2f * 66.2f / 100, r.GeomArea, 0);
        }

        [Fact]
        public void RoomClickOutsideTheWallsSaysWhy()
        {
            var c = Walled();
            c.SetTool(ToolKind.RoomAuto);
            c.ClickAt(new PointF(300, 250));
            Assert.Single(c.Doc.Shapes);
            Assert.Equal("Точка находится вне стен.", hint);
        }

        [Fact]
        public void WellIsNumberedNextWithinItsNetwork()
        {
            var c = Walled();
            // Only wells in the current network count toward the next number. Number 7 in the
            // other network is ignored, so 2 leads to 3.
            c.Doc.Shapes.Add(new WellShape { Network = NetworkKind.Канализация, Number = "2" });
            c.Doc.Shapes.Add(new WellShape { Network = NetworkKind.Водопровод, Number = "7" });
            c.CurrentNetwork = NetworkKind.Канализация;
            c.SetTool(ToolKind.Well);
            c.ClickAt(new PointF(200, 200));
            var w = (WellShape)c.Doc.Shapes.Last();
            Assert.Equal(NetworkKind.Канализация, w.Network);
            Assert.Equal("3", w.Number);
        }

        [Fact]
        public void MeasuringShowsDistanceAndAreaWithoutAddingShapes()
        {
            var c = Walled();
            c.SetTool(ToolKind.MeasureDist);
            // From (200,50) to (230,90) is 30 by 40 units, which gives 50 units and so 5 m.
            c.ClickAt(new PointF(200, 50)); c.ClickAt(new PointF(230, 90));
            Assert.Equal(5f, Number(hint, "Расстояние:"), 1);
            c.SetTool(ToolKind.MeasureArea);
            // The triangle has legs of 40 and 30 units, so its area is 600 square units, or 6.
            c.ClickAt(new PointF(200, 50)); c.ClickAt(new PointF(240, 50)); c.ClickAt(new PointF(240, 80));
            c.Key(Keys.Enter);
            Assert.Equal(6f, Number(hint, "Площадь:"), 1);
            // Measuring only reports through the hint, so the shape count stays at one.
            Assert.Single(c.Doc.Shapes);
        }

        [Fact]
        public void EscEndsAPolylineWithoutAShapeThenLeavesTheTool()
        {
            var c = Walled();
            c.SetTool(ToolKind.Polyline);
            c.ClickAt(new PointF(200, 50)); c.ClickAt(new PointF(250, 50));
            // The first Escape drops the unfinished points but keeps the tool. The second Escape
            // returns to Select.
            c.Key(Keys.Escape);
            Assert.Single(c.Doc.Shapes);
            Assert.Equal(ToolKind.Polyline, c.Tool);
            c.Key(Keys.Escape);
            Assert.Equal(ToolKind.Select, c.Tool);
        }

        [Theory]
        [InlineData(ToolKind.Polyline, typeof(PolylineShape), 2)]
        [InlineData(ToolKind.PathMain, typeof(PathShape), 2)]
        [InlineData(ToolKind.Network, typeof(NetworkShape), 2)]
        [InlineData(ToolKind.Plot, typeof(PlotShape), 3)]
        [InlineData(ToolKind.RoomPoly, typeof(RoomShape), 3)]
        public void PointByPointToolsFinishOnDoubleClickOrFirstPoint(ToolKind tool, Type made, int points)
        {
            var c = Walled();
            c.CurrentNetwork = NetworkKind.Газопровод;
            c.SetTool(tool);
            // Three-point tools are closed by clicking the first point again. Two-point tools are
            // ended by a double-click, sent as click count 2, on the last point.
            var p = new[] { new PointF(200, 50), new PointF(250, 50), new PointF(250, 90) }.Take(points).ToArray();
            foreach (var q in p) c.ClickAt(q);
            if (points == 3) c.ClickAt(p[0]);
            else c.Down(p[1], MouseButtons.Left, 2);
            var s = (PolyBase)c.Doc.Shapes.Last();
            Assert.IsType(made, s);
            Assert.Equal(points, s.Points.Count);
            if (s is NetworkShape) Assert.Equal(NetworkKind.Газопровод, ((NetworkShape)s).Network);
        }

        [Theory]
        [InlineData(ToolKind.Rect, typeof(RectShape))]
        [InlineData(ToolKind.Ellipse, typeof(EllipseShape))]
        [InlineData(ToolKind.RoomRect, typeof(RoomShape))]
        [InlineData(ToolKind.Stairs, typeof(StairsShape))]
        public void DraggedToolsSpanTheDrag(ToolKind tool, Type made)
        {
            var c = Walled();
            c.SetTool(tool);
            // The drag spans 60 by 40 units. Stairs record the diagonal instead, sqrt(5200), about
            // 72.1.
            c.DragFrom(new PointF(200, 60), new PointF(260, 100));
            var s = c.Doc.Shapes.Last();
            Assert.IsType(made, s);
            var b = s.GetBounds();
            if (s is StairsShape) Assert.Equal(Geo.Dist(new PointF(200, 60), new PointF(260, 100)), ((StairsShape)s).Length, 0);
            else { Assert.Equal(60, b.Width, 0); Assert.Equal(40, b.Height, 0); }
        }

        [Fact]
        public void LineAndDimensionTakeTheirClicks()
        {
            var c = Walled();
            c.SetTool(ToolKind.Line);
            c.ClickAt(new PointF(200, 50)); c.ClickAt(new PointF(260, 50));
            Assert.Equal(60, Geo.Length(((LineShape)c.Doc.Shapes.Last()).Points), 0);
            c.SetTool(ToolKind.Dimension);
            // After two dimension clicks the last shape is still the earlier line, so a dimension
            // needs a third click.
            c.ClickAt(new PointF(200, 150)); c.ClickAt(new PointF(260, 150));
            Assert.IsType<LineShape>(c.Doc.Shapes.Last());
            // This click lies 10 units above the 60-unit baseline, which gives offset 10 and a
            // label of 6.
            c.ClickAt(new PointF(230, 140));
            var dim = (DimensionShape)c.Doc.Shapes.Last();
            Assert.Equal(6f, float.Parse(dim.Label.Replace(',', '.'), CultureInfo.InvariantCulture), 1);
            Assert.Equal(10, dim.Offset, 0);
        }

        [Fact]
        public void SignIsPlacedAndRTurnsTheNextOne()
        {
            var c = Walled();
            c.SignCode = "WC"; c.SignSize = 6;
            c.SetTool(ToolKind.Sign);
            c.ClickAt(new PointF(200, 50));
            // R turns only the next sign, so the first keeps rotation 0 and the second gets 90.
            c.Key(Keys.R);
            c.ClickAt(new PointF(220, 50));
            var signs = c.Doc.Shapes.OfType<SymbolShape>().ToList();
            Assert.Equal(new[] { 0f, 90f }, signs.Select(s => s.Rotation));
            Assert.All(signs, s => Assert.Equal("WC", s.Code));
        }

        [Fact]
        public void ImageAreaKeepsThePictureProportions()
        {
            var c = Walled();
            // A 200 by 100 PNG is encoded into bytes, and its size is supplied separately through
            // PendingImageSize.
            using (var bmp = new Bitmap(200, 100))
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                c.PendingImage = ms.ToArray();
            }
            c.PendingImageSize = new Size(200, 100);
            c.SetTool(ToolKind.Image);
            // The 100 by 100 drag keeps the 2:1 picture ratio, which gives 100 by 50. The tool is
            // expected to revert to Select after placing one image.
            c.DragFrom(new PointF(200, 60), new PointF(300, 160));
            var img = (ImageShape)c.Doc.Shapes.Last();
            Assert.Equal(100, img.W, 0);
            Assert.Equal(50, img.H, 0);
            Assert.Equal(ToolKind.Select, c.Tool);
        }
    }
}
