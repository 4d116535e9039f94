// Stand-in for RhinoCommon: Rhino.DocObjects.ObjRef (a reference to a document object or a part of it) and Rhino.Geometry.ComponentIndex.
using Rhino.Geometry;

namespace Rhino.Geometry
{
    public enum ComponentIndexType
    {
        InvalidType = 0, BrepVertex = 1, BrepEdge = 2, BrepFace = 3, BrepTrim = 4, BrepLoop = 5,
        MeshVertex = 11, MeshTopologyVertex = 12, MeshTopologyEdge = 13, MeshFace = 14, MeshNgon = 15,
        InstanceDefinitionPart = 21, PolycurveSegment = 31, PointCloudPoint = 41, GroupMember = 51,
        ExtrusionBottomProfile = 61, ExtrusionTopProfile = 62, ExtrusionWallEdge = 63, ExtrusionWallSurface = 64,
        ExtrusionCapSurface = 65, ExtrusionPath = 66, SubdVertex = 71, SubdEdge = 72, SubdFace = 73,
        NoType = 268435455
    }

    /// <summary>Identifies a part (face, edge, vertex ...) of a piece of geometry.</summary>
    public struct ComponentIndex
    {
        public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
        public ComponentIndexType ComponentIndexType { get; }
        public int Index { get; }
        internal static ComponentIndex Unset => new ComponentIndex(ComponentIndexType.InvalidType, -1);
        public override string ToString() => $"{ComponentIndexType}[{Index}]";
    }
}

namespace Rhino.DocObjects
{
    /// <summary>A reference to a document object, optionally to one of its parts (GeometryComponentIndex) and to the block member picked.</summary>
    public class ObjRef : IDisposable
    {
        readonly RhinoDoc _doc;
        readonly Guid _id;
        readonly RhinoObject _obj;
        readonly Point3d _selectionPoint = Point3d.Unset;
        readonly RhinoObject _idefPart;

        public ObjRef(RhinoObject rhinoObject) { _obj = rhinoObject; _doc = rhinoObject?.Document; _id = rhinoObject?.Id ?? Guid.Empty; GeometryComponentIndex = ComponentIndex.Unset; }
        public ObjRef(RhinoDoc doc, Guid id) { _doc = doc; _id = id; _obj = doc?.Objects.FindId(id); GeometryComponentIndex = ComponentIndex.Unset; }

        /// <summary>For picking code (GetObject): a reference to a part of an object, where it was picked, and the block member under the pick.</summary>
        internal ObjRef(RhinoObject rhinoObject, ComponentIndex componentIndex, Point3d selectionPoint, RhinoObject instanceDefinitionPart) : this(rhinoObject)
        {
            GeometryComponentIndex = componentIndex;
            _selectionPoint = selectionPoint;
            _idefPart = instanceDefinitionPart;
        }

        public Guid ObjectId => _id;
        public ComponentIndex GeometryComponentIndex { get; }

        /// <summary>The live object with the referenced id (or the referenced object itself when it is not in a document).</summary>
        public RhinoObject Object() => _doc?.Objects.FindId(_id) ?? _obj;

        GeometryBase Whole() => Object()?.Geometry;

        static Rhino.Geometry.Brep AsBrep(GeometryBase g) => g switch
        {
            Rhino.Geometry.Brep b => b,
            Rhino.Geometry.Extrusion e => e.ToBrep(),
            Rhino.Geometry.Surface s => Rhino.Geometry.Brep.CreateFromSurface(s),
            _ => null,
        };

        /// <summary>The referenced part (face, edge) when one was picked, else the object's geometry.</summary>
        public GeometryBase Geometry()
        {
            switch (GeometryComponentIndex.ComponentIndexType)
            {
                case ComponentIndexType.BrepFace: return Face();
                case ComponentIndexType.BrepEdge: return Edge();
                default: return Whole();
            }
        }

        public Curve Curve() => GeometryComponentIndex.ComponentIndexType == ComponentIndexType.BrepEdge ? Edge() : Whole() as Curve;
        public Rhino.Geometry.Brep Brep() => AsBrep(Whole());

        /// <summary>The picked face, or the only face of a one-face brep or surface; null otherwise.</summary>
        public BrepFace Face()
        {
            var b = AsBrep(Whole());
            if (b == null) return null;
            if (GeometryComponentIndex.ComponentIndexType == ComponentIndexType.BrepFace)
                return GeometryComponentIndex.Index >= 0 && GeometryComponentIndex.Index < b.Faces.Count ? b.Faces[GeometryComponentIndex.Index] : null;
            return b.Faces.Count == 1 ? b.Faces[0] : null;
        }

        public BrepEdge Edge()
        {
            if (GeometryComponentIndex.ComponentIndexType != ComponentIndexType.BrepEdge) return null;
            var b = AsBrep(Whole());
            return b != null && GeometryComponentIndex.Index >= 0 && GeometryComponentIndex.Index < b.Edges.Count ? b.Edges[GeometryComponentIndex.Index] : null;
        }


        public Point3d SelectionPoint() => _selectionPoint;
        public RhinoObject InstanceDefinitionPart() => _idefPart;

        public void Dispose() { }
    }
}
