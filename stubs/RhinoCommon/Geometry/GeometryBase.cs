// Stand-in for RhinoCommon: Rhino.Geometry.GeometryBase, the base of every geometry class.
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract partial class GeometryBase : IDisposable
    {
        /// <summary>Every concrete subclass overrides the three *Core members. Each copies itself (deep copy of its own data).</summary>
        protected virtual GeometryBase DuplicateShallowCore() => throw new NotImplementedException(GetType().Name);

        /// <summary>Applies the transform to the geometry's own data.</summary>
        protected virtual bool TransformCore(Transform xform) => throw new NotImplementedException(GetType().Name);

        /// <summary>World-axis-aligned box of the geometry.</summary>
        protected virtual BoundingBox BoundingBoxCore() => throw new NotImplementedException(GetType().Name);

        public virtual ObjectType ObjectType => ObjectType.None;
        public virtual bool IsValid => true;

        public GeometryBase Duplicate() => DuplicateShallowCore();

        public bool Transform(Transform xform) => TransformCore(xform);

        public BoundingBox GetBoundingBox(bool accurate) => BoundingBoxCore();
        public BoundingBox GetBoundingBox(Transform xform)
        {
            var copy = DuplicateShallowCore();
            copy.TransformCore(xform);
            return copy.BoundingBoxCore();
        }

        public void Dispose() { }
    }
}
