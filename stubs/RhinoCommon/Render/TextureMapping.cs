// Stand-in for RhinoCommon: Rhino.Render.TextureMapping (how textures are projected onto an object).
using Rhino.Geometry;

namespace Rhino.Render
{
    internal enum TextureMappingType { None = 0, SurfaceParameters = 1, PlaneMapping = 2, CylinderMapping = 3, SphereMapping = 4, BoxMapping = 5, MeshMappingPrimitive = 6, SurfaceMappingPrimitive = 7, BrepMappingPrimitive = 8, OcsMapping = 9, FalseColors = 10 }

    /// <summary>A texture projection: its kind, frame (plane) and extents along the frame's axes.</summary>
    public class TextureMapping
    {
        TextureMapping() { }

        internal TextureMappingType MappingType { get; private set; }
        internal Plane Plane { get; private set; }
        internal Interval DX { get; private set; }
        internal Interval DY { get; private set; }
        internal Interval DZ { get; private set; }
        internal bool Capped { get; private set; }

        /// <summary>A box mapping on a plane with extents dx, dy, dz along its axes.</summary>
        public static TextureMapping CreateBoxMapping(Plane plane, Interval dx, Interval dy, Interval dz, bool capped)
            => new TextureMapping { MappingType = TextureMappingType.BoxMapping, Plane = plane, DX = dx, DY = dy, DZ = dz, Capped = capped };
    }
}
