// Stand-in for Rhino's command line: the host engine's side of the document (new document, object lookup, filters, redraws).
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Runtime
{
    public static partial class HostCommandLine
    {
        static RhinoDoc NewDocument() => throw new NotImplementedException("needs RhinoDoc.Create, RhinoDoc.ActiveDoc, RhinoDoc.Dispose (doc)");

        static bool Redraw() => false;

        internal static RhinoDoc ActiveDoc => null;
        internal static GeometryBase GeometryOf(RhinoObject obj) => throw new NotImplementedException("needs RhinoObject.Geometry (doc)");
        internal static bool SameObject(ObjRef r, RhinoObject obj) => throw new NotImplementedException("needs ObjRef.ObjectId, RhinoObject.Id (doc)");
        internal static Point3d OnPlane(Plane plane, Point3d p) => plane.ClosestPoint(p);
        internal static Point3d OnLine(Point3d a, Point3d b, Point3d p) => new Line(a, b).ClosestPoint(p, false);

        /// <summary><c>x,y,z</c> or <c>x,y</c> (z = 0), invariant culture.</summary>
        internal static bool TryParsePoint(string t, out Point3d p)
        {
            p = Point3d.Unset;
            var parts = (t ?? "").Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++)
                if (!TryParseNumber(parts[i], out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]);
            return true;
        }

        internal static IEnumerable<RhinoObject> NormalObjects(RhinoDoc doc) => throw new NotImplementedException("needs ObjectTable enumeration, RhinoObject.IsNormal (doc)");
        internal static IEnumerable<RhinoObject> SelectedObjects(RhinoDoc doc) => throw new NotImplementedException("needs ObjectTable.GetSelectedObjects (doc)");
        internal static RhinoObject LastObject(RhinoDoc doc) => throw new NotImplementedException("needs ObjectTable enumeration (doc)");
        internal static RhinoObject FindObject(RhinoDoc doc, string token) => throw new NotImplementedException("needs ObjectTable.FindId (doc)");
        internal static IEnumerable<RhinoObject> GroupMates(RhinoDoc doc, RhinoObject obj) => throw new NotImplementedException("needs ObjectAttributes.GetGroupList, GroupTable.GroupMembers (doc)");
        internal static ObjRef MakeObjRef(RhinoObject obj) => throw new NotImplementedException("needs ObjRef(RhinoObject) (doc)");
        internal static bool PassesTypeFilter(ObjectType filter, GeometryBase geo) => throw new NotImplementedException("needs Brep.Faces (surfaces)");
        internal static bool PassesAttributeFilter(Rhino.Input.Custom.GeometryAttributeFilter filter, GeometryBase geo) => throw new NotImplementedException("needs Curve.IsClosed (curves)");
    }
}
