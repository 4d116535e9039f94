using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;

namespace BrabeVik;

/// <summary>
/// Edge-on faces (dot within DotEpsilon of zero) never qualify, and an object with no usable sample
/// point never counts as visible.
/// </summary>
public static class ZBackfaceEngine {
  // --- Backface / visibility test ---
  //
  // An object qualifies when, from the active viewport's current view:
  //   1. it is backfacing (faces away from the camera): the camera-to-object
  //      direction and the object's normal point the same way, i.e. their
  //      dot product is positive; and
  //   2. it is visible: at least one ray cast from the camera toward one of
  //      its sample points is not blocked by another object's mesh.
  //
  // Sampling: a single-face mesh uses its face centre plus its corners
  // pulled 15% toward the centre; a single-face Brep or a surface is
  // sampled on a small (u,v) grid, so a partially-trimmed face can still
  // be caught. Any single clear line of sight to one sample point is
  // enough to call it visible.
  private const double DotEpsilon = 1e-6;
  private const double OcclusionTol = 1e-4;
  private const int BrepSamplesPerAxis = 5;

  /// <summary>
  /// True when the surface/mesh at <paramref name="pt"/> with outward
  /// <paramref name="normal"/> is facing away from the camera -- the
  /// camera-to-object direction and the normal point the same way
  /// (less than 90 degrees apart).
  /// </summary>
  public static bool IsBackfacing(
    Point3d pt,
    Vector3d normal,
    Point3d camLoc,
    bool isParallel,
    Vector3d parallelDir) {
    Vector3d view = isParallel ? parallelDir : pt - camLoc;
    // A sample at the camera location or a zero-length parallel direction gives no direction, so
    // it is never reported as backfacing.
    if (!view.Unitize()) return false;
    if (!normal.Unitize()) return false;
    // Both vectors are unit length, so this is the cosine; the epsilon keeps faces seen exactly
    // edge-on from counting.
    return Vector3d.Multiply(view, normal) > DotEpsilon;
  }

  /// <summary>
  /// True when the ray from the camera (or, for a parallel projection,
  /// from far back along the camera direction) toward <paramref name="pt"/>
  /// is blocked by any mesh in <paramref name="occluders"/>.
  /// </summary>
  public static bool IsPointOccluded(
    Point3d pt,
    Point3d camLoc,
    bool isParallel,
    Vector3d parallelDir,
    IReadOnlyList<Mesh> occluders) {
    // With no occluders every point counts as visible.
    if (occluders.Count == 0) return false;
    Vector3d dir = isParallel ? parallelDir : pt - camLoc;
    if (!dir.Unitize()) return false;
    // For parallel views the ray starts 1e6 units behind the point along the view direction, so
    // the point sits at t = 1e6. Hits only count when t < 999999.9999 - 1e-4.
    double maxDist = isParallel ? 999999.9999 : camLoc.DistanceTo(pt);
    Point3d start = isParallel ? pt - dir * 1e6 : camLoc;
    Ray3d ray = new Ray3d(start, dir);
    foreach (Mesh occluder in occluders) {
      double t = Intersection.MeshRay(occluder, ray);
      // A negative t means no hit. The tolerance keeps a hit right at the sample point from
      // counting as blocking.
      if (t >= 0 && t < maxDist - OcclusionTol) return true;
    }
    return false;
  }

  /// <summary>
  /// True when at least one of <paramref name="samples"/> has a clear
  /// line of sight (no occluder mesh between it and the camera).
  /// </summary>
  public static bool AnySampleVisible(
    IEnumerable<Point3d> samples,
    Point3d camLoc,
    bool isParallel,
    Vector3d parallelDir,
    IReadOnlyList<Mesh> occluders) {
    // Returns on the first clear sample; an empty sequence gives false.
    foreach (Point3d sp in samples) {
      if (!IsPointOccluded(sp, camLoc, isParallel, parallelDir, occluders)) return true;
    }
    return false;
  }

