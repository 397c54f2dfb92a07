/*
 * Wraps the canvas so tests can feed it mouse and key events in world coordinates, on a fixed 1000
 * × 700 view fitted to the document.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Inventory.Tests
{
    /// <summary>Канва, которой тест щёлкает и нажимает клавиши так же, как пользователь.</summary>
    class CanvasDriver : PlanCanvas
    {
        public bool Alt;
        /// <summary>
        /// Setting Alt suspends smart guides, because the canvas reads it through GuidesSuspended.
        /// </summary>
        protected override bool GuidesSuspended { get { return Alt; } }

        public CanvasDriver(PlanDocument d)
        {
            Size = new Size(1000, 700);
            SetDocument(d);
            FitAll();
        }

        /// <summary>Канва с замкнутыми стенами 100 × 70 мм листа (10 × 7 м при 1:100).</summary>
        public static CanvasDriver Walled()
        {
            var d = new PlanDocument();
            var w = new WallShape { Thickness = 3.8f, Closed = true };
            w.Points.AddRange(new[] { new PointF(50, 50), new PointF(150, 50), new PointF(150, 120), new PointF(50, 120) });
            d.Shapes.Add(w);
            return new CanvasDriver(d);
        }

        MouseEventArgs At(PointF world, MouseButtons b = MouseButtons.Left, int clicks = 1)
        {
            PointF s = W2S(world);
            // Screen positions are rounded to whole pixels, so a world point can land up to half a
            // pixel off.
            return new MouseEventArgs(b, clicks, (int)System.Math.Round(s.X), (int)System.Math.Round(s.Y), 0);
        }

        public void Down(PointF p, MouseButtons b = MouseButtons.Left, int clicks = 1) { OnMouseDown(At(p, b, clicks)); }
        public void MoveTo(PointF p) { OnMouseMove(At(p, MouseButtons.None)); }
        public void Up(PointF p) { OnMouseUp(At(p)); }
        /// <summary>
        /// Moving first lets hover-driven aids such as snap and tracking see the point before the
        /// press.
        /// </summary>
        public void ClickAt(PointF p) { MoveTo(p); Down(p); Up(p); }
        public void DragFrom(PointF a, PointF b) { MoveTo(a); Down(a); MoveTo(b); Up(b); }
        public void Key(Keys k) { OnKeyDown(new KeyEventArgs(k)); }
    }
}
