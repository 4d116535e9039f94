using Rhino.Geometry;

namespace BrabeVik
{
    // One world-space placement of a source unit: its transform and the source's
    // bounding box moved by that transform.
    public class ZInstance
    {
        public Transform Xform { get; }
        public ZObjectUnit Source { get; }
        public BoundingBox WorldBbox { get; }

        public ZInstance(Transform xform, ZObjectUnit source)
        {
            Xform = xform;
            Source = source;
            // BoundingBox is a struct, so this transforms a copy and leaves the source's box
            // unchanged. The result is the axis-aligned box around the moved corners.
            var bb = source.BBox;
            bb.Transform(xform);
            WorldBbox = bb;
        }
    }
}
