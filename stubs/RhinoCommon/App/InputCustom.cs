// Stand-in for RhinoCommon: Rhino.Input.Custom (GetBaseClass, GetPoint, GetObject): prompts answered by the host's command line.
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.Input.Custom
{
    public class GetBaseClass
    {
        string _prompt = "";
        bool _acceptNothing;
        GetResult _result = GetResult.NoResult;

        public void SetCommandPrompt(string prompt) => _prompt = prompt ?? "";
        public void AcceptNothing(bool enable) => _acceptNothing = enable;
        /// <summary>The view the input was given in: the host's input goes to the active view.</summary>
        public Rhino.Display.RhinoView View() => RhinoDoc.ActiveDoc?.Views.ActiveView;

        public Result CommandResult() => _result switch
        {
            GetResult.Cancel => Commands.Result.Cancel,
            GetResult.NoResult or GetResult.Nothing => Commands.Result.Nothing,
            GetResult.ExitRhino => Commands.Result.ExitRhino,
            _ => Commands.Result.Success,
        };

        internal bool AcceptsNothing => _acceptNothing;
        internal GetResult SetResult(GetResult r) => _result = r;

        /// <summary>The next token for this prompt (the host reads a new line when the current one has run out).</summary>
        internal string Next() => HostCommandLine.NextToken(_prompt);
    }

    public class GetPointDrawEventArgs : Rhino.Display.DrawEventArgs
    {
        internal GetPointDrawEventArgs(Rhino.Display.DisplayPipeline pipeline, Rhino.Display.RhinoViewport viewport, RhinoDoc doc, Point3d point)
            : base(pipeline, viewport, doc) { CurrentPoint = point; }
        public Point3d CurrentPoint { get; }
    }

    public class GetPoint : GetBaseClass
    {
        Point3d _point;
        Plane? _plane;
        (Point3d from, Point3d to)? _line;

        /// <summary>Raised as the point moves: the host raises it once, in the active viewport, with the point typed.</summary>
        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;

        /// <summary>
        /// These four have empty bodies in this stub, so they change nothing: no base point, no
        /// rubber-band line, no object snaps and no snapping to curves. In Rhino they set the base
        /// point and distance readout, draw a dynamic line from the start point, and control
        /// snapping while the point is picked.
        /// </summary>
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
                if (t == null || HostCommandLine.IsEscape(t) || HostCommandLine.Interrupts(t)) return SetResult(GetResult.Cancel);
                if (HostCommandLine.IsEnter(t)) return SetResult(AcceptsNothing ? GetResult.Nothing : GetResult.Cancel);
                if (HostCommandLine.TryParsePoint(t, out var p))
                {
                    _point = ConstrainPoint(p);
                    RaiseDynamicDraw();
                    return SetResult(GetResult.Point);
                }
                HostCommandLine.Out.WriteLine($"Not a point: {t} (type x,y,z or x,y; Enter; Escape)");
            }
        }

        void RaiseDynamicDraw()
        {
            var handlers = DynamicDraw;
            var doc = RhinoDoc.ActiveDoc;
            var vp = doc?.Views.ActiveView?.ActiveViewport;
            if (handlers == null || vp == null) return;
            var e = new GetPointDrawEventArgs(new Rhino.Display.DisplayPipeline(vp), vp, doc, _point);
            HostCommandLine.Guard("DynamicDraw", () => handlers(this, e));
        }

        Point3d ConstrainPoint(Point3d p) =>
            _plane is Plane pl ? pl.ClosestPoint(p) : _line is var (a, b) ? new Line(a, b).ClosestPoint(p, false) : p;
    }

    [Flags]
    public enum GeometryAttributeFilter
    {
        WireCurve = 1, EdgeCurve = 2, ClosedCurve = 4, OpenCurve = 8, SeamEdge = 16, ManifoldEdge = 32, NonManifoldEdge = 64,
        MateEdge = 176, BoundaryEdge = 128, SubSurface = 256, TrimmedSurface = 512, UntrimmedSurface = 1024,
        ClosedSurface = 2048, OpenSurface = 4096, ClosedPolysrf = 8192, OpenPolysrf = 16384, ClosedMesh = 32768, OpenMesh = 65536,
    }

    /// <summary>Decides whether an object (or the part of it picked) may be selected.</summary>
    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    public class GetObject : GetBaseClass
    {
        readonly List<ObjRef> _picked = new List<ObjRef>();
        bool _preSelect = true, _postSelect = true, _ignoreUnacceptable;
        GetObjectGeometryFilter _custom;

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
        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) => _custom = filter;

        public int ObjectCount => _picked.Count;
        public ObjRef Object(int index) => _picked[index];
        public ObjRef[] Objects() => _picked.ToArray();

        public GetResult Get() => GetMultiple(1, 1);

        /// <summary>Takes the selected objects that pass the filters when pre-selection is on (without prompting); else prompts:
        /// object ids as <c>Objects</c> prints them, with SubObjectSelect a face or edge as <c>id/f2</c> or <c>id/e0</c>, optionally
        /// the pick point as <c>id@x,y,z</c>; <c>SelLast</c>; <c>SelAll</c>; then <c>Enter</c> (it ends at once when
        /// <paramref name="maximumNumber"/> is reached). The picks do not change the document's selection.</summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            _picked.Clear();
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return SetResult(GetResult.Cancel);
            bool Full() => maximumNumber > 0 && _picked.Count >= maximumNumber;

            if (_preSelect)
            {
                foreach (var obj in HostCommandLine.SelectedObjects(doc))
                {
                    if (Full()) break;
                    if (Accepts(obj, obj.Geometry, ComponentIndex.Unset)) Add(doc, new ObjRef(obj));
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
                    if (_picked.Count == 0) return SetResult(AcceptsNothing || minimumNumber == 0 ? GetResult.Nothing : GetResult.Cancel);
                    if (_picked.Count >= minimumNumber) break;
                    HostCommandLine.Out.WriteLine($"Select {minimumNumber - _picked.Count} more.");
                    continue;
                }
                if (t.Equals("SelAll", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var o in HostCommandLine.NormalObjects(doc))
                        if (!Full() && Accepts(o, o.Geometry, ComponentIndex.Unset)) Add(doc, new ObjRef(o));
                    continue;
                }
                if (!t.StartsWith("SelLast", StringComparison.OrdinalIgnoreCase) && HostCommandLine.Interrupts(t)) { _picked.Clear(); return SetResult(GetResult.Cancel); }
                string error = Pick(doc, t, out var pick);
                if (error != null) HostCommandLine.Out.WriteLine(error);
                else Add(doc, pick);
            }
            return SetResult(GetResult.Object);
        }

        string Pick(RhinoDoc doc, string token, out ObjRef pick)
        {
            pick = null;
            string idPart = token, where = null, part = null;
            int at = idPart.IndexOf('@');
            if (at >= 0) { where = idPart.Substring(at + 1); idPart = idPart.Substring(0, at); }
            int slash = idPart.IndexOf('/');
            if (slash >= 0) { part = idPart.Substring(slash + 1); idPart = idPart.Substring(0, slash); }

            var point = Point3d.Unset;
            if (where != null && !HostCommandLine.TryParsePoint(where, out point)) return $"Not a point: {where}";
            var obj = idPart.Equals("SelLast", StringComparison.OrdinalIgnoreCase) ? HostCommandLine.LastObject(doc) : HostCommandLine.FindObject(doc, idPart);
            if (obj == null) return $"No object {idPart}.";

            var ci = ComponentIndex.Unset;
            GeometryBase geo = obj.Geometry;
            if (part != null)
            {
                if (!SubObjectSelect) return $"Parts of objects cannot be picked here: {token}";
                bool face = part.StartsWith("f", StringComparison.OrdinalIgnoreCase), edge = part.StartsWith("e", StringComparison.OrdinalIgnoreCase);
                var brep = geo switch { Brep b => b, Extrusion e => e.ToBrep(), Surface s => Brep.CreateFromSurface(s), _ => null };
                if (brep == null || !(face || edge) || !int.TryParse(part.AsSpan(1), out int n) || n < 0 || n >= (face ? brep.Faces.Count : brep.Edges.Count))
                    return $"No such part: {token} (f<face index> or e<edge index> of a surface or polysurface)";
                ci = new ComponentIndex(face ? ComponentIndexType.BrepFace : ComponentIndexType.BrepEdge, n);
                geo = face ? brep.Faces[n] : brep.Edges[n];
            }
            if (!Accepts(obj, geo, ci)) return $"Not accepted here: {token}";
            pick = new ObjRef(obj, ci, point, null);
            return null;
        }

        void Add(RhinoDoc doc, ObjRef pick)
        {
            if (!_picked.Any(r => r.ObjectId == pick.ObjectId && r.GeometryComponentIndex.Equals(pick.GeometryComponentIndex)))
                _picked.Add(pick);
            if (!GroupSelect) return;
            foreach (var m in HostCommandLine.GroupMates(doc, pick.Object()))
                if (!_picked.Any(r => r.ObjectId == m.Id) && Accepts(m, m.Geometry, ComponentIndex.Unset))
                    _picked.Add(new ObjRef(m));
        }

        bool Accepts(RhinoObject obj, GeometryBase geo, ComponentIndex ci)
        {
            if (obj == null || geo == null) return false;
            if (!HostCommandLine.PassesTypeFilter(GeometryFilter, geo, ci)) return false;
            if (!HostCommandLine.PassesAttributeFilter(GeometryAttributeFilter, geo, ci)) return false;
            return _custom == null || _custom(obj, geo, ci);
        }
    }
}
