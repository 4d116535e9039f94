using Rhino.Geometry;

namespace BrabeVik;

/// <summary>
/// Perez all-weather sky model evaluated per sky patch: sky clearness and brightness select a coefficient bin,
/// each patch gets a relative gradation value, and the set is rescaled to the horizontal diffuse illuminance.
/// </summary>
public static class ZPerezSky
{
    /// <summary>
    /// The Perez sky clearness bins - each: (upper clearness bound, then four coefficient pairs (value, slope
    /// over brightness); the last pair sits in <c>Lum</c> as (A, B, C, D)).
    /// </summary>
    private static readonly (double Bound, double Bri, double BriSlope, double Cir, double CirSlope,
        double Hor, double HorSlope, (double A, double B, double C, double D) Lum)[] Bins =
    {
        (1.065, 1.3525, -0.2576, -0.2690, -1.4366, -0.7670, 0.0007, (0, -0.1150, 0, 0)),
        (1.23, -1.2219, -0.7730, 1.4148, 1.1016, -0.2054, 0.0367, (-3.9128, -1.7940, 0, 0)),
        (1.5, -1.1000, -0.2515, 0.8952, 0.0156, 0.2782, -0.1812, (-4.5000, 0, 0, 0)),
        (1.95, -0.5484, -0.6654, -0.2672, 0.7117, 0.7234, -0.6219, (-5.6812, 0, -0, 0)),
        (2.8, -0.6000, -0.3566, -2.5000, 0.2845, 0.6122, -0.7657, (-6.0000, 0, 0, 0)),
        (4.5, -1.0156, -0.3670, 1.0078, 1.4051, -0.2223, -0.7204, (-3.2500, 0, 0, 0)),
        (6.2, -1.0000, 0.0211, 0.5025, -0.5119, 0.6477, -0.9020, (-1.5540, 0, 0, 0)),
        (double.MaxValue, -1.0500, 0.0289, 0.4260, 0.3590, -0.3963, 0, (-0.2500, 0, 0, 0))
    };

    /// <summary>
    /// Perez sky clearness: ((dhiWm2 + dniWm2) / dhiWm2 + 1.041 * sunZenithRad^3) over
    /// (1 + 1.041 * sunZenithRad^3); with no diffuse irradiance (dhiWm2 &lt; 1) the clearest bin is chosen.
    /// </summary>
    public static double SkyClearness(double dniWm2, double dhiWm2, double sunZenithRad)
    {
        // Below 1 W/m2 of diffuse irradiance, MaxValue is returned, which sends Coefficients past
        // every bound to the last bin.
        if (dhiWm2 < 1)
            return double.MaxValue;
        double zenithCubed = Math.Pow(sunZenithRad, 3);
        // For example, dni 500 and dhi 100 at zenith 0 give 6, which falls in the bin bounded by
        // 6.2.
        return ((dhiWm2 + dniWm2) / dhiWm2 + 1.041d * zenithCubed) / (1 + 1.041d * zenithCubed);
    }

    /// <summary>Sky brightness: dhi / (max(cos(sun_zen), 0.02) * 1367).</summary>
    public static double SkyBrightness(double dhiWm2, double sunZenithRad)
    {
        // The floor keeps the ratio finite for a sun at or below about 88.9 degrees zenith. For
        // example, dhi 100 at 60 degrees gives about 0.146.
        double cosZenith = Math.Max(Math.Cos(sunZenithRad), 0.02);
        return dhiWm2 * (1 / cosZenith) / 1367;
    }

