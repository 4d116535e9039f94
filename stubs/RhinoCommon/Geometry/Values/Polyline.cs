// Stand-in for RhinoCommon: Rhino.Geometry.Polyline (a list of points; parameter i + t lies on segment i).
namespace Rhino.Geometry
{
    /// <summary>
    /// This stub derives from List&lt;Point3d&gt;, unlike RhinoCommon, where Polyline derives from
    /// Point3dList, so type checks against List&lt;Point3d&gt; differ.
    /// </summary>
    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> collection) : base(collection ?? Enumerable.Empty<Point3d>()) { }

        /// <summary>At least two valid points and no two consecutive points equal (a 2- or 3-point polyline must not close on itself).</summary>
        public bool IsValid
        {
            get
            {
                if (Count < 2) return false;
                for (int i = 0; i < Count; i++) if (!this[i].IsValid) return false;
                for (int i = 1; i < Count; i++) if (this[i] == this[i - 1]) return false;
                return !(Count < 4 && this[0] == this[Count - 1]);
            }
        }

        /// <summary>Four or more points, the last on the first, and some other point off both.</summary>
        public bool IsClosed
        {
            get
            {
                int last = Count - 1;
                if (last < 3 || !Coincident(this[0], this[last])) return false;
                for (int i = 1; i < last; i++)
                    if (!Coincident(this[i], this[0]) && !Coincident(this[i], this[last])) return true;
                return false;
            }
        }

        static bool Coincident(Point3d a, Point3d b) =>
            Math.Abs(a.X - b.X) <= RhinoMath.ZeroTolerance && Math.Abs(a.Y - b.Y) <= RhinoMath.ZeroTolerance && Math.Abs(a.Z - b.Z) <= RhinoMath.ZeroTolerance;

        public int SegmentCount => Math.Max(Count - 1, 0);

        public double Length
        {
            get
            {
                double len = 0.0;
                for (int i = 1; i < Count; i++) len += this[i - 1].DistanceTo(this[i]);
                return len;
            }
        }

        public BoundingBox BoundingBox => new BoundingBox(this);

        public Line SegmentAt(int index) =>
            index < 0 || index >= Count - 1 ? Line.Unset : new Line(this[index], this[index + 1]);

        public void Transform(Transform xform)
        {
            for (int i = 0; i < Count; i++) this[i] = xform * this[i];
        }

        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
        public NurbsCurve ToNurbsCurve() => new PolylineCurve(this).ToNurbsCurve();
    }
}
