/*
 * Computes the signed horizontal angle, in radians, between the combined facing direction of a
 * ZObjectUnit's objects and the direction from its PivotCenter to a camera. Each object's normals
 * are summed by geometry type, flattened to XY and compared to the flattened view direction
 * through Atan2.
 */
using System;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik;

public static class ZFaceCameraMath
{
    /// <summary>
    /// Returns 0 when the summed normal or the view direction has no horizontal part; the
    /// difference is not wrapped, so it lies in (-2π, 2π), e.g. normal +X, camera +Y gives π/2.
    /// </summary>
    public static double ComputeFaceAngle(ZObjectUnit data, Point3d camLoc)
    {
        Vector3d normalSum = Vector3d.Zero;

        foreach (RhinoObject obj in data.Objects)
        {
            normalSum += AverageNormal(obj.Geometry);
        }

        var normalXY = new Vector3d(normalSum.X, normalSum.Y, 0);
        if (!normalXY.Unitize()) return 0;

        var viewDirXY = new Vector3d(
            camLoc.X - data.PivotCenter.X,
            camLoc.Y - data.PivotCenter.Y,
            0);
        if (!viewDirXY.Unitize()) return 0;

        double normalAngle = Math.Atan2(normalXY.Y, normalXY.X);
        double viewAngle = Math.Atan2(viewDirXY.Y, viewDirXY.X);

        return viewAngle - normalAngle;
    }


    /// <summary>
    /// Sums are not divided, which is fine because only the unitized direction is used; unsupported
    /// types add zero.
    /// </summary>
    private static Vector3d AverageNormal(GeometryBase geo)
    {
        switch (geo)
        {
            case Mesh mesh:
                return AverageMeshNormal(mesh);

            case Brep brep:
                return AverageBrepNormal(brep);

            // Extrusion derives from Surface, so this case must stay above the Surface case.
            case Extrusion extr:
                return AverageBrepNormal(extr.ToBrep());

            case Surface srf:
                var uDom = srf.Domain(0);
                var vDom = srf.Domain(1);
                Vector3d srfNormal = srf.NormalAt(uDom.Mid, vDom.Mid);
                return srfNormal.IsValid ? srfNormal : Vector3d.Zero;

            default:
                return Vector3d.Zero;
        }
    }

    private static Vector3d AverageMeshNormal(Mesh mesh)
    {
        // Recomputes the mesh's own face normals so the sum matches its current faces.
        mesh.FaceNormals.ComputeFaceNormals();

        Vector3d sum = Vector3d.Zero;
        for (int i = 0; i < mesh.FaceNormals.Count; i++)
        {
            sum += mesh.FaceNormals[i];
        }
        return sum;
    }

    private static Vector3d AverageBrepNormal(Brep brep)
    {
        Vector3d sum = Vector3d.Zero;

        foreach (BrepFace face in brep.Faces)
        {
            Interval uDom = face.Domain(0);
            Interval vDom = face.Domain(1);

            // One sample per face at its domain midpoint, so faces count equally regardless of
            // area.
            Vector3d n = face.NormalAt(uDom.Mid, vDom.Mid);
            if (n.IsValid) sum += n;
        }

        return sum;
    }

}
