/*
 * Sorts the objects of a Rhino document into a fixed set of inspector categories and tallies them.
 * Classify puts one object into at most one category by testing the object type first and then the
 * geometry type. Scan walks the visible, unlocked, non-deleted objects, including lights and
 * reference objects, and can be limited to an id set. It records each classified object in a fresh
 * ScanResult and also records, under Groups, any object that belongs to a group. ScanResult
 * creates an entry for every type in Order, and the static arrays and DisplayName arrange and
 * label those types for display.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>
    /// Groups and BadGeometry are not shapes: Groups tallies objects that belong to any group, and
    /// BadGeometry takes any object whose geometry fails IsValid before its shape is looked at.
    /// </summary>
    public enum ZInspectorType
    {
        Points, OpenCurves, ClosedCurves, OpenSurfaces, OpenPolysurfaces, ClosedPolysurfaces,
        OpenExtrusions, ClosedExtrusions, OpenMeshes, ClosedMeshes, OpenSubD, ClosedSubD,
        Blocks, Annotations, Hatches, ClippingPlanes, Lights, Groups, BadGeometry,
    }

    // Classifies document objects into inspector types and counts them per type.
    public static class ZInspectorEngine
    {
        // The aggregate leaf types.
        public static readonly ZInspectorType[] Order = new[]
        {
            ZInspectorType.Points,           ZInspectorType.OpenCurves,
            ZInspectorType.ClosedCurves,     ZInspectorType.OpenSurfaces,
            ZInspectorType.OpenPolysurfaces, ZInspectorType.ClosedPolysurfaces,
            ZInspectorType.OpenExtrusions,   ZInspectorType.ClosedExtrusions,
            ZInspectorType.OpenMeshes,       ZInspectorType.ClosedMeshes,
            ZInspectorType.OpenSubD,         ZInspectorType.ClosedSubD,
            ZInspectorType.Blocks,           ZInspectorType.Annotations,
            ZInspectorType.Hatches,          ZInspectorType.ClippingPlanes,
            ZInspectorType.Lights,           ZInspectorType.Groups,
            ZInspectorType.BadGeometry,
        };

        /// <summary>
        /// Together with ClosedGeometryTypes and NonGeometryTypes, this covers every type except
        /// Points, Groups and BadGeometry.
        /// </summary>
        public static readonly ZInspectorType[] OpenGeometryTypes = new[]
        {
            ZInspectorType.OpenCurves,           ZInspectorType.OpenSurfaces,
            ZInspectorType.OpenPolysurfaces,     ZInspectorType.OpenExtrusions,
            ZInspectorType.OpenSubD,             ZInspectorType.OpenMeshes,
        };

        /// <summary>
        /// Blocks is listed with the closed solid kinds.
        /// </summary>
        public static readonly ZInspectorType[] ClosedGeometryTypes = new[]
        {
            ZInspectorType.ClosedCurves,         ZInspectorType.ClosedPolysurfaces,
            ZInspectorType.ClosedExtrusions,     ZInspectorType.ClosedMeshes,
            ZInspectorType.ClosedSubD,           ZInspectorType.Blocks,
        };

        public static readonly ZInspectorType[] NonGeometryTypes = new[]
        {
            ZInspectorType.Annotations, ZInspectorType.Hatches,
            ZInspectorType.ClippingPlanes, ZInspectorType.Lights,
        };

        // Type groupings used by the panel's columns.
        public static readonly ZInspectorType[] CurveTypes = new[]
        {
            ZInspectorType.OpenCurves, ZInspectorType.ClosedCurves,
        };

        /// <summary>
        /// There is no closed-surface category, because Classify counts every bare Surface as open,
        /// so only polysurfaces and extrusions have closed entries here.
        /// </summary>
        public static readonly ZInspectorType[] SurfaceTypes = new[]
        {
            ZInspectorType.OpenSurfaces, ZInspectorType.OpenPolysurfaces,
            ZInspectorType.ClosedPolysurfaces, ZInspectorType.OpenExtrusions,
            ZInspectorType.ClosedExtrusions,
        };

        public static readonly ZInspectorType[] MeshTypes = new[]
        {
            ZInspectorType.OpenMeshes, ZInspectorType.ClosedMeshes,
        };

        /// <summary>
        /// The three ItemColumn arrays split all 19 entries of Order with none repeated: 7 here, 8
        /// in the next and 4 in the last.
        /// </summary>
        public static readonly ZInspectorType[] ItemColumnCrvSrf = new[]
        {
            ZInspectorType.OpenCurves, ZInspectorType.ClosedCurves,
            ZInspectorType.OpenSurfaces, ZInspectorType.OpenPolysurfaces, ZInspectorType.ClosedPolysurfaces,
            ZInspectorType.OpenExtrusions, ZInspectorType.ClosedExtrusions,
        };

        public static readonly ZInspectorType[] ItemColumnMeshSubDOther = new[]
        {
            ZInspectorType.OpenMeshes, ZInspectorType.ClosedMeshes,
            ZInspectorType.OpenSubD, ZInspectorType.ClosedSubD,
            ZInspectorType.Points, ZInspectorType.Blocks, ZInspectorType.Groups, ZInspectorType.BadGeometry,
        };

        public static readonly ZInspectorType[] ItemColumnOthers = new[]
        {
            ZInspectorType.Annotations, ZInspectorType.Hatches,
            ZInspectorType.ClippingPlanes, ZInspectorType.Lights,
        };

        /// <summary>
        /// Holds one scan's outcome as, for each type, a tally and the matching object ids.
        /// </summary>
        public sealed class ScanResult
        {
            // Per-type member object ids, in enumeration order.
            public readonly Dictionary<ZInspectorType, List<System.Guid>> Ids =
                new Dictionary<ZInspectorType, List<System.Guid>>();

            /// <summary>
            /// Add keeps Counts[type] equal to Ids[type].Count.
            /// </summary>
            public readonly Dictionary<ZInspectorType, int> Counts =
                new Dictionary<ZInspectorType, int>();

            public ScanResult()
            {
                // Every type is seeded with zero and an empty list, so Count, ObjectIds and Add
                // never meet a missing key for any declared enum value.
                foreach (var type in Order)
                {
                    Counts[type] = 0;
                    Ids[type] = new List<System.Guid>();
                }
            }

            public int Count(ZInspectorType type)
            {
                return Counts[type];
            }

            public IReadOnlyList<System.Guid> ObjectIds(ZInspectorType type)
            {
                // Returns the stored list itself under a read-only interface, so it reflects any
                // later Add on this result.
                return Ids[type];
            }

            /// <summary>
            /// Duplicates are not checked here; Scan adds a given id at most once per type.
            /// </summary>
            public void Add(ZInspectorType type, System.Guid id)
            {
                Counts[type]++;
                Ids[type].Add(id);
            }
        }

        // Human-readable label for a type.
        public static string DisplayName(ZInspectorType t)
        {
            // The default branch only handles values outside the named cases, such as a cast
            // integer, and returns their ToString text.
            switch (t)
            {
                case ZInspectorType.Points: return "Point";
                case ZInspectorType.OpenCurves: return "Open Crv";
                case ZInspectorType.ClosedCurves: return "Closed Crv";
                case ZInspectorType.OpenSurfaces: return "Open Srf";
                case ZInspectorType.OpenPolysurfaces: return "Open Polysrf";
                case ZInspectorType.ClosedPolysurfaces: return "Closed Polysrf";
                case ZInspectorType.OpenExtrusions: return "Open Extrusion";
                case ZInspectorType.ClosedExtrusions: return "Closed Extrusion";
                case ZInspectorType.OpenMeshes: return "Open Mesh";
                case ZInspectorType.ClosedMeshes: return "Closed Mesh";
                case ZInspectorType.OpenSubD: return "Open SubD";
                case ZInspectorType.ClosedSubD: return "Closed SubD";
                case ZInspectorType.Blocks: return "Block";
                case ZInspectorType.Annotations: return "Annotation";
                case ZInspectorType.Hatches: return "Hatch";
                case ZInspectorType.ClippingPlanes: return "Clipping Plane";
                case ZInspectorType.Lights: return "Light";
                case ZInspectorType.Groups: return "Group";
                case ZInspectorType.BadGeometry: return "Bad Geometry";
                default: return t.ToString();
            }
        }

        // Null for an object matching no type; Groups are counted separately by Scan().
        public static ZInspectorType? Classify(RhinoObject obj)
        {
            // The checks run in a fixed order: lights, missing geometry, point clouds, validity,
            // object type, then geometry type. The first match wins.
            if (obj == null) return null;

            // Lights are checked before the geometry null check.
            if (obj.ObjectType == ObjectType.Light) return ZInspectorType.Lights;

            var g = obj.Geometry;
            if (g == null) return null;

            // Point clouds are not counted.
            if (obj.ObjectType == ObjectType.PointSet) return null;

            // Validity is tested before shape, so an invalid curve, extrusion or block reference
            // is counted as BadGeometry instead of its own kind.
            if (!g.IsValid) return ZInspectorType.BadGeometry;

            switch (obj.ObjectType)
            {
                case ObjectType.Point:
                    return ZInspectorType.Points;
                case ObjectType.Extrusion:
                    var ext = g as Extrusion;
                    // An extrusion is closed only if IsSolid is true; if the cast fails it is
                    // counted as open.
                    return (ext != null && ext.IsSolid) ? ZInspectorType.ClosedExtrusions : ZInspectorType.OpenExtrusions;
                case ObjectType.ClipPlane:
                    return ZInspectorType.ClippingPlanes;
                case ObjectType.InstanceReference:
                    return ZInspectorType.Blocks;
                case ObjectType.Annotation:
                    return ZInspectorType.Annotations;
                case ObjectType.Hatch:
                    return ZInspectorType.Hatches;
                default: break;
            }

            // Object kinds not handled by the switch reach these geometry-type tests.
            if (g is Curve c)
                return c.IsClosed ? ZInspectorType.ClosedCurves : ZInspectorType.OpenCurves;

            if (g is Mesh m)
                return m.IsClosed ? ZInspectorType.ClosedMeshes : ZInspectorType.OpenMeshes;

            if (g is SubD sd)
                return sd.IsSolid ? ZInspectorType.ClosedSubD : ZInspectorType.OpenSubD;

            // This test runs before the Brep test, and a bare Surface is always counted open, even
            // if it wraps around.
            if (g is Surface) return ZInspectorType.OpenSurfaces;

            if (g is Brep b)
            {
                if (b.IsSolid) return ZInspectorType.ClosedPolysurfaces;
                // A non-solid Brep with one face is grouped with open surfaces; for example, a box
                // with one face removed has 5 faces and becomes OpenPolysurfaces.
                return b.Faces.Count > 1 ? ZInspectorType.OpenPolysurfaces : ZInspectorType.OpenSurfaces;
            }

            // Any other geometry gets no category, but Scan can still count it under Groups.
            return null;
        }

        public static ScanResult Scan(RhinoDoc doc)
        {
            return Scan(doc, null);
        }

        // restrictTo, when given, limits the scan to those object ids.
        public static ScanResult Scan(RhinoDoc doc, IReadOnlyCollection<System.Guid> restrictTo)
        {
            var result = new ScanResult();
            // A null document yields a result with every count at zero.
            if (doc == null) return result;

            // Hidden, locked and deleted objects and grips are skipped, while lights and reference
            // objects are included.
            var settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = false,
                HiddenObjects = false,
                IncludeLights = true,
                IncludeGrips = false,
                DeletedObjects = false,
                ReferenceObjects = true,
            };

            foreach (var obj in doc.Objects.GetObjectList(settings))
            {
                // An empty restrictTo set skips every object and gives all-zero counts.
                if (restrictTo != null && !restrictTo.Contains(obj.Id)) continue;

                var type = Classify(obj);
                // Objects that get no category skip only this Add and still reach the group check
                // below.
                if (type.HasValue)
                    result.Add(type.Value, obj.Id);

                // Independent of geometry type: an object's group membership is read
                // straight off its ObjectAttributes.
                var groups = obj.Attributes.GetGroupList();
                // An object is added once no matter how many groups hold it, so it can appear both
                // here and under its shape type, and the sum of all counts can be larger than the
                // number of objects.
                if (groups != null && groups.Length > 0)
                    result.Add(ZInspectorType.Groups, obj.Id);
            }

            return result;
        }
    }
}
