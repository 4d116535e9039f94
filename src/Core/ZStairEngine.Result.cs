/*
 * Holds everything Build returns: riser count and height, flight and build counts, fit and code
 * flags, solids by role, rail and stringer guide curves, and warnings.
 */
using Rhino.Geometry;

namespace BrabeVik;

/// <summary>Build result of ZStairEngine.</summary>
public static partial class ZStairEngine
{
    /// <summary> Output container.</summary>
    public class Result
    {
        public int N; public double R; public double GoingActual;
        public int Flights, TreadsBuilt, LandingsBuilt;
        public bool Fits; public double TotalRise;
        public bool RiserVaries;
        /// <summary>
        /// Stays at int.MaxValue unless Build copies the layout's limit.
        /// </summary>
        public int MaxRisersPerFlight = int.MaxValue;
        public int Floors = 1;

        public Point3d[] SuggestCorners;   // Eight corners of the built stair's box in the layout frame.

        public List<Brep> Treads = new(), Risers = new(), Nosings = new(), Landings = new(), Stringers = new();
        public List<Curve> Rails = new(), StringerBoundaries = new();
        public List<Brep> StringerTopFaces = new();
        public List<Curve> StringerMidlines = new();
        public List<Curve> StringerMidlineProjected = new();
        public List<ZWarning> Warnings = new();
        /// <summary>
        /// All spans only the five solid lists; Build moves the curve lists and StringerTopFaces on
        /// their own.
        /// </summary>
        public IEnumerable<Brep> All => Treads.Concat(Risers).Concat(Nosings).Concat(Landings).Concat(Stringers);
    }
}
