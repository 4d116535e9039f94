// Stand-in for RhinoCommon: Rhino.Geometry.Extrusion (a profile curve moved along a vector, optionally capped; its brep is exact on the sampled profile).
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public class Extrusion : Surface
    {
        Curve _profile;
        Vector3d _dir;
        bool _capped;

        Extrusion() { }

        internal static Extrusion FromProfile(Curve profile, Vector3d direction, bool cap) =>
            new Extrusion { _profile = profile.DuplicateCurve(), _dir = direction, _capped = cap && profile.IsClosed };

        /// <summary>Extrudes a planar curve along its plane's normal (world Z for a level curve) by height; capped when asked and closed.</summary>
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || height == 0 || !RhinoMath.IsValidDouble(height)) return null;
            var pts = Poly.Sample(planarCurve);
            if (pts.Count < 2) return null;
            var pl = Poly.CurvePlane(pts);
            if (!pl.IsValid) return null;
            if (!Poly.IsPlanar(pts, Math.Max(1e-9, Poly.Size(pts) * 1e-9))) return null;
            return FromProfile(planarCurve, pl.ZAxis * height, cap);
        }

        public override ObjectType ObjectType => ObjectType.Extrusion;
        public bool IsSolid => _capped && _profile.IsClosed;
        public int CapCount => IsSolid ? 2 : 0;

        public override Interval Domain(int direction) => direction == 0 ? _profile.Domain : new Interval(0, _dir.Length);
        public override Point3d PointAt(double u, double v)
        {
            var d = _dir; d.Unitize();
            return _profile.PointAt(u) + d * v;
        }
        internal override int GridCount(int direction) => direction == 0 ? Math.Max(1, Poly.Sample(_profile).Count - 1) : 1;

        public override Brep ToBrep() => ToBrep(false);

        /// <summary>Side faces on the sampled profile (normal = profile tangent × direction), plus the two caps; a capped solid comes out facing outward.</summary>
        public Brep ToBrep(bool splitKinkyFaces)
        {
            // splitKinkyFaces is not read here; RhinoCommon splits the side faces at kinks when it
            // is true.
            var pts = Poly.Sample(_profile);
            double eps = Math.Max(1e-9, Poly.Size(pts)) * 1e-12;
            bool closed = _profile.IsClosed;
            var loop = new List<Point3d>();
            foreach (var p in pts) if (loop.Count == 0 || loop[loop.Count - 1].DistanceTo(p) > eps) loop.Add(p);
            if (closed) while (loop.Count > 1 && loop[0].DistanceTo(loop[loop.Count - 1]) <= eps) loop.RemoveAt(loop.Count - 1);
            if (loop.Count < 2) return null;
            var b = new Brep();
            int segs = closed ? loop.Count : loop.Count - 1;
            for (int i = 0; i < segs; i++)
            {
                var a = loop[i]; var c = loop[(i + 1) % loop.Count];
                b.AddGridFace(new List<Point3d> { a, c, c + _dir, a + _dir });
            }
            if (_capped && closed && loop.Count >= 3)
            {
                // caps turned the same way as the sides (loop x direction), then the solid is made to face outward
                var n = Poly.UnitNormal(loop);
                b.AddFace(new BrepFace(new List<List<Point3d>> { loop }, -n));
                b.AddFace(new BrepFace(new List<List<Point3d>> { loop.Select(p => p + _dir).ToList() }, n));
                if (VolumeMassProperties.SignedVolume(b) < 0) b.ReverseFaces();
            }
            return b.FaceList.Count > 0 ? b : null;
        }

        /// <summary>The mesh of the extrusion's brep.</summary>
        public Mesh GetMesh(MeshType meshType)
        {
            // meshType is ignored and a new mesh is built on each call; RhinoCommon returns the
            // mesh of that type stored on the object, or null when there is none.
            var b = ToBrep();
            return b == null ? null : Mesh.FromBrepJoined(b);
        }

        protected override GeometryBase DuplicateShallowCore() => new Extrusion { _profile = _profile.DuplicateCurve(), _dir = _dir, _capped = _capped };
        protected override bool TransformCore(Transform xform)
        {
            var p0 = _profile.PointAtStart;
            _profile.Transform(xform);
            _dir = (xform * (p0 + _dir)) - (xform * p0);
            return true;
        }
        protected override BoundingBox BoundingBoxCore()
        {
            var pts = Poly.Sample(_profile);
            return new BoundingBox(pts.Concat(pts.Select(p => p + _dir)));
        }
    }
}
