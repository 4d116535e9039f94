/*
 * Builds the sky patch list once, at type load, for the default multiplication factor. Generate
 * splits each base band below 84° altitude into mf sub-bands, each with mf times the base column
 * count, then appends one cap above 84°. Every patch stores its unit centre direction and its
 * solid angle.
 */
using System;
using Rhino;
using Rhino.Geometry;

namespace BrabeVik;

/// <summary>
/// Tregenza-style sky subdivision refined by a multiplication factor: bands of patches
/// over the upper hemisphere plus one zenith cap. Each patch carries its centre
/// direction and solid angle in steradians.
/// </summary>
public static class ZSkyPatches
{
    public readonly struct Patch
    {
        public readonly Vector3d Direction;
        public readonly double SolidAngle;

        public Patch(Vector3d direction, double solidAngle)
        {
            Direction = direction;
            SolidAngle = solidAngle;
        }
    }

    /// <summary>
    /// Column counts of the seven base bands, lowest first; 84° is shared evenly among them, so
    /// each base band spans 12°.
    /// </summary>
    static readonly int[] BandCountsMF1 = { 30, 30, 24, 24, 18, 12, 6 };

    public const int DefaultMF = 4;

    static System.Collections.Generic.List<Patch> Generate(int mf)
    {
        var patches = new System.Collections.Generic.List<Patch>();
        // At mf = 4 this gives 28 bands of 3° each. band / mf below maps each sub-band to its base
        // band, so bands 0–3 each get 30 × 4 = 120 columns, for 2304 band patches plus the cap.
        int bands = BandCountsMF1.Length * mf;
        double altWidth = RhinoMath.ToRadians(84.0 / bands);

        for (int band = 0; band < bands; band++)
        {
            double alt0 = band * altWidth;
            double alt1 = alt0 + altWidth;
            double altMid = (alt0 + alt1) / 2.0;

            int colsMF1 = BandCountsMF1[band / mf];
            int cols = colsMF1 * mf;

            // Area of the spherical zone between the two altitudes, split evenly over the band's
            // columns.
            double solidPerPatch = (2 * Math.PI * (Math.Sin(alt1) - Math.Sin(alt0))) / cols;

            for (int col = 0; col < cols; col++)
            {
                double azi = ((col + 0.5) / cols) * 2.0 * Math.PI;
                var dir = new Vector3d(
                    Math.Cos(altMid) * Math.Cos(azi),
                    Math.Cos(altMid) * Math.Sin(azi),
                    Math.Sin(altMid));
                patches.Add(new Patch(dir, solidPerPatch));
            }
        }

        double zenithAlt = RhinoMath.ToRadians(84.0);
        double zenithSolid = 2 * Math.PI * (Math.Sin(Math.PI / 2.0) - Math.Sin(zenithAlt));
        patches.Add(new Patch(Vector3d.ZAxis, zenithSolid));

        return patches;
    }


    public static System.Collections.Generic.IReadOnlyList<Patch> Patches { get; } = Generate(DefaultMF);
}
