// Stand-in for RhinoCommon: Rhino.Geometry.InstanceReferenceGeometry (the geometry of a block instance).
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    /// <summary>A reference to a block definition placed by a transform. The box of the definition's geometry is kept so the instance knows its extent.</summary>
    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
        {
            ParentIdefId = instanceDefinitionId;
            Xform = transform;
        }

        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }

        /// <summary>Definition-space box of the definition's geometry (set by the document).</summary>
        internal BoundingBox DefinitionBox { get; set; } = BoundingBox.Empty;

        public override ObjectType ObjectType => ObjectType.InstanceReference;
        public override bool IsValid => ParentIdefId != Guid.Empty && Xform.IsValid;

        protected override GeometryBase DuplicateShallowCore() => new InstanceReferenceGeometry(ParentIdefId, Xform) { DefinitionBox = DefinitionBox };
        protected override bool TransformCore(Transform xform) { Xform = xform * Xform; return true; }
        protected override BoundingBox BoundingBoxCore()
        {
            if (!DefinitionBox.IsValid) return BoundingBox.Empty;
            return new BoundingBox(DefinitionBox.GetCorners().Select(c => Xform * c));
        }
    }
}
