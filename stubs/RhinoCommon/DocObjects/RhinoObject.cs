// Stand-in for RhinoCommon: Rhino.DocObjects.RhinoObject and its subclasses (document objects), ObjectType and ObjectMode.
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects
{
    [Flags] public enum ObjectType : uint { None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Light = 0x100, Annotation = 0x200, InstanceDefinition = 0x800, InstanceReference = 0x1000, TextDot = 0x2000, Grip = 0x4000, Detail = 0x8000, Hatch = 0x10000, MorphControl = 0x20000, SubD = 0x40000, BrepLoop = 0x80000, PolysrfFilter = 0x200000, EdgeFilter = 0x400000, PolyedgeFilter = 0x800000, MeshVertex = 0x01000000, MeshEdge = 0x02000000, MeshFace = 0x04000000, Cage = 0x08000000, Phantom = 0x10000000, ClipPlane = 0x20000000, Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF }
    public enum ObjectMode { Normal = 0, Hidden = 1, Locked = 2, InstanceDefinitionObject = 3 }

    public class RhinoObject
    {
        static uint s_nextSerial = 1;
        internal GeometryBase _geometry;
        internal ObjectAttributes _attributes;
        ObjectAttributes _edited;
        internal RhinoDoc _doc;
        internal bool _deleted;
        internal int _selected;          // 0 none, 1 selected, 2 persistent
        internal bool _highlighted;
        internal long _order;             // position in the object table (kept by Replace)
        internal InstanceDefinition _idefOwner;  // set for block-definition members
        internal Mesh[] _meshes;
        internal readonly Dictionary<int, (TextureMapping mapping, Transform xform)> _mappings = new Dictionary<int, (TextureMapping, Transform)>();

        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            _geometry = geometry;
            _attributes = attributes ?? new ObjectAttributes();
            RuntimeSerialNumber = s_nextSerial++;
        }

        /// <summary>Makes the RhinoObject subclass Rhino uses for this kind of geometry.</summary>
        internal static RhinoObject Create(GeometryBase g, ObjectAttributes a) => g switch
        {
            Curve => new CurveObject(g, a),
            Extrusion => new ExtrusionObject(g, a),
            Brep => new BrepObject(g, a),
            Surface => new SurfaceObject(g, a),
            Mesh => new MeshObject(g, a),
            Point => new PointObject(g, a),
            TextDot => new TextDotObject(g, a),
            TextEntity => new TextObject(g, a),
            Hatch => new HatchObject(g, a),
            Dimension => new DimensionObject(g, a),
            AnnotationBase => new AnnotationObjectBase(g, a),
            InstanceReferenceGeometry => new InstanceObject(g, a),
            _ => new RhinoObject(g, a),
        };

        /// <summary>A new object of the same kind with the same id, order and document.</summary>
        internal RhinoObject CloneWith(GeometryBase g, ObjectAttributes a)
        {
            var o = Create(g, a);
            o._doc = _doc; o._order = _order; o._idefOwner = _idefOwner;
            foreach (var kv in _mappings) o._mappings[kv.Key] = kv.Value;
            return o;
        }

        public Guid Id => _attributes.ObjectId;
        public uint RuntimeSerialNumber { get; }
        public RhinoDoc Document => _doc;
        public GeometryBase Geometry => _geometry;
        public virtual ObjectType ObjectType => _geometry?.ObjectType ?? ObjectType.None;

        /// <summary>The object's attributes. Edits to the returned copy take effect through CommitChanges or ObjectTable.ModifyAttributes.</summary>
        public ObjectAttributes Attributes
        {
            get => _edited ??= _attributes.Duplicate();
            set => _edited = value?.Duplicate();
        }
        internal void SetCommittedAttributes(ObjectAttributes a) { _attributes = a; _edited = null; }

        public bool IsDeleted => _deleted;

        /// <summary>True when the object's mode is hidden, or it or one of its layers is off.</summary>
        public bool IsHidden => _attributes.Mode == ObjectMode.Hidden || !_attributes.Visible || !(_doc?.Layers.IsLayerVisibleAt(_attributes.LayerIndex) ?? true);
        /// <summary>True when the object's mode is locked or its layer is locked.</summary>
        public bool IsLocked => _attributes.Mode == ObjectMode.Locked || (_doc?.Layers.IsLayerLockedAt(_attributes.LayerIndex) ?? false);
        public bool IsNormal => !IsHidden && !IsLocked && _attributes.Mode == ObjectMode.Normal;
        public bool Visible => !_deleted && !IsHidden;

        internal bool IsSelectable() => IsSelectable(false, false, false, false);
        internal bool IsSelectable(bool ignoreSelectionState, bool ignoreGripsState, bool ignoreLayerLocking, bool ignoreLayerVisibility)
        {
            if (_deleted || _doc == null || _idefOwner != null) return false;
            if (_attributes.Mode != ObjectMode.Normal || !_attributes.Visible) return false;
            if (!ignoreLayerVisibility && !_doc.Layers.IsLayerVisibleAt(_attributes.LayerIndex)) return false;
            if (!ignoreLayerLocking && _doc.Layers.IsLayerLockedAt(_attributes.LayerIndex)) return false;
            return true;
        }

        /// <summary>
        /// checkSubObjects is ignored and the stored state 0, 1 or 2 always comes back; in
        /// RhinoCommon a true argument also lets the call give 3 when only sub-objects are
        /// selected.
        /// </summary>
        public int IsSelected(bool checkSubObjects) => _selected;

        public int Select(bool on) => Select(on, true, true, false, false, false);
        public int Select(bool on, bool syncHighlight, bool persistentSelect, bool ignoreGripsState, bool ignoreLayerLocking, bool ignoreLayerVisibility)
        {
            if (_doc == null || _deleted) return 0;
            if (on)
            {
                if (_selected != 0) return _selected;
                if (!IsSelectable(false, ignoreGripsState, ignoreLayerLocking, ignoreLayerVisibility)) return 0;
                _selected = persistentSelect ? 2 : 1;
                if (syncHighlight) _highlighted = true;
                _doc.Objects.RaiseSelection(true, new[] { this });
                return _selected;
            }
            if (_selected == 0) return 0;
            _selected = 0;
            if (syncHighlight) _highlighted = false;
            _doc.Objects.RaiseSelection(false, new[] { this });
            return 0;
        }

        public bool Highlight(bool enable) { _highlighted = enable; return true; }

        /// <summary>
        /// Setting this only stores the flag here; in Rhino turning grips on adds grip objects to
        /// the document and turning them off removes them.
        /// </summary>
        public bool GripsOn { get; set; }

        public string ShortDescription(bool plural) => ShortDescriptionCore(plural);
        protected virtual string ShortDescriptionCore(bool plural)
        {
            string s = _geometry switch
            {
                null => "object",
                Curve => "curve",
                Extrusion => "extrusion",
                Brep b => (b.Faces.Count == 1 ? "surface" : (b.IsSolid ? "closed polysurface" : "open polysurface")),
                Mesh => "mesh",
                Point => "point",
                TextDot => "text dot",
                TextEntity => "text",
                Hatch => "hatch",
                InstanceReferenceGeometry => "block instance",
                _ => _geometry.ObjectType.ToString().ToLowerInvariant(),
            };
            return plural ? s + "s" : s;
        }

        /// <summary>The render meshes made by CreateMeshes (none before); a mesh object gives its own mesh.</summary>
        public Mesh[] GetMeshes(MeshType meshType)
        {
            // meshType is ignored in this stub: whatever CreateMeshes last made is given for every
            // type, while RhinoCommon keeps render, analysis and other meshes apart by type.
            if (_geometry is Mesh m) return new[] { m };
            return _meshes ?? Array.Empty<Mesh>();
        }

        /// <summary>Meshes the object's brep, extrusion or surface (polygonal meshing of the surfaces owner); the count made.</summary>
        public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters)
        {
            // meshType and ignoreCustomParameters have no effect here, and a mesh object gives 1
            // without making anything.
            if (_geometry is Mesh) return 1;
            Brep brep = _geometry switch
            {
                Brep b => b,
                Extrusion e => e.ToBrep(),
                Surface s => Brep.CreateFromSurface(s),
                _ => null,
            };
            _meshes = brep == null ? Array.Empty<Mesh>() : Mesh.CreateFromBrep(brep, parameters ?? MeshingParameters.Default) ?? Array.Empty<Mesh>();
            return _meshes.Length;
        }

        /// <summary>The material that renders the object. The document's material table is empty here, so this is the default material.</summary>
        public Material GetMaterial(bool frontMaterial) => Material.DefaultMaterial;


        /// <summary>Sets the mapping of a channel; like Rhino this is an object change that CommitChanges records (and Undo reverts).</summary>
        public bool SetTextureMapping(int channel, TextureMapping tm, Transform objectTransform)
        {
            if (tm == null) return false;
            _pendingMappings ??= new Dictionary<int, (TextureMapping, Transform)>(_mappings);
            _pendingMappings[channel] = (tm, objectTransform);
            if (_doc == null) { _mappings[channel] = (tm, objectTransform); }
            return true;
        }
        internal Dictionary<int, (TextureMapping mapping, Transform xform)> _pendingMappings;

        /// <summary>Commits edits made through Attributes or SetTextureMapping to the document.</summary>
        public bool CommitChanges()
        {
            if (_doc == null || _deleted) return false;
            bool ok = true;
            if (_pendingMappings != null)
            {
                var pending = _pendingMappings; _pendingMappings = null;
                ok &= _doc.Objects.ChangeMappings(this, pending);
            }
            if (_edited != null)
            {
                var edited = _edited;
                ok &= _doc.Objects.ModifyAttributes(this, edited, true);
            }
            return ok;
        }

        public override string ToString() => ShortDescription(false) + " " + Id;
    }

    public class CurveObject : RhinoObject
    {
        internal CurveObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }
    }

    public class BrepObject : RhinoObject
    {
        internal BrepObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }
    }

    public class SurfaceObject : RhinoObject
    {
        internal SurfaceObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }
    }

    public class ExtrusionObject : RhinoObject
    {
        internal ExtrusionObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }
    }

    public class MeshObject : RhinoObject
    {
        internal MeshObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }
    }

    public class PointObject : RhinoObject
    {
        internal PointObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }
    }

    public class TextDotObject : RhinoObject
    {
        internal TextDotObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }
    }

    public class AnnotationObjectBase : RhinoObject
    {
        internal AnnotationObjectBase(GeometryBase g, ObjectAttributes a) : base(g, a) { }
    }

    public class TextObject : AnnotationObjectBase
    {
        internal TextObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }
    }

    public class DimensionObject : AnnotationObjectBase
    {
        internal DimensionObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }
    }

    public class HatchObject : RhinoObject
    {
        internal HatchObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }
    }

    /// <summary>A block instance: a reference to an instance definition placed by InstanceXform.</summary>
    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(GeometryBase g, ObjectAttributes a) : base(g, a) { }

        InstanceReferenceGeometry Ref => _geometry as InstanceReferenceGeometry;
        public Transform InstanceXform => Ref?.Xform ?? Transform.Identity;

        public InstanceDefinition InstanceDefinition
        {
            get
            {
                var id = Ref?.ParentIdefId ?? Guid.Empty;
                var doc = _doc ?? _idefOwner?._doc;
                return doc?.InstanceDefinitions.FindId(id);
            }
        }

        /// <summary>The definition's member objects with their placement transforms; nested instances are followed when asked.</summary>
        public void Explode(bool explodeNestedInstances, out RhinoObject[] pieces, out ObjectAttributes[] pieceAttributes, out Transform[] pieceTransforms)
        {
            var ps = new List<RhinoObject>(); var pa = new List<ObjectAttributes>(); var px = new List<Transform>();
            Collect(this, InstanceXform, explodeNestedInstances, ps, pa, px, 0);
            pieces = ps.ToArray(); pieceAttributes = pa.ToArray(); pieceTransforms = px.ToArray();
        }

        static void Collect(InstanceObject inst, Transform xf, bool nested, List<RhinoObject> ps, List<ObjectAttributes> pa, List<Transform> px, int depth)
        {
            var def = inst.InstanceDefinition;
            if (def == null || depth > 32) return;
            foreach (var m in def.GetObjects())
            {
                if (nested && m is InstanceObject sub) { Collect(sub, xf * sub.InstanceXform, true, ps, pa, px, depth + 1); continue; }
                ps.Add(m); pa.Add(m.Attributes.Duplicate()); px.Add(xf);
            }
        }

    }
}
