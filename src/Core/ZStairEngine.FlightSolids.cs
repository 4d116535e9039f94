using Rhino.Geometry;

namespace BrabeVik;

/// <summary>Flight solids (monolithic and ramp) for ZStairEngine.</summary>
public static partial class ZStairEngine
{
    /// <summary>
    /// Builds one monolithic flight as a stepped profile extruded w along side. When landed is set,
    /// it also adds a wedge to the landing slab. r is the riser height and going is the tread run.
    /// </summary>
    private static void AddMonoFlight(List<Brep> sink, Point3d start, Vector3d dir, Vector3d side,
                                      double w, double zEnter, double r, int treads,
                                      double going, double slabThk, bool sitsOnLanding,
                                      bool landed, bool finalRiser,
                                      double riserShift, double tol)
    {
        // Nothing is built for an empty flight. The guard also keeps r off zero, because r divides
        // the soffit point below.
        if (treads <= 0 || r <= 0 || going <= 0) { return; }
        double runLen = treads * going;
        // For example, 3 treads, r 0.18, zEnter 0 and slabThk 0.2 give zExit 0.54 and zPlateBot
        // 0.34.
        double zExit = zEnter + treads * r;
        double zPlateBot = zExit - slabThk;
        // Stepped closed profile (run, height): treads up, then down the soffit back to the start.
        // riserShift > 0 leans each riser by that run offset.
        var pl = new List<(double run, double z)> { (0, zEnter) };
        double hh = zEnter;
        for (int j = 0; j < treads; j++)
        {
            double hPrev = hh; hh += r; double h0 = j * going;
            // A leaned riser starts riserShift forward at the previous height and meets the tread
            // nose at h0.
            if (riserShift > tol) { pl.Add((h0 + riserShift, hPrev)); }
            pl.Add((h0, hh)); pl.Add(((j + 1) * going, hh));
        }
        // The extra rise above the last tread at the end of the run.
        if (finalRiser) { pl.Add((runLen, hh + r)); }
        pl.Add((runLen, zPlateBot));
        // On a landing, the soffit drops straight down. Otherwise it meets zEnter at
        // slabThk·going/r, which keeps it parallel to the pitch. For example, 0.2·0.28/0.18 ≈
        // 0.31, capped at the run length.
        if (sitsOnLanding) { pl.Add((0, zEnter - slabThk)); }
        else { pl.Add((Math.Min(runLen, slabThk * going / r), zEnter)); }
        ExtrudeMono(sink, start, dir, side, w, pl, tol);
        if (landed)
        {
            // Wedge joining the flight soffit to the landing slab.
            var wedge = new List<(double run, double z)>
            {
                (runLen, zPlateBot), (runLen, zPlateBot + r), (runLen + going, zPlateBot + r),
            };
            // The wedge profile is a triangle: up one rise at the run end, then one going forward.
            ExtrudeMono(sink, start, dir, side, w, wedge, tol);
        }
    }

    /// <summary> [RAMP 坡道] 单块封闭直梯形柱: plan (0,z) → (run,topZ) → (run,topZ−t) → (0,z−t). 上缘 = 临空面坡面.</summary>
    private static void AddRampFlight(List<Brep> sink, Point3d start, Vector3d dir, Vector3d side,
                                      double w, double zEnter, double r, int treads,
                                      double going, double slabThk, double tol)
    {
        if (treads <= 0 || r <= 0 || going <= 0) { return; }
        double runLen = treads * going;
        // The slope climbs treads+1 risers over treads goings. For example, 3 treads at 0.18 reach
        // 0.72 over the run.
        double topZ = zEnter + (treads + 1) * r;
        var pl = new List<(double run, double z)>
        {
            (0, zEnter), (runLen, topZ), (runLen, topZ - slabThk), (0, zEnter - slabThk),
        };
        ExtrudeMono(sink, start, dir, side, w, pl, tol);
    }

    /// <summary> Closed (run, height) profile in the plane of dir and world Z → extruded by w along side; capped surface extrusion if Extrude fails.</summary>
    private static void ExtrudeMono(List<Brep> sink, Point3d start, Vector3d dir, Vector3d side,
                                    double w, List<(double run, double z)> profile, double tol)
    {
        var up = Vector3d.ZAxis;
        var pts = profile.Select(p => start + dir * p.run + up * p.z).ToList();
        // The ring is closed only when the last point is not already within tol of the first.
        if (pts[pts.Count - 1].DistanceTo(pts[0]) > tol) { pts.Add(pts[0]); }
        // A profile that still isn't closed adds nothing to sink.
        var pl = new Polyline(pts); if (!pl.IsClosed)
        { return; }
        var crv = pl.ToPolylineCurve();
        Brep bk = null;
        // Extrusion goes along the curve plane normal; flip the height so it always runs toward side.
        if (crv.TryGetPlane(out var ringPl))
        {
            double hSign = ringPl.Normal * side >= 0 ? w : -w;
            bk = Extrusion.Create(crv, hSign, true)?.ToBrep();
        }
        // If the plane or the Extrusion fails, a capped surface extrusion is used instead. When
        // both fail, nothing is added.
        if (bk == null) { var sf = Surface.CreateExtrusion(crv, side * w)?.ToBrep()?.CapPlanarHoles(tol); if (sf != null) { bk = sf; } }
        if (bk != null) { sink.Add(bk); }
    }
}
