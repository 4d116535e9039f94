// Stand-in for RhinoCommon: Rhino.DocObjects.Tables.ObjectTable (the document's objects).
using System.Collections;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects.Tables
{
    /// <summary>
    /// The document's objects in the order they were added. Adds copy the geometry; Replace keeps the id and the
    /// position and raises ReplaceRhinoObject, DeleteRhinoObject (old) and AddRhinoObject (new); every change is
    /// recorded in the open undo record.
    /// </summary>
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoObject> _live = new List<RhinoObject>();          // sorted by _order
        readonly Dictionary<Guid, RhinoObject> _byId = new Dictionary<Guid, RhinoObject>();
        readonly HashSet<Guid> _usedIds = new HashSet<Guid>();
        long _nextOrder = 1;

        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        // ------------------------------------------------------------------ storage

        void Insert(RhinoObject obj)
        {
            int lo = 0, hi = _live.Count;
            while (lo < hi) { int mid = (lo + hi) / 2; if (_live[mid]._order < obj._order) lo = mid + 1; else hi = mid; }
            _live.Insert(lo, obj);
            _byId[obj.Id] = obj;
        }

        void Remove(RhinoObject obj)
        {
            _live.Remove(obj);
            if (_byId.TryGetValue(obj.Id, out var cur) && cur == obj) _byId.Remove(obj.Id);
        }

        bool IsLive(RhinoObject obj) => obj != null && !obj._deleted && obj._doc == _doc && _byId.TryGetValue(obj.Id, out var cur) && cur == obj;

        internal bool HasObjectsOnLayer(int layerIndex)
        {
            if (_live.Any(o => o._attributes.LayerIndex == layerIndex)) return true;
            foreach (var def in _doc.InstanceDefinitions.Live())
                if (def.Members.Any(m => m._attributes.LayerIndex == layerIndex)) return true;
            return false;
        }

        /// <summary>Attributes for a new object: a copy of the given ones (the current layer when none or an unusable layer is given), with a fresh id.</summary>
        internal ObjectAttributes PrepareAttributes(ObjectAttributes attributes)
        {
            var a = attributes?.Duplicate() ?? _doc.CreateDefaultAttributes();
            var layer = _doc.Layers.LayerAt(a.LayerIndex);
            if (layer == null || layer.IsDeleted) a.LayerIndex = _doc.Layers.CurrentLayerIndex;
            if (a.Mode == ObjectMode.InstanceDefinitionObject) a.Mode = ObjectMode.Normal;
            if (a.ObjectId == Guid.Empty || _usedIds.Contains(a.ObjectId)) a.ObjectId = Guid.NewGuid();
            _usedIds.Add(a.ObjectId);
            return a;
        }

        Guid AddGeometry(GeometryBase geometry, ObjectAttributes attributes, bool copy = true)
        {
            if (geometry == null || !geometry.IsValid) return Guid.Empty;
            var g = copy ? geometry.Duplicate() : geometry;
            if (g is InstanceReferenceGeometry r)
            {
                var def = _doc.InstanceDefinitions.FindId(r.ParentIdefId);
                if (def == null) return Guid.Empty;
                r.DefinitionBox = def.GeometryBox();
            }
            var obj = RhinoObject.Create(g, PrepareAttributes(attributes));
            obj._doc = _doc;
            obj._order = _nextOrder++;
            Insert(obj);
            _doc.RecordUndo(() => DeleteCore(obj));
            RhinoDoc.RaiseAddRhinoObject(new RhinoObjectEventArgs(obj));
            return obj.Id;
        }

        // ------------------------------------------------------------------ adds

        /// <summary>Like Rhino, a surface is added as a one-face brep.</summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry is Surface s && geometry is not Extrusion)
            {
                var brep = Brep.CreateFromSurface(s);
                return brep == null ? Guid.Empty : AddGeometry(brep, attributes, false);
            }
            return AddGeometry(geometry, attributes);
        }

        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => AddGeometry(curve, attributes);

        public Guid AddLine(Point3d from, Point3d to, ObjectAttributes attributes) => AddGeometry(new LineCurve(from, to), attributes, false);

        public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes attributes)
            => points == null ? Guid.Empty : AddGeometry(new PolylineCurve(points), attributes, false);

        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => AddGeometry(brep, attributes);
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => AddGeometry(mesh, attributes);

        public Guid AddPoint(Point3d point) => AddPoint(point, null);
        public Guid AddPoint(Point3d point, ObjectAttributes attributes) => point.IsValid ? AddGeometry(new Point(point), attributes, false) : Guid.Empty;

        public Guid AddText(TextEntity text, ObjectAttributes attributes) => AddGeometry(text, attributes);

        public Guid AddTextDot(TextDot dot, ObjectAttributes attributes) => AddGeometry(dot, attributes);

        public Guid AddHatch(Hatch hatch, ObjectAttributes attributes) => AddGeometry(hatch, attributes);

        public Guid AddAngularDimension(AngularDimension dimension, ObjectAttributes attributes) => AddGeometry(dimension, attributes);

        /// <summary>A block instance of the definition at instanceDefinitionIndex placed by instanceXform; Empty for a missing or deleted definition.</summary>
        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform) => AddInstanceObject(instanceDefinitionIndex, instanceXform, null);
        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
        {
            var def = _doc.InstanceDefinitions.At(instanceDefinitionIndex);
            if (def == null || def.IsDeleted || !instanceXform.IsValid) return Guid.Empty;
            return AddGeometry(new InstanceReferenceGeometry(def.Id, instanceXform), attributes, false);
        }

        // ------------------------------------------------------------------ find

        public RhinoObject Find(Guid objectId) => FindId(objectId);
        /// <summary>The live object with this id; deleted objects are not found.</summary>
        public RhinoObject FindId(Guid id) => _byId.TryGetValue(id, out var o) ? o : null;

        public RhinoObject[] FindByLayer(Layer layer) => layer == null ? Array.Empty<RhinoObject>() : _live.Where(o => o._attributes.LayerIndex == layer.Index).ToArray();
        public RhinoObject[] FindByGroup(int groupIndex) => _live.Where(o => o._attributes.GetGroupList()?.Contains(groupIndex) == true).ToArray();

        /// <summary>Live objects, including hidden and locked ones, in the order they were added.</summary>
        public IEnumerator<RhinoObject> GetEnumerator() => _live.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();


        /// <summary>Objects matching the settings' state, type, layer, name, selection and visibility filters, in table order.</summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
        {
            settings ??= new ObjectEnumeratorSettings();
            var result = new List<RhinoObject>();
            foreach (var o in _live)
            {
                bool hidden = o.IsHidden, locked = !hidden && o.IsLocked;
                if (hidden ? !settings.HiddenObjects : locked ? !settings.LockedObjects : !settings.NormalObjects) continue;
                var tf = settings.ObjectTypeFilter;
                if (tf != ObjectType.None && tf != ObjectType.AnyObject && (tf & o.ObjectType) == 0) continue;
                if (settings.VisibleFilter && !o.Visible) continue;
                result.Add(o);
            }
            return result;
        }

        /// <summary>Box around every live object that is not on a hidden layer.</summary>
        public BoundingBox BoundingBox
        {
            get
            {
                var box = BoundingBox.Empty;
                foreach (var o in _live)
                    if (_doc.Layers.IsLayerVisibleAt(o._attributes.LayerIndex) && o.Geometry != null)
                        box.Union(o.Geometry.GetBoundingBox(true));
                return box;
            }
        }

        // ------------------------------------------------------------------ delete / undelete

        static bool ModesAllow(RhinoObject obj, bool ignoreModes) => ignoreModes || (!obj.IsHidden && !obj.IsLocked);

        void DeleteCore(RhinoObject obj)
        {
            obj._deleted = true;
            obj._selected = 0;
            Remove(obj);
            _doc.RecordUndo(() => UndeleteCore(obj));
            RhinoDoc.RaiseDeleteRhinoObject(new RhinoObjectEventArgs(obj));
        }

        void UndeleteCore(RhinoObject obj)
        {
            if (_byId.ContainsKey(obj.Id)) return;
            obj._deleted = false;
            Insert(obj);
            _doc.RecordUndo(() => DeleteCore(obj));
            RhinoDoc.RaiseUndeleteRhinoObject(new RhinoObjectEventArgs(obj));
        }

        /// <summary>Deletes a live object. Hidden or locked objects (or ones on hidden or locked layers) are kept unless ignoreModes.</summary>
        public bool Delete(RhinoObject obj, bool quiet, bool ignoreModes)
        {
            if (!IsLive(obj) || !ModesAllow(obj, ignoreModes)) return false;
            DeleteCore(obj);
            return true;
        }
        public bool Delete(RhinoObject obj, bool quiet) => Delete(obj, quiet, false);
        public bool Delete(Guid objectId, bool quiet) => Delete(FindId(objectId), quiet, false);

        // ------------------------------------------------------------------ replace / transform

        void ReplaceCore(RhinoObject old, RhinoObject nu)
        {
            nu._selected = old._selected; nu._highlighted = old._highlighted; nu.GripsOn = old.GripsOn;
            RhinoDoc.RaiseReplaceRhinoObject(new RhinoReplaceObjectEventArgs(_doc, old.Id, old, nu));
            old._deleted = true; old._selected = 0;
            Remove(old);
            RhinoDoc.RaiseDeleteRhinoObject(new RhinoObjectEventArgs(old));
            nu._deleted = false;
            Insert(nu);
            _doc.RecordUndo(() => UndoReplace(nu, old));
            RhinoDoc.RaiseAddRhinoObject(new RhinoObjectEventArgs(nu));
        }

        /// <summary>Undo of a replace: the current object is deleted and the earlier one undeleted.</summary>
        void UndoReplace(RhinoObject current, RhinoObject earlier)
        {
            if (!IsLive(current)) return;
            current._deleted = true; current._selected = 0;
            Remove(current);
            RhinoDoc.RaiseDeleteRhinoObject(new RhinoObjectEventArgs(current));
            earlier._deleted = false;
            Insert(earlier);
            _doc.RecordUndo(() => UndoReplace(earlier, current));
            RhinoDoc.RaiseUndeleteRhinoObject(new RhinoObjectEventArgs(earlier));
        }

        bool ReplaceGeometry(RhinoObject old, GeometryBase geometry, bool ignoreModes, bool copy = true)
        {
            if (!IsLive(old) || geometry == null || !geometry.IsValid || !ModesAllow(old, ignoreModes)) return false;
            if (geometry is Surface s && geometry is not Extrusion) geometry = Brep.CreateFromSurface(s);
            if (geometry == null) return false;
            var g = copy ? geometry.Duplicate() : geometry;
            ReplaceCore(old, old.CloneWith(g, old._attributes.Duplicate()));
            return true;
        }

        public bool Replace(Guid objectId, GeometryBase geometry, bool ignoreModes) => ReplaceGeometry(FindId(objectId), geometry, ignoreModes);
        public bool Replace(Guid objectId, Brep brep) => ReplaceGeometry(FindId(objectId), brep, false);
        public bool Replace(ObjRef objref, Curve curve) => objref != null && ReplaceGeometry(FindId(objref.ObjectId), curve, false);
        public bool Replace(ObjRef objref, TextEntity text) => objref != null && ReplaceGeometry(FindId(objref.ObjectId), text, false);

        /// <summary>Transforms an object: with deleteOriginal the object keeps its id (a Replace), otherwise a transformed copy is added. Raises BeforeTransformObjects first.</summary>
        public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal)
        {
            if (!IsLive(obj) || !xform.IsValid || !ModesAllow(obj, false)) return Guid.Empty;
            RhinoDoc.RaiseBeforeTransformObjects(new RhinoTransformObjectsEventArgs(_doc, xform, new[] { obj }, !deleteOriginal));
            if (!IsLive(obj)) return Guid.Empty;
            var g = obj.Geometry.Duplicate();
            if (!g.Transform(xform)) return Guid.Empty;
            if (deleteOriginal)
            {
                ReplaceCore(obj, obj.CloneWith(g, obj._attributes.Duplicate()));
                return obj.Id;
            }
            var a = obj._attributes.Duplicate();
            a.ObjectId = Guid.Empty;
            return AddGeometry(g, a, false);
        }
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal) => Transform(FindId(objectId), xform, deleteOriginal);

        // ------------------------------------------------------------------ attributes

        void SetAttributes(RhinoObject obj, ObjectAttributes na, bool record)
        {
            var old = obj._attributes;
            obj.SetCommittedAttributes(na);
            if (obj._selected != 0 && !obj.IsSelectable()) obj._selected = 0;
            if (record) _doc.RecordUndo(() => { if (obj._attributes == na) SetAttributes(obj, old, true); });
            RhinoDoc.RaiseModifyObjectAttributes(new RhinoModifyObjectAttributesEventArgs(_doc, obj, old, na));
        }

        /// <summary>Gives an object (a table object or a block-definition member) a copy of the attributes; its id is kept.</summary>
        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || newAttributes == null || obj._deleted || obj._doc != _doc) return false;
            if (obj._idefOwner == null && !IsLive(obj)) return false;
            var layer = _doc.Layers.LayerAt(newAttributes.LayerIndex);
            if (layer == null || layer.IsDeleted) return false;
            var na = newAttributes.Duplicate();
            na.ObjectId = obj.Id;
            if (obj._idefOwner != null) na.Mode = ObjectMode.InstanceDefinitionObject;
            else if (na.Mode == ObjectMode.InstanceDefinitionObject) na.Mode = obj._attributes.Mode;
            SetAttributes(obj, na, true);
            return true;
        }
        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet) => ModifyAttributes(FindId(objectId), newAttributes, quiet);

        /// <summary>Texture-mapping edits committed by RhinoObject.CommitChanges (an attribute change in Rhino).</summary>
        internal bool ChangeMappings(RhinoObject obj, Dictionary<int, (TextureMapping mapping, Transform xform)> mappings)
        {
            if (!IsLive(obj)) return false;
            var old = new Dictionary<int, (TextureMapping, Transform)>(obj._mappings);
            void Apply(Dictionary<int, (TextureMapping, Transform)> m)
            {
                obj._mappings.Clear();
                foreach (var kv in m) obj._mappings[kv.Key] = kv.Value;
            }
            Apply(mappings);
            _doc.RecordUndo(() => { Apply(old); RhinoDoc.RaiseModifyObjectAttributes(new RhinoModifyObjectAttributesEventArgs(_doc, obj, obj._attributes, obj._attributes)); });
            RhinoDoc.RaiseModifyObjectAttributes(new RhinoModifyObjectAttributesEventArgs(_doc, obj, obj._attributes, obj._attributes));
            return true;
        }

        bool SetMode(RhinoObject obj, ObjectMode from, ObjectMode to, bool ignoreLayerMode)
        {
            if (!IsLive(obj) || obj._attributes.Mode != from) return false;
            if (!ignoreLayerMode && (!_doc.Layers.IsLayerVisibleAt(obj._attributes.LayerIndex) || _doc.Layers.IsLayerLockedAt(obj._attributes.LayerIndex))) return false;
            var na = obj._attributes.Duplicate();
            na.Mode = to;
            SetAttributes(obj, na, true);
            return true;
        }

        /// <summary>Hides a normal object (one already hidden or locked is left alone); without ignoreLayerMode its layer must be on and unlocked.</summary>
        public bool Hide(RhinoObject obj, bool ignoreLayerMode) => SetMode(obj, ObjectMode.Normal, ObjectMode.Hidden, ignoreLayerMode);
        public bool Hide(Guid objectId, bool ignoreLayerMode) => Hide(FindId(objectId), ignoreLayerMode);
        public bool Show(RhinoObject obj, bool ignoreLayerMode) => SetMode(obj, ObjectMode.Hidden, ObjectMode.Normal, ignoreLayerMode);
        public bool Show(Guid objectId, bool ignoreLayerMode) => Show(FindId(objectId), ignoreLayerMode);
        public bool Lock(RhinoObject obj, bool ignoreLayerMode) => SetMode(obj, ObjectMode.Normal, ObjectMode.Locked, ignoreLayerMode);
        public bool Lock(Guid objectId, bool ignoreLayerMode) => Lock(FindId(objectId), ignoreLayerMode);
        public bool Unlock(RhinoObject obj, bool ignoreLayerMode) => SetMode(obj, ObjectMode.Locked, ObjectMode.Normal, ignoreLayerMode);
        public bool Unlock(Guid objectId, bool ignoreLayerMode) => Unlock(FindId(objectId), ignoreLayerMode);

        // ------------------------------------------------------------------ selection

        internal void RaiseSelection(bool selected, RhinoObject[] objects)
        {
            if (objects.Length == 0) return;
            var e = new RhinoObjectSelectionEventArgs(_doc, selected, objects);
            if (selected) RhinoDoc.RaiseSelectObjects(e); else RhinoDoc.RaiseDeselectObjects(e);
        }

        public bool Select(Guid objectId, bool select)
        {
            var o = FindId(objectId);
            if (o == null) return false;
            if (select) return o.Select(true) != 0;
            o.Select(false);
            return true;
        }

        /// <summary>
        /// Both arguments are ignored here, unlike Rhino, where they decide whether selected lights
        /// and grips are included. The result is only the live table objects that are selected, in
        /// the order they were added.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
            => _live.Where(o => o._selected != 0).ToList();

        /// <summary>Unselects every selected object; raises DeselectAllObjects when any was selected.</summary>
        public int UnselectAll()
        {
            int n = 0;
            foreach (var o in _live)
            {
                if (o._selected == 0) continue;
                o._selected = 0; o._highlighted = false; n++;
            }
            if (n > 0) RhinoDoc.RaiseDeselectAllObjects(new RhinoDeselectAllObjectsEventArgs(_doc, n));
            return n;
        }
    }
}
