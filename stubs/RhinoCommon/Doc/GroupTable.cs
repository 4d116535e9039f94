// Stand-in for RhinoCommon: Rhino.DocObjects.Tables.GroupTable and Rhino.DocObjects.Group.
using System.Collections;

namespace Rhino.DocObjects
{
    public class Group
    {
        internal Group() { }
        public string Name { get; internal set; }
        public int Index { get; internal set; }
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
        string UnusedName()
        {
            for (int i = 1; ; i++)
            {
                var name = "Group" + i.ToString("00");
                if (!_groups.Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase))) return name;
            }
        }

        /// <summary>Live objects in the group.</summary>
        public RhinoObject[] GroupMembers(int groupIndex) => this[groupIndex] is { IsDeleted: false } ? _doc.Objects.FindByGroup(groupIndex) : Array.Empty<RhinoObject>();

        /// <summary>Deletes the group; its objects stay (a deleted group has no members).</summary>
        public bool Delete(int groupIndex)
        {
            var g = this[groupIndex];
            if (g == null || g.IsDeleted) return false;
            g.IsDeleted = true;
            _doc.RecordUndo(() => g.IsDeleted = false);
            return true;
        }

        public IEnumerator<Group> GetEnumerator() => _groups.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
