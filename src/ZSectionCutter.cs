/*
 * Cuts one Brep, Extrusion, Mesh or SubD with a knife swept from a mark polyline along a plane
 * normal, and returns only the part on the keep side, or null with an error text. Extrusions and
 * SubDs are first converted to Breps. A Brep first tries a boolean difference with the dropped
 * half of an enlarged bounding box, and then falls back to splitting the target itself and keeping
 * pieces by which side their centroid is on. Meshes are cut by ZSectionEngine.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace BrabeVik
{
    public static class ZSectionCutter
    {
        public static bool IsSupported(GeometryBase geo) =>
            geo is Brep || geo is Extrusion || geo is Mesh || geo is SubD;

        /// <summary>对目标执行一次剖切；不支持的类型或无保留部分时返回 null。</summary>
        public static GeometryBase Cut(GeometryBase geo, Polyline mark, Vector3d normal,
                                       int keepSign, double tol, out string error)
        {
            error = null;
            switch (geo)
            {
                case Brep b: return CutBrep(b, mark, normal, keepSign, tol, out error);
                case Extrusion e: return CutBrep(e.ToBrep(), mark, normal, keepSign, tol, out error);
                case Mesh m: return CutMesh(m, mark, normal, keepSign, out error);
                case SubD sd:
                    var sb = sd.ToBrep(SubDToBrepOptions.Default);
                    if (sb == null) { error = "SubD.ToBrep() failed"; return null; }
                    return CutBrep(sb, mark, normal, keepSign, tol, out error);
                default: error = $"unsupported type {geo?.GetType().Name}"; return null;
            }
        }

        // -------- Brep：先布尔差集，失败再 Split --------
        static Brep CutBrep(Brep target, Polyline mark, Vector3d n, int keepSign, double tol, out string error)
        {
            error = null;
            if (target == null) { error = "null brep"; return null; }

            var bbox = target.GetBoundingBox(false);
            if (!bbox.IsValid) { error = "invalid bbox"; return null; }
            // Grows the box by 5% of its diagonal plus one unit, e.g. a diagonal of 100 grows by 6
            // in each direction, so the knife reaches well past the target.
            bbox.Inflate(bbox.Diagonal.Length * 0.05 + 1.0);

            var knife = BuildKnifeBrep(mark, n, bbox);
            if (knife == null) { error = "knife build failed"; return null; }

            var kept = TryBooleanCut(target, knife, mark, n, keepSign, bbox, tol);
            if (kept != null) return kept;

            var pieces = target.Split(knife, tol);
            if (pieces == null || pieces.Length == 0)
            {
                // No split pieces means the knife missed; the whole target is returned if its
                // centroid is on the plane or on the keep side.
                if (OnKeepSide(mark, n, Centroid(target), keepSign)) return target;
                error = "entirely on the cut-away side";
                return null;
            }

            var keep = new List<Brep>();
            foreach (var p in pieces)
                if (p != null && OnKeepSideStrict(mark, n, Centroid(p), keepSign)) keep.Add(p);
            if (keep.Count == 0) { error = "nothing kept"; return null; }

            var merged = Merge(keep, tol);
            // CapPlanarHoles closes planar openings left by the split; if it returns null, the
            // uncapped result is used.
            return merged.CapPlanarHoles(tol) ?? merged;
        }

        static Brep TryBooleanCut(Brep target, Brep knife, Polyline mark, Vector3d n,
                                  int keepSign, BoundingBox bbox, double tol)
        {
            var box = Brep.CreateFromBox(bbox);
            if (box == null) return null;
            // The inflated box is split rather than the target, and its dropped-side pieces are
            // subtracted from the target, so the boolean supplies the cut faces.
            var cuts = box.Split(knife, tol);
            // Fewer than two pieces means the knife does not divide the box, so the caller falls
            // back to Split.
            if (cuts == null || cuts.Length < 2) return null;

            var drop = new List<Brep>();
            foreach (var p in cuts)
                if (p != null && !OnKeepSide(mark, n, Centroid(p), keepSign)) drop.Add(p);
            if (drop.Count == 0) return null;

            var dropUnion = Brep.JoinBreps(drop, tol);
            if (dropUnion == null || dropUnion.Length == 0) return null;

            var diff = Brep.CreateBooleanDifference(new[] { target }, dropUnion, tol);
            if (diff == null || diff.Length == 0) return null;

            return Merge(new List<Brep>(diff), tol);
        }

        // -------- 网格 --------
        static Mesh CutMesh(Mesh m, Polyline mark, Vector3d n, int keepSign, out string error)
        {
            error = null;
            var bbox = m.GetBoundingBox(false);
            if (!bbox.IsValid) { error = "invalid mesh bbox"; return null; }
            var knife = ZSectionEngine.BuildKnife(mark, n, bbox);
            var res = ZSectionEngine.CutOpen(m, knife, mark, n, keepSign);

            // Nothing on the keep side gives null.
            if (res.KeptParts.Count == 0) { error = "nothing kept"; return null; }

            var merged = new Mesh();
            foreach (var km in res.KeptParts) merged.Append(km);
            if (merged.Faces.Count == 0) { error = "nothing kept"; return null; }
            merged.RebuildNormals();
            return merged;
        }

        // -------- 建刀体 Brep：剖切线两端外延，沿法向拉伸成刀 --------
        static Brep BuildKnifeBrep(Polyline mark, Vector3d n, BoundingBox bbox)
        {
            n.Unitize();
            var diag = bbox.Diagonal.Length;
            var poly = ZSectionEngine.ExtendEnds(mark, diag);
            // The curve is shifted back by off and extruded by 2*off, so the knife spans from -off
            // to +off along the unit normal.
            double off = diag + ZSectionEngine.MaxOffsetAlong(mark, n, bbox);
            var extPl = new PolylineCurve(poly);
            extPl.Translate(-n * off);
            var ext = Surface.CreateExtrusion(extPl, n * (2 * off));
            return ext?.ToBrep();
        }

        static Brep Merge(List<Brep> breps, double tol)
        {
            if (breps.Count == 1) return breps[0];
            var joined = Brep.JoinBreps(breps, tol);
            // If joining fails, the separate pieces are appended into one Brep instead, so
            // disjoint parts still come back as one object.
            var arr = (joined != null && joined.Length > 0) ? joined : breps.ToArray();
            var u = arr[0].DuplicateBrep();
            for (int i = 1; i < arr.Length; i++) u.Append(arr[i]);
            return u;
        }

        static Point3d Centroid(Brep b)
        {
            // Volume centroid for solids, area centroid otherwise, and the bounding-box center as
            // a last resort.
            if (b.IsSolid)
            {
                var vm = VolumeMassProperties.Compute(b);
                if (vm != null) return vm.Centroid;
            }
            var am = AreaMassProperties.Compute(b);
            return am != null ? am.Centroid : b.GetBoundingBox(false).Center;
        }

        static bool OnKeepSide(Polyline mark, Vector3d n, Point3d p, int keepSign)
        {
            int s = System.Math.Sign(ZSectionEngine.SideSign(mark, n, p));
            // A keepSign of 0 keeps everything, and points on the plane count as kept.
            return keepSign == 0 || s == 0 || s == keepSign;
        }

        static bool OnKeepSideStrict(Polyline mark, Vector3d n, Point3d p, int keepSign) =>
            keepSign == 0 || System.Math.Sign(ZSectionEngine.SideSign(mark, n, p)) == keepSign;
    }
}
