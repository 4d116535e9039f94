// Stand-in for RhinoCommon: Rhino.DocObjects.Tables.GroupTable and Rhino.DocObjects.Group.
using System.Collections;
using Rhino.DocObjects;

namespace Rhino.DocObjects
{
    public partial class Group
    {
        internal Group() { }
        public string Name { get; internal set; }
        public int Index { get; internal set; }
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public bool IsDeleted { get; internal set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>Groups by index. Objects belong to groups through ObjectAttributes.AddToGroup.</summary>
    public sealed class GroupTable : IEnumerable<Group>
    {
        readonly RhinoDoc _doc;
        readonly List<Group> _groups = new List<Group>();
        internal GroupTable(RhinoDoc doc) { _doc = doc; }

        public RhinoDoc Document => _doc;
        public int Count => _groups.Count;
        public int ActiveCount => _groups.Count(g => !g.IsDeleted);
        public Group this[int index] => index >= 0 && index < _groups.Count ? _groups[index] : null;

        /// <summary>A new group named "Group NN" (or the given unused name); its index, or -1 when the name is taken.</summary>
        public int Add() => Add((string)null);
        public int Add(string groupName)
        {
            if (groupName != null && _groups.Any(g => !g.IsDeleted && string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase))) return -1;
            var g = new Group { Index = _groups.Count, Name = groupName ?? UnusedName() };
            _groups.Add(g);
            _doc.RecordUndo(() => g.IsDeleted = true);
            return g.Index;
        }
        public int Add(IEnumerable<Guid> objectIds) => Add(null, objectIds);
        public int Add(string groupName, IEnumerable<Guid> objectIds)
        {
            int index = Add(groupName);
            if (index >= 0 && objectIds != null) AddToGroup(index, objectIds);
            return index;
        }

        string UnusedName()
        {
            for (int i = 1; ; i++)
            {
                var name = "Group" + i.ToString("00");
                if (!_groups.Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase))) return name;
            }
        }

        public bool AddToGroup(int groupIndex, Guid objectId)
        {
            var o = _doc.Objects.FindId(objectId);
            if (this[groupIndex] is not { IsDeleted: false } || o == null) return false;
            var a = o.Attributes.Duplicate();
            a.AddToGroup(groupIndex);
            return _doc.Objects.ModifyAttributes(o, a, true);
        }
        public bool AddToGroup(int groupIndex, IEnumerable<Guid> objectIds)
        {
            bool ok = true;
            foreach (var id in objectIds) ok &= AddToGroup(groupIndex, id);
            return ok;
        }

        public int Find(string groupName)
        {
            var g = _groups.FirstOrDefault(x => !x.IsDeleted && string.Equals(x.Name, groupName, StringComparison.OrdinalIgnoreCase));
            return g?.Index ?? -1;
        }
        public Group FindName(string groupName) { int i = Find(groupName); return i < 0 ? null : _groups[i]; }
        public Group FindIndex(int groupIndex) => this[groupIndex];

        /// <summary>Live objects in the group.</summary>
        public RhinoObject[] GroupMembers(int groupIndex) => this[groupIndex] is { IsDeleted: false } ? _doc.Objects.FindByGroup(groupIndex) : Array.Empty<RhinoObject>();
        public int GroupObjectCount(int groupIndex) => GroupMembers(groupIndex).Length;

        /// <summary>Deletes the group; its objects stay (a deleted group has no members).</summary>
        public bool Delete(int groupIndex)
        {
            var g = this[groupIndex];
            if (g == null || g.IsDeleted) return false;
            g.IsDeleted = true;
            _doc.RecordUndo(() => g.IsDeleted = false);
            return true;
        }
        public bool Delete(Group group) => group != null && Delete(group.Index);
        public bool Undelete(int groupIndex)
        {
            var g = this[groupIndex];
            if (g == null || !g.IsDeleted) return false;
            g.IsDeleted = false;
            return true;
        }

        public bool ChangeGroupName(int groupIndex, string newName)
        {
            var g = this[groupIndex];
            if (g == null || g.IsDeleted || string.IsNullOrEmpty(newName) || Find(newName) >= 0) return false;
            g.Name = newName;
            return true;
        }
        public string GetName(int groupIndex) => this[groupIndex]?.Name;

        public IEnumerator<Group> GetEnumerator() => _groups.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
