// Stand-in for Rhino's own commands that the host offers (Line, Polyline, Rectangle, Circle, Box, PlaneSrf, SrfPt, Mesh, MeshCone, Objects, Object,
// Viewport, -ViewportProperties Size, SelAll, SelNone, SelID, SelLast, Delete, Move, Undo, Save, New, Layer, Exit) and the mouse in a view (ViewClick, ViewDoubleClick).
using System.Globalization;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Rhino.Runtime
{
    public static partial class HostCommandLine
    {
        static void RegisterHostCommands()
        {
            foreach (var c in new Command[]
            {
                new Cmd("Line", LineCmd), new Cmd("Polyline", PolylineCmd), new Cmd("Rectangle", RectangleCmd),
                new Cmd("Circle", CircleCmd), new Cmd("Box", BoxCmd), new Cmd("PlaneSrf", PlaneSrfCmd),
                new Cmd("SrfPt", SrfPtCmd), new Cmd("Mesh", MeshCmd), new Cmd("MeshCone", MeshConeCmd),
                new Cmd("Objects", ObjectsCmd), new Cmd("Object", ObjectCmd), new Cmd("Viewport", ViewportCmd),
                new Cmd("ViewportProperties", ViewportPropertiesCmd),
                new Cmd("SelAll", SelAllCmd), new Cmd("SelNone", SelNoneCmd), new Cmd("SelID", SelIdCmd), new Cmd("SelLast", SelLastCmd),
                new Cmd("Delete", DeleteCmd), new Cmd("Move", MoveCmd), new Cmd("Undo", doc => doc.Undo() ? Result.Success : Result.Nothing), new Cmd("Save", SaveCmd),
                new Cmd("New", _ => { NewDocument(); return Result.Success; }), new Cmd("Layer", LayerCmd), new Cmd("Exit", _ => { Exit(); return Result.Success; }),
            })
                _commands[c.EnglishName] = c;
            _verbs["ViewClick"] = () => ViewMouse(false);
            _verbs["ViewDoubleClick"] = () => ViewMouse(true);
        }

        /// <summary>One of Rhino's own commands, run like a plug-in's.</summary>
        sealed class Cmd : Command
        {
            readonly string _name; readonly Func<RhinoDoc, Result> _run;
            public Cmd(string name, Func<RhinoDoc, Result> run) { _name = name; _run = run; }
            public override string EnglishName => _name;
            protected override Result RunCommand(RhinoDoc doc, RunMode mode) => _run(doc);
        }

        static bool GetPt(string prompt, out Point3d p, bool acceptNothing = false)
        {
            var gp = new GetPoint();
            gp.SetCommandPrompt(prompt);
            gp.AcceptNothing(acceptNothing);
            var r = gp.Get();
            p = gp.Point();
            return r == GetResult.Point;
        }

        static bool GetNumber(string prompt, out double v)
        {
            v = 0;
            while (true)
            {
                string t = NextToken(prompt);
                if (t == null || IsEscape(t) || IsEnter(t) || Interrupts(t)) return false;
                if (TryParseNumber(t, out v)) return true;
                Out.WriteLine($"Not a number: {t}");
            }
        }

        static Result Added(RhinoDoc doc, Guid id, string kind)
        {
            if (id == Guid.Empty) return Result.Failure;
            Out.WriteLine($"Added {kind} {id}");
            doc.Views.Redraw();
            return Result.Success;
        }

        static Result LineCmd(RhinoDoc doc)
        {
            // Rhino's Line command also offers options such as BothSides at its prompts, but this
            // stub takes exactly two points and cancels on anything else.
            if (!GetPt("Start of line", out var a) || !GetPt("End of line", out var b)) return Result.Cancel;
            return Added(doc, doc.Objects.AddLine(a, b, null), "curve");
        }

        static Result PolylineCmd(RhinoDoc doc)
        {
            var pts = new List<Point3d>();
            if (!GetPt("Start of polyline", out var p)) return Result.Cancel;
            pts.Add(p);
            while (true)
            {
                var gp = new GetPoint();
                gp.SetCommandPrompt("Next point of polyline. Press Enter when done");
                gp.AcceptNothing(true);
                var r = gp.Get();
                if (r == GetResult.Nothing) break;
                if (r != GetResult.Point) return Result.Cancel;
                pts.Add(gp.Point());
                if (pts.Count > 3 && pts[^1].DistanceTo(pts[0]) <= doc.ModelAbsoluteTolerance) { pts[^1] = pts[0]; break; }
            }
            if (pts.Count < 2) return Result.Cancel;
            return Added(doc, doc.Objects.AddPolyline(pts, null), "curve");
        }

        static Result RectangleCmd(RhinoDoc doc)
        {
            if (!GetPt("First corner of rectangle", out var a) || !GetPt("Other corner", out var b)) return Result.Cancel;
            var pts = new[] { a, new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z), a };
            return Added(doc, doc.Objects.AddPolyline(pts, null), "curve");
        }

        static Result CircleCmd(RhinoDoc doc)
        {
            // Rhino's Circle accepts either a typed radius or a picked point on the circle, and
            // has a Diameter option. Here only a typed number counts, and a radius of zero or less
            // cancels.
            if (!GetPt("Center of circle", out var c) || !GetNumber("Radius", out double r) || r <= 0) return Result.Cancel;
            return Added(doc, doc.Objects.AddCurve(new ArcCurve(new Circle(new Plane(c, Vector3d.ZAxis), r)), null), "curve");
        }

        static Result BoxCmd(RhinoDoc doc)
        {
            // At the height prompt, Rhino's Box takes Enter to reuse the width. Here Enter makes
            // GetNumber return false, so the command cancels, and a height of zero cancels too.
            if (!GetPt("First corner of base", out var a) || !GetPt("Other corner of base", out var b) || !GetNumber("Height", out double h) || h == 0)
                return Result.Cancel;
            var bb = new BoundingBox(new[] { a, new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, a.Y, a.Z + h) });
            return Added(doc, doc.Objects.AddBrep(Brep.CreateFromBox(bb), null), "brep");
        }

        static Result PlaneSrfCmd(RhinoDoc doc)
        {
            string t = NextToken("First corner of plane ( Vertical )");
            if (t != null && t.Equals("Vertical", StringComparison.OrdinalIgnoreCase))
            {
                // Rhino's Vertical option: an edge and a height above it.
                if (!GetPt("Start of edge", out var s) || !GetPt("End of edge", out var e) || !GetNumber("Height", out double h) || h == 0) return Result.Cancel;
                var up = new Vector3d(0, 0, h);
                var vertical = Brep.CreateFromCornerPoints(s, e, e + up, s + up, doc.ModelAbsoluteTolerance);
                return vertical == null ? Result.Failure : Added(doc, doc.Objects.AddBrep(vertical, null), "brep");
            }
            if (t == null || !TryParsePoint(t, out var a) || !GetPt("Other corner", out var b)) return Result.Cancel;
            var brep = Brep.CreateFromCornerPoints(a, new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z), doc.ModelAbsoluteTolerance);
            return brep == null ? Result.Failure : Added(doc, doc.Objects.AddBrep(brep, null), "brep");
        }

        /// <summary><c>SrfPt p1 p2 p3 [p4|Enter]</c>: a surface from three or four corner points.</summary>
        static Result SrfPtCmd(RhinoDoc doc)
        {
            var c = new Point3d[4];
            for (int i = 0; i < 3; i++) if (!GetPt($"Corner {i + 1} of surface", out c[i])) return Result.Cancel;
            var brep = GetPt("Corner 4 of surface. Press Enter for three corners", out c[3], true)
                ? Brep.CreateFromCornerPoints(c[0], c[1], c[2], c[3], doc.ModelAbsoluteTolerance)
                : Brep.CreateFromCornerPoints(c[0], c[1], c[2], doc.ModelAbsoluteTolerance);
            return brep == null ? Result.Failure : Added(doc, doc.Objects.AddBrep(brep, null), "brep");
        }

        /// <summary><c>Mesh ids Enter</c>: one mesh per picked surface or polysurface, with the default meshing parameters.</summary>
        static Result MeshCmd(RhinoDoc doc)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select surfaces, polysurfaces, or extrusions to mesh");
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Extrusion;
            if (go.GetMultiple(1, 0) != GetResult.Object) return go.CommandResult();
            var result = Result.Nothing;
            foreach (var r in go.Objects())
            {
                var brep = r.Geometry() is Extrusion ex ? ex.ToBrep() : r.Geometry() as Brep;
                var parts = brep == null ? null : Mesh.CreateFromBrep(brep, MeshingParameters.Default);
                if (parts == null) continue;
                var m = new Mesh(); m.Append(parts);
                result = Added(doc, doc.Objects.AddMesh(m, null), "mesh");
            }
            return result;
        }

        /// <summary><c>MeshCone base radius height</c>: a closed mesh cone standing on its base, ten faces around.</summary>
        static Result MeshConeCmd(RhinoDoc doc)
        {
            if (!GetPt("Base of cone", out var c) || !GetNumber("Radius", out double r) || r <= 0 || !GetNumber("End of cone", out double h) || h == 0)
                return Result.Cancel;
            const int n = 10;
            var m = new Mesh();
            for (int i = 0; i < n; i++) m.Vertices.Add(c + new Vector3d(r * Math.Cos(2 * Math.PI * i / n), r * Math.Sin(2 * Math.PI * i / n), 0));
            int tip = m.Vertices.Add(c + new Vector3d(0, 0, h)), mid = m.Vertices.Add(c);
            for (int i = 0; i < n; i++) { m.Faces.AddFace(i, (i + 1) % n, tip); m.Faces.AddFace((i + 1) % n, i, mid); }
            m.Normals.ComputeNormals();
            return Added(doc, doc.Objects.AddMesh(m, null), "mesh");
        }

        static string Describe(RhinoDoc doc, RhinoObject o)
        {
            var bb = o.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
            int li = o.Attributes.LayerIndex;
            string layer = li >= 0 && li < doc.Layers.Count ? doc.Layers[li].FullPath : li.ToString(CultureInfo.InvariantCulture);
            string flags = (o.IsHidden ? "  hidden" : "") + (o.IsLocked ? "  locked" : "") + (o.IsSelected(false) > 0 ? "  selected" : "");
            string name = string.IsNullOrEmpty(o.Attributes.Name) ? "" : $"  name=\"{o.Attributes.Name}\"";
            string box = bb.IsValid ? $"{Format(bb.Min)} to {Format(bb.Max)}" : "none";
            var c = o.Attributes.DrawColor(doc);
            string color = $"color={c.R},{c.G},{c.B} ({o.Attributes.ColorSource})";
            return $"{o.Id}  {o.ObjectType}  layer={layer}  bbox={box}  {color}{name}{flags}";
        }

        /// <summary><c>Layer path</c>: Rhino's -Layer New and Current in one: each missing level of the "::" path is made, then the layer becomes current.</summary>
        static Result LayerCmd(RhinoDoc doc)
        {
            string t = NextToken("Layer to make current");
            if (t == null || IsEscape(t) || IsEnter(t)) return Result.Cancel;
            int index = -1;
            string path = null;
            foreach (string name in t.Split("::"))
            {
                var parent = index < 0 ? Guid.Empty : doc.Layers[index].Id;
                path = path == null ? name : path + "::" + name;
                index = doc.Layers.FindByFullPath(path, -1);
                if (index < 0) index = doc.Layers.Add(new Layer { Name = name, ParentLayerId = parent });
                if (index < 0) { Out.WriteLine($"Not a layer name: {t}"); return Result.Failure; }
            }
            return doc.Layers.SetCurrentLayerIndex(index, true) ? Result.Success : Result.Failure;
        }

        static Result ObjectsCmd(RhinoDoc doc)
        {
            int n = 0;
            foreach (var o in doc.Objects) { Out.WriteLine(Describe(doc, o)); n++; }
            Out.WriteLine($"{n} object(s)");
            return Result.Success;
        }

        /// <summary><c>Save path</c>: raises BeginSaveDocument, lists the objects as the file would hold them (nothing is written), raises EndSaveDocument.</summary>
        static Result SaveCmd(RhinoDoc doc)
        {
            string t = NextToken("File to save");
            if (t == null || IsEscape(t) || IsEnter(t)) return Result.Cancel;
            doc.SimulateSave(t, () => { Out.WriteLine($"Saving {t}:"); ObjectsCmd(doc); });
            return Result.Success;
        }

        static Result ObjectCmd(RhinoDoc doc)
        {
            string t = NextToken("Object id");
            if (t == null || IsEscape(t) || IsEnter(t)) return Result.Cancel;
            RhinoObject o = t.Equals("SelLast", StringComparison.OrdinalIgnoreCase) ? LastObject(doc)
                : Guid.TryParse(t, out var id) ? doc.Objects.FindId(id)
                : doc.Objects.Where(x => x.Id.ToString().StartsWith(t, StringComparison.OrdinalIgnoreCase)).Take(2).ToList() is { Count: 1 } one ? one[0] : null;
            if (o == null) { Out.WriteLine($"No object {t}."); return Result.Nothing; }
            Out.WriteLine(Describe(doc, o));
            Out.WriteLine($"  geometry: {o.Geometry?.GetType().Name}");
            foreach (var (ch, (m, xf)) in o._mappings.OrderBy(k => k.Key))
                Out.WriteLine($"  mapping {ch}: {m.MappingType} origin {Format(m.Plane.Origin)} x-axis {Format(new Point3d(m.Plane.XAxis))} size {Span(m.DX)} {Span(m.DY)} {Span(m.DZ)} uvw {(xf.IsIdentity ? "identity" : "moved")}");
            var strings = o.Attributes.GetUserStrings();
            foreach (string key in strings.AllKeys.OrderBy(k => k, StringComparer.Ordinal))
                Out.WriteLine($"  {key} = {strings[key]}");
            return Result.Success;
        }

        static string Span(Interval i) => string.Format(CultureInfo.InvariantCulture, "[{0:0.###},{1:0.###}]", i.Min, i.Max);

        static Result ViewportCmd(RhinoDoc doc)
        {
            Redraw();
            Out.WriteLine(Rhino.Display.DisplayHost.DescribeLastFrame());
            return Result.Success;
        }

        /// <summary><c>-ViewportProperties Size width height</c>: the active view takes the new client size as a drag of its frame gives it (RhinoView.Modified is raised).</summary>
        static Result ViewportPropertiesCmd(RhinoDoc doc)
        {
            var view = doc.Views.ActiveView;
            if (view == null) return Result.Failure;
            string t = NextToken("Viewport property to change ( Size )");
            if (t == null || IsEscape(t) || IsEnter(t) || Interrupts(t)) return Result.Cancel;
            // Rhino's -ViewportProperties offers further properties, but this stub knows only Size
            // and answers any other word with Nothing.
            if (!t.Equals("Size", StringComparison.OrdinalIgnoreCase)) { Out.WriteLine($"Not an option: {t}"); return Result.Nothing; }
            if (!GetNumber("Width", out double w) || !GetNumber("Height", out double h) || w < 1 || h < 1) return Result.Cancel;
            view.Size = new System.Drawing.Size((int)Math.Round(w), (int)Math.Round(h));
            view.Redraw();
            return Result.Success;
        }

        static Result SelAllCmd(RhinoDoc doc)
        {
            foreach (var o in NormalObjects(doc)) o.Select(true);
            doc.Views.Redraw();
            return Result.Success;
        }

        static Result SelNoneCmd(RhinoDoc doc)
        {
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            return Result.Success;
        }

        static Result SelIdCmd(RhinoDoc doc)
        {
            string t = NextToken("Object ID to select");
            if (t == null || IsEscape(t) || IsEnter(t)) return Result.Cancel;
            var o = FindObject(doc, t);
            if (o == null) { Out.WriteLine($"No object {t}."); return Result.Nothing; }
            o.Select(true);
            doc.Views.Redraw();
            return Result.Success;
        }

        static Result SelLastCmd(RhinoDoc doc)
        {
            var o = LastObject(doc);
            if (o == null) return Result.Nothing;
            o.Select(true);
            doc.Views.Redraw();
            return Result.Success;
        }

        static Result DeleteCmd(RhinoDoc doc)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select objects to delete");
            if (go.GetMultiple(1, 0) != GetResult.Object) return go.CommandResult();
            foreach (var r in go.Objects()) doc.Objects.Delete(r.ObjectId, true);
            doc.Views.Redraw();
            return Result.Success;
        }

        static Result MoveCmd(RhinoDoc doc)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select objects to move");
            if (go.GetMultiple(1, 0) != GetResult.Object) return go.CommandResult();
            // Rhino's Move adds options such as Vertical at its point prompts, but this stub takes
            // two bare points only.
            if (!GetPt("Point to move from", out var a) || !GetPt("Point to move to", out var b)) return Result.Cancel;
            var xf = Transform.Translation(b - a);
            foreach (var r in go.Objects()) doc.Objects.Transform(r.ObjectId, xf, true);
            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary><c>ViewClick [x,y] [Right]</c>: the mouse moves to the point of the active view, then a button goes down and up,
        /// raising the enabled MouseCallbacks; <c>ViewDoubleClick</c> then raises the double click and a second up.</summary>
        static void ViewMouse(bool doubleClick)
        {
            var point = new System.Drawing.Point(0, 0);
            var button = MouseButton.Left;
            var src = _sources.LastOrDefault(s => s.More);
            for (int i = 0; i < 2 && src != null && src.More; i++)
            {
                string t = src.Tokens[src.Pos];
                if (t.Equals("Right", StringComparison.OrdinalIgnoreCase) || t.Equals("Left", StringComparison.OrdinalIgnoreCase))
                    button = t.Equals("Right", StringComparison.OrdinalIgnoreCase) ? MouseButton.Right : MouseButton.Left;
                else if (t.Split(',') is { Length: 2 } xy && int.TryParse(xy[0], out int x) && int.TryParse(xy[1], out int y))
                    point = new System.Drawing.Point(x, y);
                else break;
                src.Pos++;
            }
            var view = RhinoDoc.ActiveDoc?.Views.ActiveView;
            MouseCallback.Raise(MouseCallback.Kind.Move, view, point, MouseButton.None);
            MouseCallback.Raise(MouseCallback.Kind.Down, view, point, button);
            MouseCallback.Raise(MouseCallback.Kind.Up, view, point, button);
            if (!doubleClick) return;
            MouseCallback.Raise(MouseCallback.Kind.DoubleClick, view, point, button);
            MouseCallback.Raise(MouseCallback.Kind.Up, view, point, button);
        }
    }
}
