// Stand-in for RhinoCommon: Rhino.Geometry.Hatch (a region filled with a hatch pattern).
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    /// <summary>A planar region bounded by a closed curve, filled with the pattern at patternIndex (rotated and scaled).</summary>
    public class Hatch : GeometryBase
    {
        Curve _outer;

        Hatch() { }

        /// <summary>One hatch for a closed planar boundary; an empty array for an open or non-planar curve.</summary>
        public static Hatch[] Create(Curve curve, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
        {
            if (curve == null || !curve.IsClosed || !curve.TryGetPlane(out var plane, Math.Max(tolerance, 1e-9))) return Array.Empty<Hatch>();
            var h = new Hatch
            {
                _outer = curve.DuplicateCurve(),
                Plane = plane,
                PatternIndex = hatchPatternIndex,
                PatternRotation = rotationRadians,
                PatternScale = scale <= 0 ? 1.0 : scale,
            };
            return new[] { h };
        }

        internal Plane Plane { get; private set; }
        /// <summary>
        /// These pattern properties are internal here, whereas RhinoCommon's Hatch gives
        /// PatternIndex, PatternRotation and PatternScale public getters and setters.
        /// </summary>
        internal int PatternIndex { get; set; }
        internal double PatternRotation { get; set; }
        internal double PatternScale { get; set; } = 1.0;

        public override ObjectType ObjectType => ObjectType.Hatch;
        public override bool IsValid => _outer != null && _outer.IsValid;

        protected override GeometryBase DuplicateShallowCore()
        {
            var h = (Hatch)MemberwiseClone();
            h._outer = _outer.DuplicateCurve();
            return h;
        }

        protected override bool TransformCore(Transform xform)
        {
            if (!_outer.Transform(xform)) return false;
            var pl = Plane;
            var o = xform * pl.Origin;
            var x = xform * (pl.Origin + pl.XAxis) - o;
            var y = xform * (pl.Origin + pl.YAxis) - o;
            Plane = new Plane(o, x, y);
            return true;
        }

        protected override BoundingBox BoundingBoxCore() => _outer.GetBoundingBox(true);
    }
}
