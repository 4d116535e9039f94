// Stand-in for RhinoCommon: Rhino.DocObjects.Tables.InstanceDefinitionTable and Rhino.DocObjects.InstanceDefinition (blocks).
using System.Collections;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>A block definition: named member objects in definition coordinates (the base point is the origin).</summary>
    public class InstanceDefinition
    {
        internal RhinoDoc _doc;
        internal List<RhinoObject> Members = new List<RhinoObject>();

        internal InstanceDefinition() { }

        public int Index { get; internal set; }
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public string Name { get; internal set; } = "";
        public string Description { get; internal set; } = "";
        public bool IsDeleted { get; internal set; }

        /// <summary>The member objects (block geometry, in definition coordinates).</summary>
        public RhinoObject[] GetObjects() => Members.ToArray();

        /// <summary>Definition-space box of the members.</summary>
        internal BoundingBox GeometryBox()
        {
            var box = BoundingBox.Empty;
            foreach (var m in Members) if (m.Geometry != null) box.Union(m.Geometry.GetBoundingBox(true));
            return box;
        }

        internal bool Nests(InstanceDefinition target, int depth)
        {
            if (depth > 64) return false;
            foreach (var m in Members)
                if (m.Geometry is InstanceReferenceGeometry r)
                {
                    if (r.ParentIdefId == target.Id) return true;
                    var sub = _doc?.InstanceDefinitions.FindId(r.ParentIdefId);
                    if (sub != null && sub.Nests(target, depth + 1)) return true;
                }
            return false;
        }

        /// <summary>
        /// Instances that use this definition. wheretoLook 0: top-level instances of it; 1: also top-level instances of
        /// definitions that nest it; 2: also instances of it inside other definitions.
        /// </summary>
        public InstanceObject[] GetReferences(int wheretoLook)
        {
            if (_doc == null || IsDeleted) return Array.Empty<InstanceObject>();
            var result = new List<InstanceObject>();
            foreach (var io in _doc.Objects.OfType<InstanceObject>())
            {
                var def = io.InstanceDefinition;
                if (def == this || (wheretoLook >= 1 && def != null && def.Nests(this, 0))) result.Add(io);
            }
            if (wheretoLook >= 2)
                foreach (var other in _doc.InstanceDefinitions.Live())
                    foreach (var m in other.Members)
                        if (m is InstanceObject mio && mio.Geometry is InstanceReferenceGeometry r && r.ParentIdefId == Id) result.Add(mio);
            return result.ToArray();
        }

        public bool InUse(int wheretoLook) => GetReferences(wheretoLook).Length > 0;

        public override string ToString() => Name;
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>Block definitions by index (deleted ones keep their slot).</summary>
    public sealed class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        readonly RhinoDoc _doc;
        readonly List<InstanceDefinition> _defs = new List<InstanceDefinition>();
        internal InstanceDefinitionTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _defs.Count;
        public InstanceDefinition this[int index] => At(index) ?? throw new IndexOutOfRangeException();

        internal InstanceDefinition At(int index) => index >= 0 && index < _defs.Count ? _defs[index] : null;
        internal IEnumerable<InstanceDefinition> Live() => _defs.Where(d => !d.IsDeleted);

        static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>The non-deleted definition with this name, or null.</summary>
        public InstanceDefinition Find(string instanceDefinitionName) => Live().FirstOrDefault(d => SameName(d.Name, instanceDefinitionName));
        public InstanceDefinition FindId(Guid id) => Live().FirstOrDefault(d => d.Id == id);

        /// <summary>Member objects for a definition: the geometry moved so that basePoint becomes the origin, with copies of the attributes.</summary>
        List<RhinoObject> MakeMembers(InstanceDefinition def, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            var attrs = attributes?.ToList() ?? new List<ObjectAttributes>();
            var move = Transform.Translation(Point3d.Origin - basePoint);
            var members = new List<RhinoObject>();
            int i = 0;
            foreach (var g in geometry)
            {
                var a = i < attrs.Count ? attrs[i] : null;
                i++;
                if (g == null || !g.IsValid) continue;
                if (g is InstanceReferenceGeometry r)
                {
                    var sub = FindId(r.ParentIdefId);
                    if (sub == null || sub == def || sub.Nests(def, 0)) return null;
                }
                var copy = g.Duplicate();
                if (basePoint != Point3d.Origin) copy.Transform(move);
                if (copy is InstanceReferenceGeometry cr) cr.DefinitionBox = FindId(cr.ParentIdefId).GeometryBox();
                var ma = a?.Duplicate() ?? new ObjectAttributes();
                var layer = _doc.Layers.LayerAt(ma.LayerIndex);
                if (layer == null || layer.IsDeleted) ma.LayerIndex = _doc.Layers.CurrentLayerIndex;
                ma.ObjectId = Guid.NewGuid();
                ma.Mode = ObjectMode.InstanceDefinitionObject;
                var obj = RhinoObject.Create(copy, ma);
                obj._doc = _doc;
                obj._idefOwner = def;
                members.Add(obj);
            }
            return members;
        }

        /// <summary>A new definition; its index, or -1 when the name is empty or taken or there is no valid geometry.</summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (string.IsNullOrWhiteSpace(name) || geometry == null || Find(name) != null) return -1;
            var def = new InstanceDefinition { _doc = _doc, Index = _defs.Count, Name = name, Description = description ?? "" };
            var members = MakeMembers(def, basePoint, geometry, attributes);
            if (members == null || members.Count == 0) return -1;
            def.Members = members;
            _defs.Add(def);
            _doc.RecordUndo(() => def.IsDeleted = true);
            return def.Index;
        }

        /// <summary>Renames and re-describes a definition; false for a name another definition has.</summary>
        public bool Modify(int idefIndex, string newName, string newDescription, bool quiet)
        {
            // The quiet argument is ignored here, and a refused change just returns false. In
            // Rhino, quiet set to false lets a refused change show a message box.
            var def = At(idefIndex);
            if (def == null || def.IsDeleted || string.IsNullOrWhiteSpace(newName)) return false;
            var other = Find(newName);
            if (other != null && other != def) return false;
            string oldName = def.Name, oldDesc = def.Description;
            def.Name = newName; def.Description = newDescription ?? "";
            _doc.RecordUndo(() => { def.Name = oldName; def.Description = oldDesc; });
            return true;
        }

        /// <summary>Replaces the definition's members (geometry in definition coordinates); the instances' boxes follow.</summary>
        public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
        {
            var def = At(idefIndex);
            if (def == null || def.IsDeleted || newGeometry == null) return false;
            var members = MakeMembers(def, Point3d.Origin, newGeometry, newAttributes);
            if (members == null || members.Count == 0) return false;
            var old = def.Members;
            def.Members = members;
            _doc.RecordUndo(() => { def.Members = old; RefreshInstanceBoxes(def); });
            RefreshInstanceBoxes(def);
            return true;
        }

        internal void RefreshInstanceBoxes(InstanceDefinition def)
        {
            foreach (var io in def.GetReferences(2))
                if (io.Geometry is InstanceReferenceGeometry r) r.DefinitionBox = def.GeometryBox();
        }

        /// <summary>
        /// Deletes a definition and its member geometry. With deleteReferences its top-level instances are deleted too;
        /// without, a definition still referenced anywhere is kept.
        /// </summary>
        public bool Delete(int idefIndex, bool deleteReferences, bool quiet)
        {
            var def = At(idefIndex);
            if (def == null || def.IsDeleted) return false;
            if (!deleteReferences && def.InUse(2)) return false;
            if (deleteReferences)
                foreach (var io in def.GetReferences(0)) _doc.Objects.Delete(io, true, true);
            def.IsDeleted = true;
            foreach (var m in def.Members) m._deleted = true;
            _doc.RecordUndo(() => { def.IsDeleted = false; foreach (var m in def.Members) m._deleted = false; });
            return true;
        }

        public IEnumerator<InstanceDefinition> GetEnumerator() => _defs.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
