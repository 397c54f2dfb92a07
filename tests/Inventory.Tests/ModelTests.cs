/*
 * Tests the model on the built-in sample plan and on small documents. It covers room areas and
 * explication totals, the main window and rooms dialog, geometry helpers, wall fills and layer
 * visibility. It also covers XML round-tripping and the block on saving the sample.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;

namespace Inventory.Tests
{
    public class ModelTests
    {
        [Fact]
        public void SamplePlanRoomsAndTotalsReachTheExplication()
        {
            var d = SampleBuilder.Build();
            var rooms = d.Shapes.OfType<RoomShape>().ToList();
            Assert.Equal(13, rooms.Count);
            Assert.Equal(12.8f, rooms.Single(r => r.Apartment == "1" && r.Number == "5").Area, 2);
            // The report is HTML-decoded before matching, so the expected rows hold plain text.
            // The building total, 119,9, exceeds the two apartment totals together, 101,1.
            string html = System.Net.WebUtility.HtmlDecode(Reports.Explication(d));
            Assert.Contains("Итого по кв.1</td><td class=\"r\">61,6</td>", html);
            Assert.Contains("Итого по кв.2</td><td class=\"r\">39,5</td>", html);
            Assert.Contains("Итого по зданию</td><td class=\"r\">119,9</td>", html);

            rooms.Single(r => r.Apartment == "1" && r.Number == "2").Number = "1а";
            html = System.Net.WebUtility.HtmlDecode(Reports.Explication(d));
            // After room 2 is renamed to 1а, its row must come after room 7's row.
            Assert.True(html.IndexOf("<td class=\"c\">1а</td>") > html.IndexOf("<td class=\"c\">7</td>"));
        }

        [Fact]
        public void MainWindowOpensTheSamplePlan()
        {
            using (var mf = new MainForm(null) { WindowState = FormWindowState.Normal })
            {
                mf.Show();
                Application.DoEvents();
                Assert.Equal(13, mf.canvas.Doc.Shapes.OfType<RoomShape>().Count());
                Assert.Contains(mf.canvas.Doc.Shapes, s => s is WallShape);
                Assert.True(mf.canvas.Zoom > 0.5f);
                mf.canvas.Modified = false;
                mf.Close();
            }
        }

        [Fact]
        public void GeometryRules()
        {
            bool any = false;
            // A union of an empty rectangle while any is false just takes the other rectangle and
            // sets any. Later unions widen the result, here to 10, 0 – 21, 15.
            var r = Geo.Union(RectangleF.Empty, new RectangleF(10, 10, 5, 5), ref any);
            Assert.True(any);
            Assert.Equal(new RectangleF(10, 10, 5, 5), r);
            r = Geo.Union(r, new RectangleF(20, 0, 1, 1), ref any);
            Assert.Equal(RectangleF.FromLTRB(10, 0, 21, 15), r);

            // Rotating (11, 0) about (1, 0) by 90 turns the offset (10, 0) into (0, 10), which
            // gives (1, 10).
            var p = Geo.Rot(new PointF(11, 0), new PointF(1, 0), 90);
            Assert.Equal(1f, p.X, 4);
            Assert.Equal(10f, p.Y, 4);

            // (13, 4) lies past the segment's end (10, 0), so the distance is measured to that
            // end, and a 3-4-5 triangle gives 5. (5, 4) lies over the segment and gets 4.
            Assert.Equal(5f, Geo.DistSeg(new PointF(13, 4), new PointF(0, 0), new PointF(10, 0)), 4);
            Assert.Equal(4f, Geo.DistSeg(new PointF(5, 4), new PointF(0, 0), new PointF(10, 0)), 4);
            // With the filled flag, a point inside has distance 0. Without it, (5, 5) is 5 from
            // the nearest edge.
            Assert.Equal(0f, Geo.DistRect(new PointF(5, 5), new RectangleF(0, 0, 10, 10), true));
            Assert.Equal(5f, Geo.DistRect(new PointF(5, 5), new RectangleF(0, 0, 10, 10)));
        }

        static Color WallCentre(WallMaterial m, out Color edge)
        {
            var d = new PlanDocument();
            var w = new WallShape { Thickness = 10, Material = m, LineWidth = 1 };
            w.Points.Add(new PointF(10, 20)); w.Points.Add(new PointF(90, 20));
            d.Shapes.Add(w);
            using (var bmp = new Bitmap(100, 40))
            using (var g = Graphics.FromImage(bmp))
            {
                d.Render(g, new RenderCtx { Doc = d });
                // The wall runs along y = 20. The 10-wide fill covers 15–25 and the 12-wide
                // outline covers 14–26, so row 14 is outline and row 20 is fill.
                edge = bmp.GetPixel(50, 14);
                return bmp.GetPixel(50, 20);
            }
        }

        [Fact]
        public void WallFillFollowsMaterial()
        {
            Color edge;
            Assert.Equal(Color.White.ToArgb(), WallCentre(WallMaterial.Без_заливки, out edge).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), edge.ToArgb());
            Assert.True(WallCentre(WallMaterial.Капитальная, out edge).GetBrightness() < 0.4f);
            Color part = WallCentre(WallMaterial.Перегородка, out edge);
            // The partition grey must sit between dark and white.
            Assert.True(part.GetBrightness() > 0.7f && part.GetBrightness() < 0.95f);
        }

        [Fact]
        public void HiddenWallLayerHidesWallsFromDrawingAndDetection()
        {
            var d = SampleBuilder.Build();
            var wall = d.Shapes.OfType<WallShape>().First();
            Assert.True(d.IsVisible(wall));
            d.GetLayer(wall.Layer).Visible = false;
            Assert.False(d.IsVisible(wall));
            string err;
            // With the wall layer hidden, room detection finds no walls and reports this through
            // err.
            Assert.Null(RoomDetector.Detect(d, new PointF(60, 60), out err));
            Assert.Equal("На плане нет стен.", err);
        }

        [Fact]
        public void PlanFileKeepsShapesOfEveryKind()
        {
            var d = SampleBuilder.Build();
            d.Shapes.Add(new PathShape { Points = { new PointF(1, 1), new PointF(5, 5) } });
            d.Shapes.Add(new PolylineShape { Closed = true, Points = { new PointF(1, 1), new PointF(5, 1), new PointF(5, 5) } });
            string path = Path.GetTempFileName();
            // The document is serialised with XmlSerializer directly, because Save on the sample
            // throws. Loading must keep every shape's type in order, along with the wall, polyline
            // and white stamp fields.
            using (var fs = File.Create(path)) new XmlSerializer(typeof(PlanDocument)).Serialize(fs, d);
            var back = PlanDocument.Load(path);
            File.Delete(path);
            Assert.Equal(d.Shapes.Select(s => s.GetType()), back.Shapes.Select(s => s.GetType()));
            var wall = back.Shapes.OfType<WallShape>().First();
            Assert.Equal(5.1f, wall.Thickness, 3);
            Assert.True(wall.Closed);
            Assert.Equal(WallMaterial.Кирпичная, wall.Material);
            Assert.True(back.Shapes.OfType<PolylineShape>().Last().Closed);
            var stampBg = back.Shapes.OfType<GroupShape>().SelectMany(g => g.Children).OfType<RectShape>().First(r => r.Filled);
            Assert.Equal(Color.White.ToArgb(), stampBg.FillColor.ToArgb());
        }

        [Fact]
        public void SavingIsBlockedInTheDemo()
        {
            string path = Path.Combine(Path.GetTempPath(), "demo_" + Guid.NewGuid() + ".inv");
            // Save on the sample document throws InvalidOperationException and leaves no file at
            // the path.
            Assert.Throws<InvalidOperationException>(() => SampleBuilder.Build().Save(path));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void RenumberNumbersOrdinaryRooms()
        {
            var d = SampleBuilder.Build();
            var canvas = new PlanCanvas();
            canvas.SetDocument(d);
            // Every number is first set to 9, so the result comes only from the renumbering;
            // apartment 1 ends up with 1 to 7.
            foreach (var r in d.Shapes.OfType<RoomShape>()) r.Number = "9";
            using (var f = new RoomsForm(canvas))
            {
                f.Show();
                Application.DoEvents();
                Find<Button>(f, "Перенумеровать").PerformClick();
                f.Close();
            }
            var apt1 = d.Shapes.OfType<RoomShape>().Where(r => r.Apartment == "1").Select(r => r.Number).OrderBy(n => n);
            Assert.Equal(new[] { "1", "2", "3", "4", "5", "6", "7" }, apt1);
        }

        /// <summary>
        /// Searches depth-first by type and exact text, returning null when no control matches.
        /// </summary>
        internal static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T && c.Text == text) return (T)c;
                var inner = Find<T>(c, text);
                if (inner != null) return inner;
            }
            return null;
        }
    }
}
