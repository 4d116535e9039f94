/*
 * Data holders for a stair layout in Rhino geometry: flights with a start point, direction vectors
 * and tread count, landings as corner points, and a plan that gathers both lists with warnings and
 * sizing values.
 */
using Rhino.Geometry;

namespace BrabeVik;

public class StairFlight
{
    public Point3d Start;
    public Vector3d Dir;
    public Vector3d Side;
    public int Treads;
    public double Riser;
    /// <summary>
    /// Riser is not set here, so it stays 0 until a caller assigns it.
    /// </summary>
    public StairFlight(Point3d s, Vector3d d, Vector3d side, int t)
    {
        Start = s;
        Dir = d;
        Side = side;
        Treads = t;
    }
}

public class StairLanding
{
    public Point3d[] Corners;
    public int After;
    public StairLanding(Point3d[] c, int after)
    {
        Corners = c;
        After = after;
    }
}

public class StairPlan
{
    /// <summary>
    /// These lists start empty rather than null, so callers can add to them at once.
    /// </summary>
    public System.Collections.Generic.List<StairFlight> Flights = new();
    public System.Collections.Generic.List<StairLanding> Landings = new();
    public System.Collections.Generic.List<ZWarning> Warnings = new();
    public double Width;
    public int N;
    public double R;
    public bool Fits;
    public Point3d[] SuggestCorners;
    public double NeedU, NeedV, RegionU, RegionV;
    /// <summary>
    /// Defaults to the world XY plane until a caller assigns another frame.
    /// </summary>
    public Plane Frame = Plane.WorldXY;
    public int MaxRisersPerFlight = int.MaxValue;
    public int Floors = 1;
    public double ZDatum;
    public bool RiserVaries;
}