  /// <summary>
  /// Sample points for one mesh face: the face centre plus one point
  /// pulled 15% of the way from each corner toward the centre.
  /// </summary>
  public static IEnumerable<Point3d> MeshFaceSamplePoints(Mesh mesh, int faceIndex) {
    MeshFace face = mesh.Faces[faceIndex];
    Point3d center = mesh.Faces.GetFaceCenter(faceIndex);
    yield return center;
    Point3d pa = mesh.Vertices[face.A];
    Point3d pb = mesh.Vertices[face.B];
    Point3d pc = mesh.Vertices[face.C];
    // Pulling corners 15% toward the centre keeps samples off the face's own vertices and edges. A
    // triangle yields 4 samples and a quad yields 5.
    yield return pa + (center - pa) * 0.15000000000000002;
    yield return pb + (center - pb) * 0.15000000000000002;
    yield return pc + (center - pc) * 0.15000000000000002;
    if (face.IsQuad) {
      Point3d pd = mesh.Vertices[face.D];
      yield return pd + (center - pd) * 0.15000000000000002;
    }
  }

  /// <summary>
  /// A small point grid across one Brep face's (u,v) domain, only kept
  /// where the point lies on the trimmed face
  /// (<c>IsPointOnFace(u,v) != Exterior</c>).
  /// </summary>
  public static IEnumerable<Point3d> BrepFaceSamplePoints(
    BrepFace face,
    Interval domU,
    Interval domV) {
    for (int i = 0; i < BrepSamplesPerAxis; i++) {
      // (i + 0.5) / 5 gives 0.1, 0.3, 0.5, 0.7 and 0.9 of the domain, so samples never sit on a
      // domain edge.
      double u = domU.ParameterAt((i + 0.5) / BrepSamplesPerAxis);
      for (int j = 0; j < BrepSamplesPerAxis; j++) {
        double v = domV.ParameterAt((j + 0.5) / BrepSamplesPerAxis);
        // If every grid point falls in a trimmed-away region, the face yields no samples and is
        // never visible.
        if (face.IsPointOnFace(u, v) == PointFaceRelation.Exterior) continue;
        yield return face.PointAt(u, v);
      }
    }
  }

  /// <summary>
  /// Meshes that can be used as occluders for one object: the mesh
  /// itself, or (for Breps/extrusions) a fast render mesh of its Brep.
  /// </summary>
  public static IEnumerable<Rhino.Geometry.Mesh> MeshForOcclusion(GeometryBase geo, MeshingParameters meshingParams) {
    // Plain Surfaces and other geometry contribute no occluder. Extrusion is matched before Brep,
    // and a null meshing result becomes empty.
    switch (geo) {
      case Rhino.Geometry.Mesh m:
        return new[] { m };
      case Extrusion ex:
        return Rhino.Geometry.Mesh.CreateFromBrep(ex.ToBrep(), meshingParams) ?? Array.Empty<Rhino.Geometry.Mesh>();
      case Brep b:
        return Rhino.Geometry.Mesh.CreateFromBrep(b, meshingParams) ?? Array.Empty<Rhino.Geometry.Mesh>();
      default:
        return Array.Empty<Rhino.Geometry.Mesh>();
    }
  }

  /// <summary>
  /// True if <paramref name="obj"/> is a single lone face: a Surface
  /// (always one face), a one-face Mesh, or a one-face Brep.
  /// </summary>
  public static bool IsSingleFaceObject(RhinoObject obj) {
    // A null object or geometry falls to default and returns false.
    switch (obj?.Geometry) {
      case Surface _:
        return true;
      case Brep b:
        return b.Faces.Count == 1;
      case Rhino.Geometry.Mesh m:
        return m.Faces.Count == 1;
      default:
        return false;
    }
  }

