// Stand-in for RhinoCommon: Rhino.Geometry.SubD as its control net (no subdivision: meshes and breps come from the net's faces).
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public class SubDToBrepOptions
    {
        public static SubDToBrepOptions Default => new SubDToBrepOptions();
    }

    public class SubD : GeometryBase
    {
        Mesh _net;
        SubD() { }

        internal Mesh ControlNetMesh() { var m = _net.DuplicateMesh(); m.RebuildNormals(); return m; }

        public override ObjectType ObjectType => ObjectType.SubD;
        public bool IsSolid => _net.IsClosed;

        /// <summary>A polyhedron with one face per control-net face.</summary>
        public Brep ToBrep(SubDToBrepOptions options)
        {
            var b = Brep.CreateFromMesh(_net, false);
            if (b == null) return null;
            var j = Brep.JoinBreps(new[] { b }, 1e-9);
            return j != null && j.Length > 0 ? j[0] : b;
        }

        protected override GeometryBase DuplicateShallowCore() => new SubD { _net = _net.DuplicateMesh() };
        protected override bool TransformCore(Transform xform) => _net.Transform(xform);
        protected override BoundingBox BoundingBoxCore() => _net.GetBoundingBox(false);
    }
}
