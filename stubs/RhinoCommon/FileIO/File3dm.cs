// Stand-in for RhinoCommon: Rhino.FileIO.File3dm (reading .3dm files).
using System.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public class File3dmSettings
    {
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.01;
    }

    public class File3dmObject
    {
        internal File3dmObject(GeometryBase geometry, ObjectAttributes attributes) { Geometry = geometry; Attributes = attributes; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
        public Guid Id => Attributes.ObjectId;
    }

    public class File3dmObjectTable : IEnumerable<File3dmObject>
    {
        readonly List<File3dmObject> _items = new List<File3dmObject>();
        internal File3dmObjectTable() { }
        public int Count => _items.Count;
        public File3dmObject this[int index] => _items[index];
        public IEnumerator<File3dmObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A .3dm file's contents. openNURBS archives cannot be decoded here and the project writes none, so Read gives
    /// null for a missing file and for any file (as Rhino does for one it cannot read).
    /// </summary>
    public partial class File3dm : IDisposable
    {
        public File3dm() { }

        public File3dmSettings Settings { get; } = new File3dmSettings();
        public File3dmObjectTable Objects { get; } = new File3dmObjectTable();
        public System.Drawing.Bitmap GetPreviewImage() => null;

        public static File3dm Read(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            // A 3dm archive starts with "3D Geometry File Format " and a version; its chunks need openNURBS to decode.
            return null;
        }

        public void Dispose() { }
    }
}
