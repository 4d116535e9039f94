// Stand-in for RhinoCommon: Rhino.Render.TextureMapping (how textures are projected onto an object).
using Rhino.Geometry;

namespace Rhino.Render
{
    public enum TextureMappingType { None = 0, SurfaceParameters = 1, PlaneMapping = 2, CylinderMapping = 3, SphereMapping = 4, BoxMapping = 5, MeshMappingPrimitive = 6, SurfaceMappingPrimitive = 7, BrepMappingPrimitive = 8, OcsMapping = 9, FalseColors = 10 }

    /// <summary>A texture projection: its kind, frame (plane) and extents along the frame's axes.</summary>
    public class TextureMapping
    {
        TextureMapping() { }

        public Guid Id { get; } = Guid.NewGuid();
        public TextureMappingType MappingType { get; private set; }
        public Plane Plane { get; private set; }
        public Interval DX { get; private set; }
        public Interval DY { get; private set; }
        public Interval DZ { get; private set; }
        public bool Capped { get; private set; }

        /// <summary>A box mapping on a plane with extents dx, dy, dz along its axes.</summary>
        public static TextureMapping CreateBoxMapping(Plane plane, Interval dx, Interval dy, Interval dz, bool capped)
            => new TextureMapping { MappingType = TextureMappingType.BoxMapping, Plane = plane, DX = dx, DY = dy, DZ = dz, Capped = capped };

        public static TextureMapping CreatePlaneMapping(Plane plane, Interval dx, Interval dy, Interval dz)
            => new TextureMapping { MappingType = TextureMappingType.PlaneMapping, Plane = plane, DX = dx, DY = dy, DZ = dz };
    }
}
