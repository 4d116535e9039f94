// Replacement for the DotSpatial.Projections calls of ZUsgs1mClient: type skeleton.
namespace DotSpatial.Projections
{
    public partial class ProjectionInfo { }
}