    /// <summary>
    /// Bin coefficients in effect at this (clearness, brightness): the first bin whose upper bound exceeds the
    /// clearness, each coefficient being value + slope * brightness.
    /// </summary>
    private static (double Bri, double Cir, double Hor, double LumA, double LumB) Coefficients(double epsilon, double delta)
    {
        foreach ((double upperBound, double bri, double briSlope, double cir, double cirSlope, double hor,
            double horSlope, (double a, double b, double c, double d) lum) in Bins)
        {
            // Bins are in ascending bound order, so a clearness exactly on a bound falls into the
            // next bin.
            if (epsilon < upperBound)
            {
                double briCoef = bri + briSlope * delta;
                double cirCoef = cir + cirSlope * delta;
                double horCoef = hor + horSlope * delta;
                double lumA = lum.a + lum.b * delta;
                double lumB = lum.c + lum.d * delta;
                return (briCoef, cirCoef, horCoef, lumA, lumB);
            }
        }

        // This is reached when no bound exceeds epsilon, for example the double.MaxValue returned
        // when dhi is below 1.
        var last = Bins[^1];
        return (last.Bri + last.BriSlope * delta, last.Cir + last.CirSlope * delta,
            last.Hor + last.HorSlope * delta, last.Lum.A + last.Lum.B * delta, last.Lum.C + last.Lum.D * delta);
    }

    /// <summary>
    /// Relative sky value at zenith angle <paramref name="theta"/> and angle to the sun <paramref name="gamma"/>:
    /// (1 + a·exp(b / cosθ)) · (1 + c·exp(d·γ) + e·cos²γ), with cosθ floored at 0.0001 and the result at 0.
    /// </summary>
    private static double Gradation(double theta, double gamma, double a, double b, double c, double d, double e)
    {
        // The floor avoids division by zero for patches at or below the horizon.
        double cosTheta = Math.Max(Math.Cos(theta), 0.0001);
        double horizonGradation = 1 + a * Math.Exp(b / cosTheta);
        double circGradation = 1 + c * Math.Exp(d * gamma) + e * Math.Cos(gamma) * Math.Cos(gamma);
        return Math.Max(horizonGradation * circGradation, 0);
    }

    /// <summary>
    /// Perez sky value for each <see cref="ZSkyPatches.Patch"/> centre: the gradation per patch, then all
    /// rescaled so the set integrates (Σ L·ω·cosθ) to <paramref name="dhiLux"/>.
    /// A step with no diffuse illuminance (<c>dhiLux</c> ≤ 0) returns all-zero.
    /// </summary>
    public static double[] PatchRadiances(double dniWm2, double dhiWm2, double dhiLux, Vector3d sunDirection)
    {
        var patches = ZSkyPatches.Patches;
        double[] L = new double[patches.Count];
        if (dhiLux <= 0)
            return L;

        // sunDirection is treated as a unit vector; the clamp only keeps Acos within its domain.
        double sunZenith = Math.Acos(Math.Clamp(sunDirection.Z, -1, 1));
        double epsilon = SkyClearness(dniWm2, dhiWm2, sunZenith);
        double delta = SkyBrightness(dhiWm2, sunZenith);
        var (briCoef, cirCoef, horCoef, lumA, lumB) = Coefficients(epsilon, delta);

        double sumWeighted = 0;
        for (int i = 0; i < patches.Count; i++)
        {
            var patch = patches[i];
            double theta = Math.Acos(Math.Clamp(patch.Direction.Z, -1, 1));
            double gamma = Vector3d.VectorAngle(patch.Direction, sunDirection);
            // The five coefficients are passed in order as a to e.
            double gradation = Gradation(theta, gamma, briCoef, cirCoef, horCoef, lumA, lumB);
            L[i] = gradation;
            // Weighting by solid angle and cos(theta) makes the sum a horizontal illuminance, the
            // same quantity dhiLux measures.
            sumWeighted += gradation * patch.SolidAngle * Math.Cos(theta);
        }

        // A near-zero sum is returned unscaled rather than divided by.
        if (sumWeighted <= 1e-9)
            return L;

        // For example, a weighted sum of 2 with dhiLux 20000 scales every patch by 10000.
        double scale = dhiLux / sumWeighted;
        for (int i = 0; i < L.Length; i++)
            L[i] *= scale;
        return L;
    }
}