  /// <summary>
  /// Scans <paramref name="candidateObjs"/> and returns the Ids of the ones
  /// that are a single lone face (one-face Mesh, one-face Brep, or Surface),
  /// backfacing from <paramref name="vp"/>'s camera, and visible from it
  /// through the meshes of the other candidates (an object never occludes
  /// itself).
  /// </summary>
  public static List<Guid> ScanBackfacingSingleFaceObjects(RhinoViewport vp, IReadOnlyList<RhinoObject> candidateObjs) {
    var hitIds = new List<Guid>();
    if (vp == null || candidateObjs.Count == 0) return hitIds;

    Point3d camLoc = vp.CameraLocation;
    bool isParallel = vp.IsParallelProjection;
    Vector3d parallelDir = vp.CameraDirection;
    // Occluders are coarse render meshes, so the occlusion result is only as exact as that
    // meshing.
    var meshingParams = Rhino.Geometry.MeshingParameters.FastRenderMesh;

    // Occluder pool: tagged with each candidate's Id, so an object is
    // never treated as occluding itself.
    var occluderPool = new List<(Guid id, Rhino.Geometry.Mesh mesh)>();
    // Meshed once for all candidates before scanning, rather than once per tested object.
    foreach (RhinoObject ro in candidateObjs) {
      foreach (Rhino.Geometry.Mesh m in MeshForOcclusion(ro.Geometry, meshingParams)) {
        occluderPool.Add((ro.Id, m));
      }
    }

    foreach (RhinoObject ro in candidateObjs) {
      Point3d faceCenter;
      Vector3d normal;
      IEnumerable<Point3d> samples;

      // Multi-face meshes and Breps fall to default and are skipped. A capped extrusion is skipped
      // too, even though Extrusion is a Surface.
      switch (ro.Geometry) {
        case Rhino.Geometry.Mesh mesh when mesh.Faces.Count == 1:
          // Face normals are computed first so index 0 is filled before it is read.
          mesh.FaceNormals.ComputeFaceNormals();
          normal = mesh.FaceNormals[0];
          faceCenter = mesh.Faces.GetFaceCenter(0);
          samples = MeshFaceSamplePoints(mesh, 0);
          break;
        case Brep brep when brep.Faces.Count == 1:
          BrepFace face = brep.Faces[0];
          Interval dom0 = face.Domain(0);
          Interval dom1 = face.Domain(1);
          // The backface test uses the single normal at the domain midpoint, so a curved face is
          // judged by that one point.
          faceCenter = face.PointAt(dom0.Mid, dom1.Mid);
          normal = face.NormalAt(dom0.Mid, dom1.Mid);
          samples = BrepFaceSamplePoints(face, dom0, dom1);
          break;
        case Surface srf when !(srf is Extrusion extr && extr.CapCount > 0):
          Interval sd0 = srf.Domain(0);
          Interval sd1 = srf.Domain(1);
          faceCenter = srf.PointAt(sd0.Mid, sd1.Mid);
          normal = srf.NormalAt(sd0.Mid, sd1.Mid);
          samples = SurfaceSamplePoints(srf, sd0, sd1);
          break;
        default:
          continue;
      }

      // The cheap normal test runs before any ray casting.
      if (!IsBackfacing(faceCenter, normal, camLoc, isParallel, parallelDir)) continue;

      // Occluders: every candidate object except this one (by Id).
      var occluders = occluderPool
        .Where(o => o.id != ro.Id)
        .Select(o => o.mesh)
        .ToList();

      if (AnySampleVisible(samples, camLoc, isParallel, parallelDir, occluders)) {
        hitIds.Add(ro.Id);
      }
    }

    return hitIds;
  }

  /// <summary>
  /// Surface version of <see cref="BrepFaceSamplePoints"/> -- same (u,v)
  /// grid, no trim check.
  /// </summary>
  private static IEnumerable<Point3d> SurfaceSamplePoints(Surface srf, Interval domU, Interval domV) {
    for (int i = 0; i < BrepSamplesPerAxis; i++) {
      double u = domU.ParameterAt((i + 0.5) / BrepSamplesPerAxis);
      for (int j = 0; j < BrepSamplesPerAxis; j++) {
        double v = domV.ParameterAt((j + 0.5) / BrepSamplesPerAxis);
        yield return srf.PointAt(u, v);
      }
    }
  }
}
