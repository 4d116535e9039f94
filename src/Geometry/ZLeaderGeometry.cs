/*
 * Computes the drawable parts of a leader arrowhead (shaft, tick slash, dot or triangle) from two
 * endpoints, an arrow size and the camera's screen axes. TryCompute fills a Shape in which only
 * the points used by its Type are set, and the others are Point3d.Unset.
 */
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik;

public static class ZLeaderGeometry
{
    // `from`/`to` are the arrow endpoints; perpendicular width is computed from
    // `arrowLen` and the camera axes.
    public readonly struct Shape
    {
        public readonly DimensionStyle.ArrowType Type;
        public readonly Point3d ShaftFrom;
        public readonly Point3d ShaftTo;
        // Tick: slash endpoints TickA and TickB. Dot: DotCenter.
        public readonly Point3d TickA;
        public readonly Point3d TickB;
        public readonly Point3d DotCenter;
        // Triangle apex+two base points.
        public readonly Point3d TriApex;
        public readonly Point3d TriB;
        public readonly Point3d TriC;

        public Shape(
            DimensionStyle.ArrowType type,
            Point3d shaftFrom, Point3d shaftTo,
            Point3d tickA, Point3d tickB,
            Point3d dotCenter,
            Point3d triApex, Point3d triB, Point3d triC)
        {
            Type = type;
            ShaftFrom = shaftFrom;
            ShaftTo = shaftTo;
            TickA = tickA;
            TickB = tickB;
            DotCenter = dotCenter;
            TriApex = triApex;
            TriB = triB;
            TriC = triC;
        }
    }

    public static bool TryCompute(
        Point3d from, Point3d to,
        double arrowLen,
        Vector3d camX, Vector3d camY,
        DimensionStyle.ArrowType type,
        out Shape shape)
    {
        shape = default;
        var dir = to - from;
        // A zero-length leader (from equal to to) cannot be unitized, so no shape is produced and
        // shape stays default.
        if (!dir.Unitize()) return false;
        var normal = Vector3d.CrossProduct(camX, camY);
        // Crossing the shaft with the view normal gives a width direction in the screen plane, so
        // the head faces the camera. When the shaft points straight along the view normal this is
        // zero, and world Z is used instead.
        var perp = Vector3d.CrossProduct(dir, normal);
        if (perp.IsZero) perp = Vector3d.CrossProduct(dir, Vector3d.ZAxis);
        perp.Unitize();

        if (type == DimensionStyle.ArrowType.Tick)
        {
            // Fixed-length slash across the shaft, perpendicular to it.
            shape = new Shape(type, from, to,
                tickA: to - perp * (arrowLen * 0.5),
                tickB: to + perp * (arrowLen * 0.5),
                dotCenter: Point3d.Unset,
                triApex: Point3d.Unset, triB: Point3d.Unset, triC: Point3d.Unset);
            return true;
        }
        if (type == DimensionStyle.ArrowType.Dot)
        {
            shape = new Shape(type, from, to,
                tickA: Point3d.Unset, tickB: Point3d.Unset,
                dotCenter: to,
                triApex: Point3d.Unset, triB: Point3d.Unset, triC: Point3d.Unset);
            return true;
        }
        // Any other type gets a triangle: the shaft stops at base b, arrowLen back from the tip,
        // and the base spans arrowLen/2. With arrowLen 4, b is 4 units behind to, and triB and
        // triC sit 1 unit to either side.
        var half = arrowLen * 0.25;
        var b = to - dir * arrowLen;
        shape = new Shape(type, from, b,
            tickA: Point3d.Unset, tickB: Point3d.Unset,
            dotCenter: Point3d.Unset,
            triApex: to, triB: b + perp * half, triC: b - perp * half);
        return true;
    }
}
