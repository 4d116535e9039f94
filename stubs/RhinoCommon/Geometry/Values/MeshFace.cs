// Stand-in for RhinoCommon: Rhino.Geometry.MeshFace (vertex indices; a triangle repeats C as D).
namespace Rhino.Geometry
{
    public partial struct MeshFace : IEquatable<MeshFace>
    {
        int m_a, m_b, m_c, m_d;

        public MeshFace(int a, int b, int c) { m_a = a; m_b = b; m_c = c; m_d = c; }
        public MeshFace(int a, int b, int c, int d) { m_a = a; m_b = b; m_c = c; m_d = d; }

        public static MeshFace Unset => new MeshFace(-1, -1, -1, -1);

        public int A { get => m_a; set => m_a = value; }
        public int B { get => m_b; set => m_b = value; }
        public int C { get => m_c; set => m_c = value; }
        public int D { get => m_d; set => m_d = value; }

        public int this[int index]
        {
            get => index switch { 0 => m_a, 1 => m_b, 2 => m_c, 3 => m_d, _ => throw new IndexOutOfRangeException() };
            set { switch (index) { case 0: m_a = value; break; case 1: m_b = value; break; case 2: m_c = value; break; case 3: m_d = value; break; default: throw new IndexOutOfRangeException(); } }
        }

        public bool IsTriangle => m_c == m_d;
        public bool IsQuad => m_c != m_d;

        /// <summary>Non-negative, distinct indices (a triangle's C may repeat as D).</summary>
        public bool IsValid() =>
            m_a >= 0 && m_b >= 0 && m_c >= 0 && m_d >= 0 &&
            m_a != m_b && m_b != m_c && m_c != m_a && (m_c == m_d || (m_d != m_a && m_d != m_b));

        public bool IsValid(int vertexCount) =>
            IsValid() && m_a < vertexCount && m_b < vertexCount && m_c < vertexCount && m_d < vertexCount;

        /// <summary>Reverses the orientation: (A,B,C,D) becomes (A,D,C,B), a triangle (A,C,B).</summary>
        public MeshFace Flip() => IsTriangle ? new MeshFace(m_a, m_c, m_b) : new MeshFace(m_a, m_d, m_c, m_b);

        public static bool operator ==(MeshFace x, MeshFace y) => x.m_a == y.m_a && x.m_b == y.m_b && x.m_c == y.m_c && x.m_d == y.m_d;
        public static bool operator !=(MeshFace x, MeshFace y) => !(x == y);
        public bool Equals(MeshFace other) => this == other;
        public override bool Equals(object obj) => obj is MeshFace f && this == f;
        public override int GetHashCode() => HashCode.Combine(m_a, m_b, m_c, m_d);
        public override string ToString() => IsQuad ? $"Q({m_a}, {m_b}, {m_c}, {m_d})" : $"T({m_a}, {m_b}, {m_c})";
    }
}
