/*
 * Cuts a mesh open along a drawn polyline. BuildKnife stretches the polyline's ends and extrudes
 * it both ways along a plane normal into a ribbon mesh tall enough to pass through the target's
 * bounding box. CutOpen splits the target with that ribbon and keeps the pieces that SideSign
 * places on the chosen side of the polyline. It also returns the ribbon–target intersection lines
 * as an outline; when splitting yields no separate pieces, single faces are filtered by side
 * instead.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;

namespace BrabeVik
{
    public static class ZSectionEngine
    {

        public static Mesh BuildKnife(Polyline mark, Vector3d planeNormal, BoundingBox targetBox)
        {
            planeNormal.Unitize();
            // An invalid or zero-size box would give a diagonal of 0, so 1.0 stands in; otherwise
            // ExtendEnds would leave the ends unextended.
            double diag = targetBox.IsValid ? targetBox.Diagonal.Length : 0.0;
            double safeDiag = diag > RhinoMath.ZeroTolerance ? diag : 1.0;
            Polyline extended = ExtendEnds(mark, safeDiag);
            // Height counts to each side of the polyline, covering the farthest box corner along
            // the normal plus one diagonal; a 10-unit diagonal with its farthest corner 3 units
            // off gives 13.
            double halfHeight = safeDiag + MaxOffsetAlong(mark, planeNormal, targetBox);
            return BuildKnifeMesh(extended, planeNormal, halfHeight);
        }

        public static double MaxOffsetAlong(Polyline mark, Vector3d n, BoundingBox box)
        {
            // Offsets are measured from mark[0] alone and taken as absolute values, so corners on
            // either side count; an empty mark or invalid box gives 0.
            if (mark.Count == 0 || !box.IsValid) return 0;
            n.Unitize();
            double maxA = 0.0;
            foreach (Point3d c in box.GetCorners())
                maxA = Math.Max(maxA, Math.Abs((c - mark[0]) * n));
            return maxA;
        }

        public static Polyline ExtendEnds(Polyline mark, double dist)
        {
            Polyline result = new Polyline(mark);
            if (result.Count < 2 || dist <= 0) return result;
            // Each end moves outward along its own end segment: for (0,0,0),(10,0,0) and dist 5
            // the ends become (-5,0,0) and (15,0,0). A zero-length end segment fails Unitize and
            // that end stays put.
            Vector3d head = result[0] - result[1];
            Vector3d tail = result[result.Count - 1] - result[result.Count - 2];
            if (head.Unitize()) result[0] = result[0] + head * dist;
            if (tail.Unitize()) result[result.Count - 1] = result[result.Count - 1] + tail * dist;
            return result;
        }

        private static Mesh BuildKnifeMesh(IList<Point3d> pts, Vector3d planeNormal, double halfHeight)
        {
            Mesh knife = new Mesh();
            if (pts.Count < 2) return knife;
            planeNormal.Unitize();
            Vector3d offset = planeNormal * halfHeight;
            // Vertices are interleaved, top at 2i and bottom at 2i+1, which the face indices below
            // rely on.
            for (int i = 0; i < pts.Count; i++)
            {
                knife.Vertices.Add(pts[i] + offset);
                knife.Vertices.Add(pts[i] - offset);
            }
            for (int i = 0; i < pts.Count - 1; i++)
            {
                int a = 2 * i, b = 2 * i + 1, c = 2 * i + 2, d = 2 * i + 3;
                // One quad per segment, ordered top i, top i+1, bottom i+1, bottom i around the
                // strip.
                knife.Faces.AddFace(a, c, d, b);
            }
            knife.RebuildNormals();
            return knife;
        }


        public static double SideSign(IList<Point3d> pts, Vector3d planeNormal, Point3d p)
        {
            planeNormal.Unitize();
            double best = double.MaxValue;
            double sign = 0.0;
            // Picks the segment nearest to p by clamped projection and takes the sign from that
            // segment only; with fewer than two points the loop never runs and 0 is returned.
            for (int i = 0; i < pts.Count - 1; i++)
            {
                Point3d a = pts[i];
                Vector3d seg = pts[i + 1] - a;
                double len2 = seg.SquareLength;
                double t = len2 > 1e-12 ? Vector3d.Multiply(p - a, seg) / len2 : 0.0;
                t = Math.Max(0.0, Math.Min(1.0, t));
                Point3d closest = a + seg * t;
                double d = closest.DistanceTo(p);
                if (d < best)
                {
                    best = d;
                    // seg × normal is perpendicular to both, so the dot product is positive on one
                    // side of the segment and negative on the other; both callers here use only
                    // its sign.
                    Vector3d outProj = Vector3d.CrossProduct(seg, planeNormal);
                    outProj.Unitize();
                    sign = Vector3d.Multiply(p - closest, outProj);
                }
            }
            return sign;
        }

        public class CutResult
        {
            public readonly List<Mesh> KeptParts = new List<Mesh>();
            public readonly List<Line> Outline = new List<Line>();
        }

        public static CutResult CutOpen(Mesh target, Mesh knife,
            IList<Point3d> pts, Vector3d planeNormal, int keepSign)
        {
            CutResult result = new CutResult();

            Mesh[] parts = target.Split(knife);
            // More than one piece means the knife really separated the mesh, so whole pieces are
            // judged by centroid; otherwise the fallback filters faces one by one.
            if (parts != null && parts.Length > 1)
            {
                foreach (Mesh p in parts)
                {
                    if (p == null || p.Faces.Count == 0) continue;
                    if (!OnKeepSide(pts, planeNormal, PartCentroid(p), keepSign)) continue;
                    p.RebuildNormals();
                    result.KeptParts.Add(p);
                }
            }
            else
            {
                Mesh kept = KeepSideFaces(target, pts, planeNormal, keepSign);
                if (kept != null && kept.Faces.Count > 0)
                    result.KeptParts.Add(kept);
            }

            // The outline is taken against the whole target, not just the kept pieces.
            Line[] segs = Intersection.MeshMeshFast(target, knife);
            if (segs != null) result.Outline.AddRange(segs);

            return result;
        }

        private static bool OnKeepSide(IList<Point3d> pts, Vector3d planeNormal, Point3d p, int keepSign)
        {
            if (keepSign == 0) return true;
            int s = Math.Sign(SideSign(pts, planeNormal, p));
            return s == 0 || s == keepSign;
        }

        private static Point3d PartCentroid(Mesh m)
        {
            AreaMassProperties amp = AreaMassProperties.Compute(m);
            return amp != null ? amp.Centroid : m.GetBoundingBox(false).Center;
        }

        private static Mesh KeepSideFaces(Mesh m, IList<Point3d> pts, Vector3d planeNormal, int keepSign)
        {
            if (keepSign == 0) return m.DuplicateMesh();
            planeNormal.Unitize();
            Mesh result = new Mesh();
            // All vertices are copied so face indices stay valid; Compact then drops those no kept
            // face uses. Returns null when no face lies on the keep side.
            result.Vertices.AddVertices(m.Vertices.ToPoint3dArray());
            MeshFaceList mfl = m.Faces;
            for (int fi = 0; fi < mfl.Count; fi++)
            {
                MeshFace f = mfl[fi];
                Point3d c = FaceCenter(m, f);
                int s = Math.Sign(SideSign(pts, planeNormal, c));
                if (s != 0 && s != keepSign) continue;
                result.Faces.AddFace(f);
            }
            if (result.Faces.Count == 0) return null;
            result.Compact();
            result.RebuildNormals();
            return result;
        }

        private static Point3d FaceCenter(Mesh m, MeshFace f)
        {
            Point3d a = m.Vertices[f.A], b = m.Vertices[f.B], c = m.Vertices[f.C];
            if (f.IsQuad)
            {
                Point3d d = m.Vertices[f.D];
                return new Point3d((a.X + b.X + c.X + d.X) / 4, (a.Y + b.Y + c.Y + d.Y) / 4, (a.Z + b.Z + c.Z + d.Z) / 4);
            }
            return new Point3d((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3);
        }
    }
}
