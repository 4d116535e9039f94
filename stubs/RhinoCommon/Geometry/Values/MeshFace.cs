// Stand-in for RhinoCommon: Rhino.Geometry.MeshFace (vertex indices; a triangle repeats C as D).
namespace Rhino.Geometry
{
    public struct MeshFace : IEquatable<MeshFace>
    {
        int m_a, m_b, m_c, m_d;

        public MeshFace(int a, int b, int c) { m_a = a; m_b = b; m_c = c; m_d = c; }
        public MeshFace(int a, int b, int c, int d) { m_a = a; m_b = b; m_c = c; m_d = d; }

        public int A { get => m_a; set => m_a = value; }
        public int B { get => m_b; set => m_b = value; }
        public int C { get => m_c; set => m_c = value; }
        public int D { get => m_d; set => m_d = value; }

        public bool IsQuad => m_c != m_d;

        public static bool operator ==(MeshFace x, MeshFace y) => x.m_a == y.m_a && x.m_b == y.m_b && x.m_c == y.m_c && x.m_d == y.m_d;
        public static bool operator !=(MeshFace x, MeshFace y) => !(x == y);
        public bool Equals(MeshFace other) => this == other;
        public override bool Equals(object obj) => obj is MeshFace f && this == f;
        public override int GetHashCode() => HashCode.Combine(m_a, m_b, m_c, m_d);
        public override string ToString() => IsQuad ? $"Q({m_a}, {m_b}, {m_c}, {m_d})" : $"T({m_a}, {m_b}, {m_c})";
    }
}
