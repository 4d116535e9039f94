// Stand-in for RhinoCommon: Rhino.Geometry.MeshingParameters (kept settings; planar polyhedral faces are meshed exactly, so they change no result).
namespace Rhino.Geometry
{
    public class MeshingParameters
    {
        public static MeshingParameters Default => new MeshingParameters { GridAmplification = 1, GridAngle = 20 * Math.PI / 180 };
        public static MeshingParameters FastRenderMesh => new MeshingParameters { GridAmplification = 1, GridAngle = 20 * Math.PI / 180, GridAspectRatio = 6 };
        public static MeshingParameters QualityRenderMesh => new MeshingParameters { GridAmplification = 2, GridAngle = 20 * Math.PI / 180, GridAspectRatio = 6 };

        public int GridMinCount { get; set; }
        public double GridAmplification { get; set; } = 1;
        public double GridAngle { get; set; }
        public double GridAspectRatio { get; set; }
    }
}
