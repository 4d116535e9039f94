// Stand-in for RhinoCommon: Rhino.Geometry.MeshingParameters (kept settings; polyhedral faces are meshed exactly, so they change no result).
namespace Rhino.Geometry
{
    public partial class MeshingParameters
    {
        public MeshingParameters() { }
        public MeshingParameters(double density) { RelativeTolerance = density; }
        public MeshingParameters(double density, double minimumEdgeLength) { RelativeTolerance = density; MinimumEdgeLength = minimumEdgeLength; }

        public static MeshingParameters Default => new MeshingParameters { GridAmplification = 1, GridAngle = 20 * Math.PI / 180 };
        public static MeshingParameters FastRenderMesh => new MeshingParameters { GridAmplification = 1, GridAngle = 20 * Math.PI / 180, GridAspectRatio = 6, SimplePlanes = true };
        public static MeshingParameters QualityRenderMesh => new MeshingParameters { GridAmplification = 2, GridAngle = 20 * Math.PI / 180, GridAspectRatio = 6, RefineGrid = true };
        public static MeshingParameters Minimal => new MeshingParameters { GridMinCount = 16, GridAngle = 0, SimplePlanes = true };

        public int GridMinCount { get; set; }
        public int GridMaxCount { get; set; }
        public double GridAmplification { get; set; } = 1;
        public double GridAngle { get; set; }
        public double GridAspectRatio { get; set; }
        public double Tolerance { get; set; }
        public double RelativeTolerance { get; set; }
        public double MinimumTolerance { get; set; }
        public double MinimumEdgeLength { get; set; } = 0.0001;
        public double MaximumEdgeLength { get; set; }
        public double RefineAngle { get; set; }
        public bool RefineGrid { get; set; } = true;
        public bool SimplePlanes { get; set; }
        public bool JaggedSeams { get; set; }
        public bool ComputeCurvature { get; set; }
        public bool ClosedObjectPostProcess { get; set; }
    }
}
