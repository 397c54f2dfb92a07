/*
 * Tests canvas editing through simulated input on documents of a few filled rectangles. It covers
 * view zoom, selection, moving, copy and paste, grouping, keys, alignment, distribution and the
 * undo history.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Inventory.Tests
{
    public class CanvasTests
    {
        /// <summary>
        /// The rectangles are filled because the clicks and drags in these tests start inside them,
        /// not on their edges.
        /// </summary>
        static RectShape R(float x, float y, float w = 20, float h = 10) { return new RectShape(new RectangleF(x, y, w, h)) { Filled = true }; }

        static CanvasDriver Canvas(params Shape[] shapes)
        {
            var d = new PlanDocument();
            d.Shapes.AddRange(shapes);
            return new CanvasDriver(d);
        }

        [Fact]
        public void ZoomAtKeepsThePointUnderTheCursor()
        {
            var c = Canvas();
            int views = 0;
            c.ViewChanged += (s, e) => views++;
            // Zooming by 2 about (300, 200) must keep the same world point under the cursor and
            // raise ViewChanged exactly once.
            PointF at = new PointF(300, 200), before = c.S2W(at);
            c.ZoomAt(2, at);
            PointF after = c.S2W(at);
            Assert.Equal(before.X, after.X, 3);
            Assert.Equal(before.Y, after.Y, 3);
            Assert.Equal(1, views);
        }

        [Fact]
        public void BoxSelectMoveAndUndo()
        {
            RectShape a = R(50, 50), b = R(100, 50), far = R(300, 200);
            var c = Canvas(a, b, far);
            // The box from (40, 40) to (130, 70) encloses a (50–70, 50–60) and b (100–120, 50–60)
            // but not far. Dragging inside a then moves both by (10, 20).
            c.DragFrom(new PointF(40, 40), new PointF(130, 70));
            Assert.Equal(new Shape[] { a, b }, c.Selection);

            c.DragFrom(new PointF(60, 55), new PointF(70, 75));
            Assert.Equal(60, a.X, 0);
            Assert.Equal(110, b.X, 0);
            Assert.Equal(300, far.X, 0);
            Assert.True(c.Modified);

            // One Undo brings all three back, and Redo reapplies the move.
            c.Undo();
            Assert.Equal(new[] { 50f, 100f, 300f }, c.Doc.Shapes.Cast<RectShape>().Select(r => (float)System.Math.Round(r.X)));
            c.Redo();
            Assert.Equal(60, ((RectShape)c.Doc.Shapes[0]).X, 0);
        }

        [Fact]
        public void CopyAndPasteFollowsTheCursorUntilClicked()
        {
            RectShape a = R(50, 50);
            var c = Canvas(a);
            c.ClickAt(new PointF(55, 55));
            Assert.Equal(a, c.Selection.Single());
            c.CopySelection();
            // Paste adds nothing yet. The next click places the copy centred on the click point,
            // so its top-left corner is (190, 145).
            c.PasteClipboard();
            Assert.Single(c.Doc.Shapes);
            c.ClickAt(new PointF(200, 150));
            Assert.Equal(2, c.Doc.Shapes.Count);
            var copy = (RectShape)c.Selection.Single();
            Assert.NotSame(a, copy);
            Assert.Equal(200, copy.X + copy.W / 2, 0);
            Assert.Equal(150, copy.Y + copy.H / 2, 0);
        }

        [Fact]
        public void GroupThenUngroup()
        {
            RectShape a = R(50, 50), b = R(100, 50), far = R(300, 200);
            var c = Canvas(a, b, far);
            c.SelectWhere(s => s != far);
            c.Group();
            var g = Assert.IsType<GroupShape>(c.Selection.Single());
            // The group takes the place of its first member. Ungrouping puts the members back in
            // order and leaves them selected.
            Assert.Equal(new Shape[] { g, far }, c.Doc.Shapes);
            Assert.Equal(new Shape[] { a, b }, g.Children);
            c.Ungroup();
            Assert.Equal(new Shape[] { a, b, far }, c.Doc.Shapes);
            Assert.Equal(2, c.Selection.Count);
        }

        [Fact]
        public void KeysDeleteAndRotateTheSelection()
        {
            RectShape a = R(50, 50, 20, 10), b = R(100, 50);
            var c = Canvas(a, b);
            c.ClickAt(new PointF(55, 55));
            // R turns the 20 × 10 rectangle into 10 × 20; Delete then removes it and empties the
            // selection.
            c.Key(Keys.R);
            Assert.Equal(10, a.W, 3);
            Assert.Equal(20, a.H, 3);
            c.Key(Keys.Delete);
            Assert.Equal(new Shape[] { b }, c.Doc.Shapes);
            Assert.Empty(c.Selection);
        }

        [Fact]
        public void AlignSeveralToTheirBoundsAndOneToTheSheet()
        {
            RectShape a = R(50, 50), b = R(100, 80), far = R(300, 200, 10, 10);
            var c = Canvas(a, b, far);
            c.SelectAll();
            // Several shapes align to their shared bounds, so every left edge goes to 50. A single
            // shape aligns to the sheet, so far's bottom meets PageHeight.
            c.AlignSelection(AlignMode.Left);
            Assert.All(new[] { a, b, far }, r => Assert.Equal(50, r.X, 3));
            c.SelectWhere(s => s == far);
            c.AlignSelection(AlignMode.Bottom);
            Assert.Equal(c.Doc.PageHeight, far.Y + far.H, 3);
        }

        [Fact]
        public void DistributeThreeLeavesEqualGaps()
        {
            RectShape a = R(0, 50, 10, 10), b = R(20, 50, 10, 10), z = R(100, 50, 10, 10);
            var c = Canvas(z, a, b);
            c.SelectAll();
            // Document order is z, a, b, but the end shapes a (at 0) and z (at 100) stay put while
            // b moves to 50. This leaves 40-unit gaps between the 10-wide boxes.
            c.DistributeSelection(true);
            Assert.Equal(0, a.X, 3);
            Assert.Equal(50, b.X, 3);
            Assert.Equal(100, z.X, 3);
        }

        [Fact]
        public void RevertUndoesALiveEdit()
        {
            var c = Canvas(R(50, 50));
            ((RectShape)c.Doc.Shapes[0]).X = 999;
            // The change to X was never committed, so Revert returns it to the committed 50.
            c.Revert();
            Assert.Equal(50, ((RectShape)c.Doc.Shapes[0]).X, 3);
        }

        [Fact]
        public void EscDuringAMoveOrAGripDragPutsTheShapeBackWithNoUndoStep()
        {
            var c = Canvas(R(50, 50));
            c.ClickAt(new PointF(55, 55));
            // Escape during a move puts x back at 50. The second gesture starts on the
            // bottom-right corner (70, 60), and Escape keeps W at 20.
            c.Down(new PointF(55, 55)); c.MoveTo(new PointF(65, 55)); c.Key(Keys.Escape); c.Up(new PointF(65, 55));
            Assert.Equal(50, ((RectShape)c.Doc.Shapes[0]).X, 3);
            c.ClickAt(new PointF(55, 55));
            c.Down(new PointF(70, 60)); c.MoveTo(new PointF(90, 80)); c.Key(Keys.Escape); c.Up(new PointF(90, 80));
            Assert.Equal(20, ((RectShape)c.Doc.Shapes[0]).W, 3);

            c.DragFrom(new PointF(55, 55), new PointF(55, 75));
            Assert.Equal(70, ((RectShape)c.Doc.Shapes[0]).Y, 0);
            // A single Undo after a real move restores X, Y and W, so the cancelled gestures left
            // no undo steps.
            c.Undo();
            var r = (RectShape)c.Doc.Shapes[0];
            Assert.Equal(new[] { 50f, 50f, 20f }, new[] { r.X, r.Y, r.W });
        }

        [Fact]
        public void LockedLayersAndLockedImagesAreNotPicked()
        {
            var onLocked = R(50, 50);
            onLocked.Layer = "Оформление";
            var img = new ImageShape { X = 150, Y = 50, W = 30, H = 30, Locked = true };
            var c = Canvas(onLocked, img);
            c.Doc.GetLayer("Оформление").Locked = true;
            c.ClickAt(new PointF(55, 55));
            c.ClickAt(new PointF(160, 60));
            // Neither a shape on a locked layer nor a locked image is picked, whether by a click
            // or by SelectAll.
            Assert.Empty(c.Selection);
            c.SelectAll();
            Assert.Empty(c.Selection);
        }

        [Fact]
        public void UndoThenANewCommitLeavesNothingToRedo()
        {
            var a = R(50, 50);
            var c = Canvas(a);
            a.X = 60; c.Commit();
            c.Undo();
            ((RectShape)c.Doc.Shapes[0]).Y = 70; c.Commit();
            // The Y commit after Undo discards the undone X move, so Redo changes nothing.
            c.Redo();
            var now = (RectShape)c.Doc.Shapes[0];
            Assert.Equal(50, now.X, 3);
            Assert.Equal(70, now.Y, 3);
        }
    }
}
