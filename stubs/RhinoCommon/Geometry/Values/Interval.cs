// Stand-in for RhinoCommon: Rhino.Geometry.Interval.
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Interval : IEquatable<Interval>
    {
        double m_t0, m_t1;

        public Interval(double t0, double t1) { m_t0 = t0; m_t1 = t1; }

        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public double T0 { get => m_t0; set => m_t0 = value; }
        public double T1 { get => m_t1; set => m_t1 = value; }

        public double Min => m_t0 <= m_t1 ? m_t0 : m_t1;
        public double Max => m_t0 <= m_t1 ? m_t1 : m_t0;
        public double Mid => m_t0 == m_t1 ? m_t0 : 0.5 * (m_t0 + m_t1);
        /// <summary>T1 - T0 (negative for a decreasing interval).</summary>
        public double Length => m_t1 - m_t0;
        public bool IsValid => RhinoMath.IsValidDouble(m_t0) && RhinoMath.IsValidDouble(m_t1);
        public bool IsIncreasing => m_t0 < m_t1 && IsValid;

        /// <summary>(1-t)*T0 + t*T1.</summary>
        public double ParameterAt(double normalizedParameter) =>
            RhinoMath.IsValidDouble(normalizedParameter) ? (1.0 - normalizedParameter) * m_t0 + normalizedParameter * m_t1 : RhinoMath.UnsetValue;

        public void MakeIncreasing() { if (m_t0 > m_t1) (m_t0, m_t1) = (m_t1, m_t0); }

        public static bool operator ==(Interval a, Interval b) => a.m_t0 == b.m_t0 && a.m_t1 == b.m_t1;
        public static bool operator !=(Interval a, Interval b) => !(a == b);

        public bool Equals(Interval other) => this == other;
        public override bool Equals(object obj) => obj is Interval i && this == i;
        public override int GetHashCode() => m_t0.GetHashCode() ^ m_t1.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", m_t0, m_t1);
    }
}
