// Stand-in for Rhino's command line: the host engine's side of the document (new document, object lookup, filters, redraws).
using System.Globalization;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace Rhino.Runtime
{
    public static partial class HostCommandLine
    {
        static RhinoDoc NewDocument()
        {
            RhinoDoc.ActiveDoc?.Dispose();
            return RhinoDoc.Create(null);
        }

        static bool Redraw()
        {
            var doc = RhinoDoc.ActiveDoc;
            bool drew = false;
            if (doc != null) Guard("Redraw", () => drew = Rhino.Display.DisplayHost.DrawIfDirty(doc));
            return drew;
        }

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

        internal static string Format(Point3d p) => string.Format(CultureInfo.InvariantCulture, "{0:0.###},{1:0.###},{2:0.###}", p.X, p.Y, p.Z);

        /// <summary>Visible, unlocked objects, in the order they were added.</summary>
        internal static IEnumerable<RhinoObject> NormalObjects(RhinoDoc doc) => doc.Objects.Where(o => o.IsNormal).ToList();
        internal static IEnumerable<RhinoObject> SelectedObjects(RhinoDoc doc) => doc.Objects.GetSelectedObjects(false, false).ToList();
        internal static RhinoObject LastObject(RhinoDoc doc) => NormalObjects(doc).LastOrDefault();

        /// <summary>An object by its id as the host prints it (a unique leading part of it is enough); only visible, unlocked ones.</summary>
        internal static RhinoObject FindObject(RhinoDoc doc, string token)
        {
            if (Guid.TryParse(token, out var id))
            {
                var o = doc.Objects.FindId(id);
                return o != null && o.IsNormal ? o : null;
            }
            if (token.Length < 4) return null;
            var hits = NormalObjects(doc).Where(o => o.Id.ToString().StartsWith(token, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
            return hits.Count == 1 ? hits[0] : null;
        }

        internal static IEnumerable<RhinoObject> GroupMates(RhinoDoc doc, RhinoObject obj)
        {
            var result = new List<RhinoObject> { obj };
            foreach (int g in obj.Attributes.GetGroupList() ?? Array.Empty<int>())
                foreach (var m in doc.Groups.GroupMembers(g) ?? Array.Empty<RhinoObject>())
                    if (m.IsNormal && !result.Contains(m)) result.Add(m);
            return result;
        }

        /// <summary>Rhino's object-type filter: a one-face brep counts as a surface, a many-face brep as a polysurface;
        /// an extrusion passes the surface and polysurface filters too; a picked face is a surface, a picked edge a curve.</summary>
        internal static bool PassesTypeFilter(ObjectType filter, GeometryBase geo, ComponentIndex ci)
        {
            if (filter == ObjectType.None || filter == ObjectType.AnyObject) return true;
            if (ci.ComponentIndexType == ComponentIndexType.BrepFace) return (filter & ObjectType.Surface) != 0;
            if (ci.ComponentIndexType == ComponentIndexType.BrepEdge) return (filter & (ObjectType.Curve | ObjectType.EdgeFilter)) != 0;
            switch (geo)
            {
                case Brep b:
                    if ((filter & ObjectType.Brep) != 0) return true;
                    return b.Faces.Count == 1 ? (filter & ObjectType.Surface) != 0 : (filter & ObjectType.PolysrfFilter) != 0;
                case Extrusion:
                    return (filter & (ObjectType.Extrusion | ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Brep)) != 0;
                case Surface:
                    return (filter & (ObjectType.Surface | ObjectType.Brep)) != 0;
                default:
                    return (filter & geo.ObjectType) != 0;
            }
        }

        /// <summary>Closed/open curve and wire/edge curve conditions; other geometry passes.</summary>
        internal static bool PassesAttributeFilter(GeometryAttributeFilter filter, GeometryBase geo, ComponentIndex ci)
        {
            if (filter == 0 || geo is not Curve c) return true;
            var kind = filter & (GeometryAttributeFilter.WireCurve | GeometryAttributeFilter.EdgeCurve);
            bool edge = ci.ComponentIndexType == ComponentIndexType.BrepEdge;
            if (kind != 0 && (kind & (edge ? GeometryAttributeFilter.EdgeCurve : GeometryAttributeFilter.WireCurve)) == 0) return false;
            var closedness = filter & (GeometryAttributeFilter.ClosedCurve | GeometryAttributeFilter.OpenCurve);
            if (closedness == GeometryAttributeFilter.ClosedCurve && !c.IsClosed) return false;
            if (closedness == GeometryAttributeFilter.OpenCurve && c.IsClosed) return false;
            return true;
        }
    }
}
