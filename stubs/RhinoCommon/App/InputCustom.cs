// Stand-in for RhinoCommon: Rhino.Input.Custom (GetBaseClass, GetPoint, GetObject): prompts answered by the host's command line.
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.Input.Custom
{
    public partial class GetBaseClass
    {
        string _prompt = "";
        bool _acceptNothing;
        GetResult _result = GetResult.NoResult;

        public void SetCommandPrompt(string prompt) => _prompt = prompt ?? "";
        public void AcceptNothing(bool enable) => _acceptNothing = enable;
        public GetResult Result() => _result;

        public Result CommandResult() => _result switch
        {
            GetResult.Cancel => Commands.Result.Cancel,
            GetResult.NoResult or GetResult.Nothing => Commands.Result.Nothing,
            GetResult.ExitRhino => Commands.Result.ExitRhino,
            _ => Commands.Result.Success,
        };

        internal string Prompt => _prompt;
        internal bool AcceptsNothing => _acceptNothing;
        internal GetResult SetResult(GetResult r) => _result = r;

        /// <summary>The next token for this prompt (the host reads a new line when the current one has run out).</summary>
        internal string Next() => HostCommandLine.NextToken(_prompt);
    }

    public partial class GetPoint
    {
        Point3d _point;
        Plane? _plane;
        (Point3d from, Point3d to)? _line;

        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) { }
        public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar) { }
        public void PermitObjectSnap(bool permit) { }
        public void EnableSnapToCurves(bool enable) { }

        /// <summary>Typed points are projected onto the plane.</summary>
        public bool Constrain(Plane plane, bool allowElevator) { _plane = plane; _line = null; return true; }
        /// <summary>Typed points are projected onto the infinite line through the two points.</summary>
        public bool Constrain(Point3d from, Point3d to) { _line = (from, to); _plane = null; return true; }

        public Point3d Point() => _point;

        /// <summary>Takes <c>x,y,z</c> or <c>x,y</c> (z = 0); <c>Enter</c> gives Nothing when AcceptNothing is on, else Cancel; <c>Escape</c> cancels.</summary>
        public GetResult Get()
        {
            while (true)
            {
                string t = Next();
                if (t == null || HostCommandLine.IsEscape(t)) return SetResult(GetResult.Cancel);
                if (HostCommandLine.IsEnter(t)) return SetResult(AcceptsNothing ? GetResult.Nothing : GetResult.Cancel);
                if (HostCommandLine.TryParsePoint(t, out var p))
                {
                    _point = ConstrainPoint(p);
                    return SetResult(GetResult.Point);
                }
                HostCommandLine.Out.WriteLine($"Not a point: {t} (type x,y,z or x,y; Enter; Escape)");
            }
        }

        Point3d ConstrainPoint(Point3d p) =>
            _plane is Plane pl ? HostCommandLine.OnPlane(pl, p) : _line is var (a, b) ? HostCommandLine.OnLine(a, b, p) : p;
    }

    [Flags]
    public enum GeometryAttributeFilter
    {
        WireCurve = 1, EdgeCurve = 2, ClosedCurve = 4, OpenCurve = 8, SeamEdge = 16, ManifoldEdge = 32, NonManifoldEdge = 64,
        MateEdge = 176, BoundaryEdge = 128, SubSurface = 256, TrimmedSurface = 512, UntrimmedSurface = 1024,
        ClosedSurface = 2048, OpenSurface = 4096, ClosedPolysrf = 8192, OpenPolysrf = 16384, ClosedMesh = 32768, OpenMesh = 65536,
    }

    public partial class GetObject
    {
        readonly List<ObjRef> _picked = new List<ObjRef>();
        bool _preSelect = true, _postSelect = true, _ignoreUnacceptable;

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        public GeometryAttributeFilter GeometryAttributeFilter { get; set; }
        public bool SubObjectSelect { get; set; } = true;
        public bool GroupSelect { get; set; }

        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects)
        {
            _preSelect = enable;
            _ignoreUnacceptable = ignoreUnacceptablePreselectedObjects;
        }

        public void EnablePostSelect(bool enable) => _postSelect = enable;

        public int ObjectCount => _picked.Count;
        public ObjRef Object(int index) => _picked[index];
        public ObjRef[] Objects() => _picked.ToArray();

        public GetResult Get() => GetMultiple(1, 1);

        /// <summary>Takes the selected objects that pass the filters when pre-selection is on; else prompts for object ids
        /// (as <c>Objects</c> prints them), <c>SelLast</c>, <c>SelAll</c>, then <c>Enter</c> (ends at once when <paramref name="maximumNumber"/> is reached).</summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            _picked.Clear();
            var doc = HostCommandLine.ActiveDoc;
            if (doc == null) return SetResult(GetResult.Cancel);
            bool Full() => maximumNumber > 0 && _picked.Count >= maximumNumber;

            if (_preSelect)
            {
                foreach (var obj in HostCommandLine.SelectedObjects(doc))
                {
                    if (Full()) break;
                    if (Accepts(obj)) Add(doc, obj);
                    else if (!_ignoreUnacceptable) { _picked.Clear(); break; }
                }
                if (_picked.Count > 0 && _picked.Count >= Math.Max(1, minimumNumber)) return SetResult(GetResult.Object);
                _picked.Clear();
            }
            if (!_postSelect) return SetResult(GetResult.Cancel);

            while (!Full())
            {
                string t = Next();
                if (t == null || HostCommandLine.IsEscape(t)) { _picked.Clear(); return SetResult(GetResult.Cancel); }
                if (HostCommandLine.IsEnter(t))
                {
                    if (_picked.Count == 0) return SetResult(AcceptsNothing ? GetResult.Nothing : GetResult.Cancel);
                    if (_picked.Count >= minimumNumber) break;
                    HostCommandLine.Out.WriteLine($"Select {minimumNumber - _picked.Count} more.");
                    continue;
                }
                if (t.Equals("SelAll", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var o in HostCommandLine.NormalObjects(doc)) if (!Full() && Accepts(o)) Add(doc, o);
                    continue;
                }
                RhinoObject pick = t.Equals("SelLast", StringComparison.OrdinalIgnoreCase)
                    ? HostCommandLine.LastObject(doc)
                    : HostCommandLine.FindObject(doc, t);
                if (pick == null) { HostCommandLine.Out.WriteLine($"No object {t}."); continue; }
                if (!Accepts(pick)) { HostCommandLine.Out.WriteLine($"Not accepted here: {t}"); continue; }
                Add(doc, pick);
            }
            return SetResult(GetResult.Object);
        }

        void Add(RhinoDoc doc, RhinoObject obj)
        {
            var members = GroupSelect ? HostCommandLine.GroupMates(doc, obj) : new[] { obj };
            foreach (var m in members)
                if (!_picked.Any(r => HostCommandLine.SameObject(r, m)) && (m == obj || Accepts(m)))
                    _picked.Add(HostCommandLine.MakeObjRef(m));
        }

        bool Accepts(RhinoObject obj)
        {
            var geo = HostCommandLine.GeometryOf(obj);
            if (geo == null) return false;
            if (!HostCommandLine.PassesTypeFilter(GeometryFilter, geo)) return false;
            if (!HostCommandLine.PassesAttributeFilter(GeometryAttributeFilter, geo)) return false;
            return true;
        }
    }
}
