// Stand-in for RhinoCommon: internal bridges to geometry members other owners are still writing (curves, surfaces).
using Rhino.Geometry;

namespace Rhino
{
    internal static class Pending
    {
        static Exception Needs(string what) => new NotImplementedException("needs " + what);
        internal static Curve Line(Point3d a, Point3d b) => throw Needs("curves: new LineCurve(Point3d, Point3d)");
        internal static Curve Line(Line l) => throw Needs("curves: new LineCurve(Line)");
        internal static Curve Polyline(IEnumerable<Point3d> pts) => throw Needs("curves: new PolylineCurve(IEnumerable<Point3d>)");
        internal static Curve Circle(Circle c) => throw Needs("curves: new ArcCurve(Circle)");
        internal static Curve Arc(Arc a) => throw Needs("curves: new ArcCurve(Arc)");
        internal static Curve DupCurve(Curve c) => throw Needs("curves: Curve.DuplicateCurve()");
        internal static bool IsClosed(Curve c) => throw Needs("curves: Curve.IsClosed");
        internal static bool TryGetPlane(Curve c, out Plane p, double tol) => throw Needs("curves: Curve.TryGetPlane(out Plane, double)");
        internal static Brep FromSurface(Surface s) => throw Needs("surfaces: Brep.CreateFromSurface(Surface)");
        internal static Brep ToBrep(Extrusion e) => throw Needs("surfaces: Extrusion.ToBrep()");
        internal static int FaceCount(Brep b) => throw Needs("surfaces: Brep.Faces.Count");
        internal static BrepFace Face(Brep b, int i) => throw Needs("surfaces: Brep.Faces[int]");
        internal static int EdgeCount(Brep b) => throw Needs("surfaces: Brep.Edges.Count");
        internal static BrepEdge Edge(Brep b, int i) => throw Needs("surfaces: Brep.Edges[int]");
        internal static bool IsSolid(Brep b) => throw Needs("surfaces: Brep.IsSolid");
        internal static Brep DupBrep(Brep b) => throw Needs("surfaces: Brep.DuplicateBrep()");
        internal static Mesh DupMesh(Mesh m) => throw Needs("surfaces: Mesh.DuplicateMesh()");
    }
}
