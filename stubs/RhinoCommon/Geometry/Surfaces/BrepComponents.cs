// Stand-in for RhinoCommon: Rhino.Geometry.BrepFace, BrepEdge, BrepVertex, BrepLoop, their lists and the related enums.
using System.Collections;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public enum PointFaceRelation { Exterior = 0, Interior = 1, Boundary = 2 }
    public enum BrepLoopType { Unknown = 0, Outer = 1, Inner = 2, Slit = 3, CurveOnSurface = 4, PointOnSurface = 5 }

    /// <summary>A planar polygon face: its plane (the surface under it) and its loops as 3D polylines, outer first.</summary>
    public class BrepFace : Surface
    {
        internal Brep Owner;
        internal int Index = -1;
        internal Plane Frame;      // the underlying plane surface; u,v are its coordinates
        internal bool Rev;         // OrientationIsReversed
        internal List<List<Point3d>> Rings;   // [0] outer, counter-clockwise about EffectiveNormal; others holes, clockwise

        /// <summary>A face with the given loops whose outward normal is <paramref name="normal"/> (loops are re-oriented to suit).</summary>
        internal BrepFace(List<List<Point3d>> loops, Vector3d normal) : this(loops, normal, Plane.Unset) { }
        internal BrepFace(List<List<Point3d>> loops, Vector3d normal, Plane frame)
        {
            normal.Unitize();
            Rings = new List<List<Point3d>>();
            for (int i = 0; i < loops.Count; i++)
            {
                var l = new List<Point3d>(loops[i]);
                double a = Poly.SignedArea(l, normal);
                if ((i == 0 && a < 0) || (i > 0 && a > 0)) l.Reverse();
                Rings.Add(l);
            }
            Frame = frame.IsValid && frame.ZAxis * normal > 0 ? frame : new Plane(Rings[0][0], normal);
        }
        BrepFace() { }

        internal Vector3d EffectiveNormal => Rev ? -Frame.ZAxis : Frame.ZAxis;
        internal BrepFace Copy() => new BrepFace { Frame = Frame, Rev = Rev, Rings = Rings.Select(l => new List<Point3d>(l)).ToList(), _renderMesh = _renderMesh?.DuplicateMesh() };
        internal BrepFace WithLoops(List<List<Point3d>> loops) { var f = new BrepFace(loops, EffectiveNormal); f.Frame = Frame; f.Rev = Rev; return f; }
        internal void ToggleReversed() { Rev = !Rev; foreach (var l in Rings) l.Reverse(); }
        internal void ReverseHard() { ToggleReversed(); Rev = !Rev; Frame = Poly.FlipPlane(Frame); }

        internal void ApplyTransform(Transform xform)
        {
            foreach (var l in Rings) for (int i = 0; i < l.Count; i++) l[i] = xform * l[i];
            _renderMesh?.Transform(xform);
            double det = xform.M00 * (xform.M11 * xform.M22 - xform.M12 * xform.M21) - xform.M01 * (xform.M10 * xform.M22 - xform.M12 * xform.M20) + xform.M02 * (xform.M10 * xform.M21 - xform.M11 * xform.M20);
            if (det < 0) foreach (var l in Rings) l.Reverse();   // a mirror keeps the face facing out
            var o = xform * Frame.Origin;
            var fx = xform * (Frame.Origin + Frame.XAxis) - o; var fy = xform * (Frame.Origin + Frame.YAxis) - o;
            var pl = new Plane(o, fx, fy);
            var n = Poly.UnitNormal(Rings[0]);                // outer loop is counter-clockwise about the effective normal
            if ((Rev ? -pl.ZAxis : pl.ZAxis) * n < 0) pl = Poly.FlipPlane(pl);
            Frame = pl;
        }

        internal List<(double x, double y)[]> Loops2 => Rings.Select(l => l.Select(p => Poly.To2(Frame, p)).ToArray()).ToList();

        /// <summary>Nearest point of the trimmed face (inside it, or on its boundary).</summary>
        internal Point3d ClosestPointOnFace(Point3d p)
        {
            var q = Frame.ClosestPoint(p);
            var (x, y) = Poly.To2(Frame, q);
            if (Poly.PointInLoops(Loops2, x, y, 0) >= 0) return q;
            Point3d best = Point3d.Unset; double bd = double.MaxValue;
            foreach (var l in Rings)
                for (int i = 0; i < l.Count; i++)
                {
                    var c = Poly.ClosestPointOnSegment(p, l[i], l[(i + 1) % l.Count]);
                    double d = c.DistanceTo(p);
                    if (d < bd) { bd = d; best = c; }
                }
            return best;
        }

        public int FaceIndex => Index;
        public bool OrientationIsReversed
        {
            get => Rev;
            set { if (value != Rev) { ToggleReversed(); Owner?.Changed(); } }
        }

        public override ObjectType ObjectType => ObjectType.Surface;

        public override Interval Domain(int direction)
        {
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (var p in Rings[0]) { var c = Poly.To2(Frame, p); double t = direction == 0 ? c.x : c.y; lo = Math.Min(lo, t); hi = Math.Max(hi, t); }
            return new Interval(lo, hi);
        }
        public override Point3d PointAt(double u, double v) => Frame.PointAt(u, v);
        /// <summary>The plane's normal (as Rhino: the surface normal, not turned by OrientationIsReversed).</summary>
        public override Vector3d NormalAt(double u, double v) => Frame.ZAxis;
        public override bool TryGetPlane(out Plane plane, double tolerance) { plane = Frame; return true; }
        internal override int GridCount(int direction) => 1;

        public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            Frame.ClosestParameter(testPoint, out u, out v);
            var U = Domain(0); var V = Domain(1);
            u = Math.Max(U.Min, Math.Min(U.Max, u)); v = Math.Max(V.Min, Math.Min(V.Max, v));
            return true;
        }

        public PointFaceRelation IsPointOnFace(double u, double v) => IsPointOnFace(u, v, 0);
        public PointFaceRelation IsPointOnFace(double u, double v, double tolerance)
        {
            double eps = Math.Max(tolerance, 1e-9 * Math.Max(1, Domain(0).Length + Domain(1).Length));
            int r = Poly.PointInLoops(Loops2, u, v, eps);
            return r > 0 ? PointFaceRelation.Interior : r == 0 ? PointFaceRelation.Boundary : PointFaceRelation.Exterior;
        }

        /// <summary>
        /// The duplicateMeshes argument is ignored: Copy always carries the render mesh over,
        /// whereas RhinoCommon copies shading meshes only when the argument is true.
        /// </summary>
        public Brep DuplicateFace(bool duplicateMeshes)
        {
            var b = new Brep();
            b.AddFace(Copy());
            return b;
        }

        /// <summary>The untrimmed plane surface under the face (its domain rectangle).</summary>
        public Surface DuplicateSurface() => new PlaneSurface(Frame, Domain(0), Domain(1));
        public override Brep ToBrep() => DuplicateFace(false);
        public override NurbsSurface ToNurbsSurface() => Rebuild(1, 1, 2, 2);

        public override Curve IsoCurve(int direction, double constantParameter)
        {
            var D = Domain(direction);
            return direction == 0 ? new LineCurve(PointAt(D.T0, constantParameter), PointAt(D.T1, constantParameter))
                                  : new LineCurve(PointAt(constantParameter, D.T0), PointAt(constantParameter, D.T1));
        }

        public BrepLoop OuterLoop => Owner == null ? null : Owner.T.Loops.FirstOrDefault(l => l.FaceIndexInternal == Index && l.LoopIndexInFace == 0);


        Mesh _renderMesh;
        /// <summary>The mesh last set on the face (null until one is set, as a face without a render mesh).</summary>
        public Mesh GetMesh(MeshType meshType) => _renderMesh;
        public bool SetMesh(MeshType meshType, Mesh mesh) { _renderMesh = mesh; return true; }

        protected override GeometryBase DuplicateShallowCore() => Copy();
        protected override bool TransformCore(Transform xform) { ApplyTransform(xform); Owner = null; Index = -1; return true; }
        protected override BoundingBox BoundingBoxCore() => new BoundingBox(Rings.SelectMany(l => l));
    }

    /// <summary>A straight edge between two brep vertices, shared by the faces around it.</summary>
    public class BrepEdge : Curve
    {
        /// <summary>
        /// Every edge here is a straight segment between two points, whereas RhinoCommon edges can
        /// follow any curve.
        /// </summary>
        internal readonly Point3d Start, End;
        internal BrepEdge(Brep brep, int index, Point3d start, Point3d end) { EdgeIndex = index; Start = start; End = end; }

        public int EdgeIndex { get; }
        /// <summary>
        /// This always returns a new LineCurve between the two end points, while RhinoCommon
        /// returns the edge's own 3D curve, which may be curved.
        /// </summary>
        public Curve EdgeCurve => new LineCurve(Start, End);

        LineCurve _line;
        /// <summary>The edge evaluates as its straight line.</summary>
        internal override Curve ProxyCurve => _line ??= new LineCurve(Start, End);
    }

    public class BrepVertex : GeometryBase
    {
        internal BrepVertex(Brep brep, int index, Point3d location) { Location = location; }
        public Point3d Location { get; }
        public override ObjectType ObjectType => ObjectType.Point;
        protected override GeometryBase DuplicateShallowCore() => new BrepVertex(null, -1, Location);
        protected override bool TransformCore(Transform xform) => false;
        protected override BoundingBox BoundingBoxCore() => new BoundingBox(new[] { Location });
    }

    public class BrepLoop : GeometryBase
    {
        readonly Brep _brep;
        internal readonly int FaceIndexInternal, LoopIndexInFace;
        internal BrepLoop(Brep brep, int face, int loopInFace) { _brep = brep; FaceIndexInternal = face; LoopIndexInFace = loopInFace; }
        public BrepFace Face => _brep.FaceList[FaceIndexInternal];
        /// <summary>
        /// Only Outer or Inner is ever reported, while RhinoCommon can also report slit,
        /// curve-on-surface and point-on-surface loops.
        /// </summary>
        public BrepLoopType LoopType => LoopIndexInFace == 0 ? BrepLoopType.Outer : BrepLoopType.Inner;
        List<Point3d> Pts => _brep.FaceList[FaceIndexInternal].Rings[LoopIndexInFace];
        /// <summary>The loop as a closed polyline.</summary>
        public Curve To3dCurve() { var p = new List<Point3d>(Pts) { Pts[0] }; return new PolylineCurve(p); }
        protected override GeometryBase DuplicateShallowCore() => To3dCurve();
        protected override bool TransformCore(Transform xform) => false;
        protected override BoundingBox BoundingBoxCore() => new BoundingBox(Pts);
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        readonly Brep _b;
        internal BrepFaceList(Brep b) { _b = b; }
        public int Count => _b.FaceList.Count;
        public BrepFace this[int index] => _b.FaceList[index];
        /// <summary>
        /// This does nothing and reports success, whereas RhinoCommon splits faces at kinks sharper
        /// than the tolerance; every face here is a plane, so no face has a kink to split.
        /// </summary>
        public bool SplitKinkyFaces(double kinkTolerance) => true;
        /// <summary>Faces hug their loops already: nothing to shrink.</summary>
        public bool ShrinkFaces() => true;
        public IEnumerator<BrepFace> GetEnumerator() => _b.FaceList.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        readonly Brep _b;
        internal BrepEdgeList(Brep b) { _b = b; }
        public int Count => _b.T.Edges.Count;
        public BrepEdge this[int index] => _b.T.Edges[index];
        public IEnumerator<BrepEdge> GetEnumerator() => _b.T.Edges.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepVertexList : IEnumerable<BrepVertex>
    {
        readonly Brep _b;
        internal BrepVertexList(Brep b) { _b = b; }
        public int Count => _b.T.Vertices.Count;
        public IEnumerator<BrepVertex> GetEnumerator() => _b.T.Vertices.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepLoopList : IEnumerable<BrepLoop>
    {
        readonly List<BrepLoop> _l;
        internal BrepLoopList(Brep b, int face = -1) { _l = face < 0 ? b.T.Loops : b.T.Loops.Where(l => l.FaceIndexInternal == face).ToList(); }
        public int Count => _l.Count;
        public BrepLoop this[int index] => _l[index];
        public IEnumerator<BrepLoop> GetEnumerator() => _l.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
