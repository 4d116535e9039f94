using System.Collections.Generic;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>
    /// Display-only meshing helpers for the component's preview: one prototype mesh
    /// copied and transformed per instance plane.
    /// </summary>
    internal static class ZRailingPreviewMesh
    {
        /// <summary>
        /// N copies of ONE unit Extrusion, each scaled by the instance's Scale along
        /// local X (scaleAxis 0) or local Z (any other value), then placed on the
        /// instance plane. Returns [] on any degenerate prototype.
        /// </summary>
        public static List<Mesh> InstanceMeshes(Extrusion unit,
            List<(Plane Plane, double Scale)> insts, int scaleAxis, MeshingParameters mp)
        {
            var res = new List<Mesh>();
            if (unit == null || insts.Count == 0) return res;
            // Meshed once; every instance reuses this prototype.
            var protos = Mesh.CreateFromBrep(unit.ToBrep(true), mp);
            if (protos == null || protos.Length == 0) return res;
            var proto = new Mesh();
            foreach (var m in protos)
                if (m != null) proto.Append(m);
            if (proto.Faces.Count == 0) return res;
            foreach (var i in insts)
            {
                var sc = scaleAxis == 0
                    ? Transform.Scale(Plane.WorldXY, i.Scale, 1.0, 1.0)
                    : Transform.Scale(Plane.WorldXY, 1.0, 1.0, i.Scale);
                // Scale is applied before the plane mapping, so it acts along the unit's own X or
                // Z. A Scale of 2.5 on axis 0 stretches a 1-unit length to 2.5 along the instance
                // plane's X axis.
                var xf = Transform.PlaneToPlane(Plane.WorldXY, i.Plane) * sc;
                // Copy per instance so the shared prototype is never transformed.
                var m = proto.DuplicateMesh();
                m.Transform(xf);
                res.Add(m);
            }
            return res;
        }

        /// <summary>Meshes each Brep and joins its meshes into one preview mesh per Brep.</summary>
        public static List<Mesh> ToMeshes(List<Brep> breps, MeshingParameters mp)
        {
            var res = new List<Mesh>();
            foreach (var br in breps)
            {
                if (br == null) continue;
                var ms = Mesh.CreateFromBrep(br, mp);
                if (ms == null) continue;
                var joined = new Mesh();
                foreach (var m in ms)
                    if (m != null) joined.Append(m);
                // Breps yielding no faces are dropped, so output indices need not match input
                // indices.
                if (joined.Faces.Count > 0) res.Add(joined);
            }
            return res;
        }
    }
}
