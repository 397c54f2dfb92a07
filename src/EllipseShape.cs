/*
 * Ellipse inscribed in RectShape's X,Y,W,H box: it is drawn filled and outlined, hit-tested by
 * distance, and exported to DXF as a closed 48-point polyline.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Inventory
{
    public class EllipseShape : RectShape
    {
        public EllipseShape():base(){}
        public EllipseShape(RectangleF r):base(r){}
        public override string Kind { get { return "Эллипс"; } }
        public override void Draw(Graphics g, RenderCtx c)
        {
            if(Filled){ using(var br=c.Brush(FillColor)) g.FillEllipse(br,X,Y,W,H); }
            if(LineWidth>0) using(var p=c.Pen(Color,LineWidth)) g.DrawEllipse(p,X,Y,W,H);
        }
        public override float Distance(PointF p)
        {
            float a=W/2, b=H/2;
            if(a<0.001||b<0.001) return Geo.DistRect(p,R);
            // The point is scaled into unit-circle space, where k=1 is the outline; |k-1| is
            // rescaled by the shorter semi-axis. Example: W=20, H=10, a point 20 right of centre
            // gives k=2 and a result of 5.
            float dx=(p.X-(X+a))/a, dy=(p.Y-(Y+b))/b;
            float k=(float)Math.Sqrt(dx*dx+dy*dy);
            if(Filled&&k<=1) return 0;
            return Math.Abs(k-1)*Math.Min(a,b);
        }
        public override void ExportDxf(DxfWriter w)
        {
            var pts=new System.Collections.Generic.List<PointF>();
            for(int i=0;i<48;i++)
            {
                double ang=i*Math.PI*2/48;
                pts.Add(new PointF(X+W/2+(float)Math.Cos(ang)*W/2, Y+H/2+(float)Math.Sin(ang)*H/2));
            }
            w.Poly(pts,true,Layer,0,Color);
        }
    }
}
