using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik;

/// <summary>
/// Flip decision for packing: compares the planar surface area at the top of a unit with the area at its bottom.
/// </summary>
public static class ZPackFlipMath
{
    /// <summary>
    /// PlanarTolerance serves both as the face planarity tolerance and as the minimum Z extent
    /// worth comparing. ZTolerance is how far from the top or bottom Z a face may sit and still
    /// count at that level.
    /// </summary>
    private const double PlanarTolerance = 1e-6;
    private const double ZTolerance = 1e-3;

    /// <summary>
    /// Collects the planar face areas of every RhinoObject in <paramref name="data"/> (each transformed by
    /// <paramref name="preTransform"/>) with their Z, then sums the area lying at the top Z level and the area
    /// lying at the bottom Z level. Returns true (flip) when the top carries more area than the bottom.
    /// </summary>
    public static bool ShouldFlip(ZObjectUnit data, Transform preTransform)
    {
        List<(double Area, double Z)> faces = new();
        foreach (RhinoObject obj in data.Objects)
            faces.AddRange(PlanarFaceAreasByZ(obj.Geometry, preTransform));
        if (faces.Count == 0)
            return false;

        double maxZ = faces.Max(f => f.Z);
        double minZ = faces.Min(f => f.Z);
        // No measurable vertical extent (flat plane / single surface): nothing to compare, no flip.
        if (maxZ - minZ < PlanarTolerance)
            return false;

        // Only horizontal planar faces reach this list. For example, a box gives equal top and
        // bottom areas, so it is not flipped.
        double upperArea = faces.Where(f => maxZ - f.Z <= ZTolerance).Sum(f => f.Area);
        double lowerArea = faces.Where(f => f.Z - minZ <= ZTolerance).Sum(f => f.Area);
        return upperArea > lowerArea;
    }

    private static IEnumerable<(double Area, double Z)> PlanarFaceAreasByZ(GeometryBase geo, Transform xform)
    {
        switch (geo)
        {
            case Brep brep:
                foreach (BrepFace face in brep.Faces)
                    if (TryGetPlanarFaceAreaZ(face, xform, out double area, out double z))
                        yield return (area, z);
                break;
            case Extrusion extrusion:
            {
                // Converting exposes the extrusion's caps as ordinary faces.
                Brep brep = extrusion.ToBrep();
                foreach (BrepFace face in brep.Faces)
                    if (TryGetPlanarFaceAreaZ(face, xform, out double area, out double z))
                        yield return (area, z);
                break;
            }
            case Mesh mesh:
                foreach ((double area, double z) in MeshPlanarFaceAreasByZ(mesh, xform))
                    yield return (area, z);
                break;
            default:
                // point/curve/text/etc - no planar surface area to compare, contribute nothing.
                break;
        }
    }

    private static bool TryGetPlanarFaceAreaZ(BrepFace face, Transform xform, out double area, out double z)
    {
        area = 0;
        z = 0;
        if (!face.TryGetPlane(out var plane, PlanarTolerance))
            return false;  // not planar (curved/blended face)
        Vector3d normal = plane.ZAxis;
        normal.Transform(xform);
        // Normalising after the transform matters because a scaling pre-transform changes the
        // normal's length.
        normal.Unitize();
        // A |Z| of at least 0.999 keeps faces within about 2.6 degrees of horizontal, whether
        // facing up or down.
        if (Math.Abs(normal.Z) < 0.999)
            return false;  // sloped/vertical face - not counted

        // The area is measured on a transformed copy, so trims and any scaling in preTransform are
        // counted and the source face is untouched.
        Brep? faceBrep = face.DuplicateFace(false);
        if (faceBrep is null)
            return false;
        faceBrep.Transform(xform);
        AreaMassProperties? amp = AreaMassProperties.Compute(faceBrep);
        faceBrep.Dispose();
        if (amp is null)
            return false;

        area = amp.Area;
        Point3d origin = plane.Origin;
        origin.Transform(xform);
        z = origin.Z;
        return true;
    }

    private static IEnumerable<(double Area, double Z)> MeshPlanarFaceAreasByZ(Mesh mesh, Transform xform)
    {
        // Only horizontal faces (normal along Z) count; each yields its own area and average vertex Z.
        Mesh xformed = mesh.DuplicateMesh();
        xformed.Transform(xform);
        xformed.FaceNormals.ComputeFaceNormals();

        for (int i = 0; i < xformed.Faces.Count; i++)
        {
            Vector3f n = xformed.FaceNormals[i];
            if (Math.Abs(n.Z) < 0.999)
                continue;  // sloped/vertical face - not counted
            MeshFace face = xformed.Faces[i];
            Point3d a = xformed.Vertices[face.A];
            Point3d b = xformed.Vertices[face.B];
            Point3d c = xformed.Vertices[face.C];
            // A quad is split along its a-c diagonal into triangles abc and acd.
            double area = 0.5 * Vector3d.CrossProduct(b - a, c - a).Length;
            if (face.IsQuad)
            {
                Point3d d = xformed.Vertices[face.D];
                area += 0.5 * Vector3d.CrossProduct(c - a, d - a).Length;
            }
            double z = (a.Z + b.Z + c.Z + (face.IsQuad ? xformed.Vertices[face.D].Z : 0)) / (face.IsQuad ? 4 : 3);
            yield return (area, z);
        }

        // This runs only once the caller enumerates to the end.
        xformed.Dispose();
    }
}
