/*
 * Wraps one or more Rhino objects as a single unit with a combined bounding box, pivot points and
 * base planes taken from that box, and an optional preview mesh. The constructor unions each
 * object's bounding box. Unless any object is a block instance, it also appends a mesh built from
 * each mesh, Brep or extrusion geometry. CurrentXform and IsHit are settable state held for
 * callers. The unit owns ProxyMesh and releases it on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    public class ZObjectUnit : IDisposable
    {
        public IReadOnlyList<RhinoObject> Objects { get; }
        public IReadOnlyList<Guid> Ids { get; }
        public BoundingBox BBox { get; }
        public bool IsBlock { get; }
        /// <summary>
        /// The pivots use the box centre in X and Y; a box from (0,0,2) to (4,6,10) gives bottom
        /// (2,3,2), centre (2,3,6) and top (2,3,10).
        /// </summary>
        public Point3d PivotBottom => new Point3d(BBox.Center.X, BBox.Center.Y, BBox.Min.Z);
        public Point3d PivotCenter => BBox.Center;
        public Point3d PivotTop => new Point3d(BBox.Center.X, BBox.Center.Y, BBox.Max.Z);
        public Plane BasePlaneBottom => new Plane(PivotBottom, Vector3d.ZAxis);
        public Plane BasePlaneCenter => new Plane(PivotCenter, Vector3d.ZAxis);
        public Mesh ProxyMesh { get; }
        public Transform CurrentXform { get; set; } = Transform.Identity;
        public bool IsHit { get; set; }

        public ZObjectUnit(IEnumerable<RhinoObject> objs)
        {
            var objList = objs.ToList();
            Objects = objList;
            Ids = objList.Select(o => o.Id).ToList();
            // One instance object anywhere in the list marks the whole unit as a block, which
            // turns off proxy meshing for every member.
            IsBlock = objList.Any(o => o is InstanceObject);

            var combinedBBox = BoundingBox.Empty;
            var combinedMesh = new Mesh();
            foreach (var obj in objList)
            {
                // The union starts from an empty box, so the first object sets the extent; with no
                // objects BBox stays empty.
                combinedBBox.Union(obj.Geometry.GetBoundingBox(true));
                if (!IsBlock)
                {
                    if (obj.Geometry is Mesh m)
                        combinedMesh.Append(m);
                    else if (obj.Geometry is Brep b)
                        combinedMesh.Append(Mesh.CreateFromBrep(b, MeshingParameters.FastRenderMesh) ?? Array.Empty<Mesh>());
                    else if (obj.Geometry is Extrusion ext)
                    {
                        // The extrusion's own mesh of any type is used first; otherwise it is
                        // converted to a Brep and only the first fast render mesh is kept.
                        var extMesh = ext.GetMesh(MeshType.Any) ??
                                      Mesh.CreateFromBrep(ext.ToBrep(), MeshingParameters.FastRenderMesh)?.FirstOrDefault();
                        if (extMesh != null) combinedMesh.Append(extMesh);
                    }
                }
            }
            BBox = combinedBBox;
            // Units made only of curves, points or other unmeshed geometry end up with a null
            // ProxyMesh.
            ProxyMesh = (!IsBlock && combinedMesh.Vertices.Count > 0) ? combinedMesh : null;
            if (IsBlock) combinedMesh.Dispose();
        }

        public ZObjectUnit(RhinoObject obj) : this(new[] { obj }) { }

        public void Dispose() => ProxyMesh?.Dispose();
    }
}
