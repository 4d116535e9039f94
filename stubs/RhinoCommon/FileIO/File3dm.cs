// Stand-in for RhinoCommon: Rhino.FileIO.File3dm (reading .3dm files).
using System.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public class File3dmSettings
    {
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    }

    public class File3dmObject
    {
        internal File3dmObject(GeometryBase geometry, ObjectAttributes attributes) { Geometry = geometry; Attributes = attributes; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
    }

    public class File3dmObjectTable : IEnumerable<File3dmObject>
    {
        readonly List<File3dmObject> _items = new List<File3dmObject>();
        internal File3dmObjectTable() { }
        internal void Add(File3dmObject item) => _items.Add(item);
        public IEnumerator<File3dmObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A .3dm file's contents. openNURBS archives cannot be decoded here, so the stand-in reads its own plain text form:
    /// a first line "BrabeVik plain 3dm 1", then one item a line: "units Meters" (a UnitSystem name), "box x,y,z x,y,z"
    /// (a box brep between two corners), "line x,y,z x,y,z", "polyline x,y,z x,y,z ...", "point x,y,z", and
    /// "preview &lt;base64 PNG&gt;" (the preview image). Read gives null for a missing file and for any other file
    /// (as Rhino does for one it cannot read).
    /// </summary>
    public class File3dm : IDisposable
    {
        public const string PlainHeader = "BrabeVik plain 3dm 1";
        byte[] _preview;

        public File3dm() { }

        public File3dmSettings Settings { get; } = new File3dmSettings();
        public File3dmObjectTable Objects { get; } = new File3dmObjectTable();
        public System.Drawing.Bitmap GetPreviewImage() => _preview == null ? null : new System.Drawing.Bitmap(new MemoryStream(_preview));

        static Point3d Pt(string s)
        {
            var c = s.Split(',').Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return new Point3d(c[0], c[1], c.Length > 2 ? c[2] : 0);
        }

        public static File3dm Read(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var lines = File.ReadAllLines(path);
            if (lines.Length == 0 || lines[0].Trim() != PlainHeader) return null;
            var f = new File3dm();
            try
            {
                foreach (var line in lines.Skip(1))
                {
                    var t = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (t.Length < 2) continue;
                    var pts = t.Skip(1);
                    GeometryBase g = t[0] switch
                    {
                        "box" => Brep.CreateFromBox(new BoundingBox(Pt(t[1]), Pt(t[2]))),
                        "line" => new LineCurve(Pt(t[1]), Pt(t[2])),
                        "polyline" => new PolylineCurve(pts.Select(Pt)),
                        "point" => new Point(Pt(t[1])),
                        _ => null,
                    };
                    if (t[0] == "units") f.Settings.ModelUnitSystem = Enum.Parse<UnitSystem>(t[1], true);
                    else if (t[0] == "preview") f._preview = Convert.FromBase64String(t[1]);
                    else if (g != null) f.Objects.Add(new File3dmObject(g, new ObjectAttributes { ObjectId = Guid.NewGuid() }));
                }
            }
            catch (FormatException) { return null; }
            catch (ArgumentException) { return null; }
            catch (IndexOutOfRangeException) { return null; }
            return f;
        }

        public void Dispose() { }
    }
}
