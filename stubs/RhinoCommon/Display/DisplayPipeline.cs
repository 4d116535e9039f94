// Stand-in for RhinoCommon: Rhino.Display.DisplayPipeline and PointStyle. Nothing is drawn: every draw call is recorded (a count per kind; texts, dots and 2D HUD text kept in order).
using System.Drawing;
using System.Text;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle { Simple = 50, ControlPoint = 51, ActivePoint = 52, X = 53, RoundSimple = 54, RoundControlPoint = 55, RoundActivePoint = 56, Square = 57, Chevron = 58 }

    public class DisplayPipeline
    {
        /// <summary>One recorded text: its kind ("2d", "3d", "dot"), the text, and for 2D text its screen position.</summary>
        internal readonly struct TextItem
        {
            public TextItem(string kind, string text, double x, double y) { Kind = kind; Text = text ?? ""; X = x; Y = y; }
            public string Kind { get; }
            public string Text { get; }
            public double X { get; }
            public double Y { get; }
        }

        readonly List<KeyValuePair<string, int>> _counts = new List<KeyValuePair<string, int>>();
        readonly List<TextItem> _texts = new List<TextItem>();
        readonly List<string> _errors = new List<string>();
        readonly Stack<Transform> _modelXforms = new Stack<Transform>();

        internal DisplayPipeline(RhinoViewport viewport) { Viewport = viewport; }

        public RhinoViewport Viewport { get; }

        /// <summary>The attributes of the viewport's display mode.</summary>
        public DisplayPipelineAttributes DisplayPipelineAttributes => Viewport?.DisplayMode?.DisplayAttributes;

        public Transform ModelTransform => _modelXforms.Count > 0 ? _modelXforms.Peek() : Transform.Identity;

        /// <summary>Geometry drawn after this is transformed by xform (on top of the current model transform).</summary>
        public void PushModelTransform(Transform xform) => _modelXforms.Push(ModelTransform * xform);
        public void PopModelTransform() { if (_modelXforms.Count > 0) _modelXforms.Pop(); }

        // ---- recording --------------------------------------------------------------------------
        void Count(string kind)
        {
            int i = _counts.FindIndex(kv => kv.Key == kind);
            if (i < 0) _counts.Add(new KeyValuePair<string, int>(kind, 1));
            else _counts[i] = new KeyValuePair<string, int>(kind, _counts[i].Value + 1);
        }

        void Text(string kind, string text, double x = double.NaN, double y = double.NaN) => _texts.Add(new TextItem(kind, text, x, y));

        Point2d ToScreen(Point3d world)
        {
            var p = ModelTransform * world;
            return Viewport != null ? Viewport.WorldToClient(p) : new Point2d(p.X, p.Y);
        }

        internal void RecordError(string what) { if (!_errors.Contains(what)) _errors.Add(what); }
        internal void AdoptErrors(DisplayPipeline other) { foreach (var e in other._errors) RecordError(e); }
        internal void RecordKind(string kind) => Count(kind);

        /// <summary>The frame as text: the view, a count per kind of call, then every text, dot and HUD row in drawing order.
        /// 2D texts drawn on one baseline one after another make one HUD row (an exact repeat within a pixel, as bold text is drawn, is shown once).</summary>
        internal string Describe()
        {
            var sb = new StringBuilder();
            var size = Viewport?.Size ?? System.Drawing.Size.Empty;
            sb.Append("view ").Append(Viewport?.Name ?? "?").Append(' ').Append(size.Width).Append('x').Append(size.Height).Append('\n');
            if (Viewport != null)
                sb.Append("camera ").Append(Runtime.HostCommandLine.Format(Viewport.CameraLocation)).Append(" target ").Append(Runtime.HostCommandLine.Format(Viewport.CameraTarget))
                  .Append(" lens ").Append(Viewport.Camera35mmLensLength.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            foreach (var kv in _counts) sb.Append(kv.Key).Append(": ").Append(kv.Value).Append('\n');
            var row = new List<TextItem>();
            void Flush()
            {
                if (row.Count == 0) return;
                sb.Append("hud: ").Append(string.Join(" | ", row.Select(t => t.Text))).Append('\n');
                row.Clear();
            }
            foreach (var t in _texts)
            {
                if (t.Kind == "2d")
                {
                    if (row.Count > 0 && Math.Abs(t.Y - row[row.Count - 1].Y) > 1.5) Flush();
                    bool repeat = row.Any(r => r.Text == t.Text && Math.Abs(r.X - t.X) <= 1.5 && Math.Abs(r.Y - t.Y) <= 1.5);
                    if (!repeat) row.Add(t);
                    continue;
                }
                Flush();
                sb.Append(t.Kind == "dot" ? "dot: " : "text: ").Append(t.Text).Append('\n');
            }
            Flush();
            foreach (var e in _errors) sb.Append("error: ").Append(e).Append('\n');
            return sb.ToString();
        }

        // ---- lines and curves -----------------------------------------------------------------------
        public void DrawLine(Line line, Color color, int thickness) => Count("DrawLine");
        public void DrawLine(Point3d from, Point3d to, Color color) => Count("DrawLine");
        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) => Count("DrawLine");
        public void DrawLines(IEnumerable<Line> lines, Color color, int thickness) => Count("DrawLines");
        public void DrawDottedLine(Point3d from, Point3d to, Color color) => Count("DrawDottedLine");
        public void DrawPatternedLine(Point3d from, Point3d to, Color color, int pattern, int thickness) => Count("DrawPatternedLine");
        public void DrawArrow(Line line, Color color) => Count("DrawArrow");
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color) => Count("DrawPolyline");
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) => Count("DrawPolyline");
        public void DrawPolygon(IEnumerable<Point3d> points, Color color, bool filled) => Count("DrawPolygon");
        public void DrawCurve(Curve curve, Color color, int thickness) => Count("DrawCurve");
        public void DrawCircle(Circle circle, Color color, int thickness) => Count("DrawCircle");
        public void DrawBox(BoundingBox box, Color color, int thickness) => Count("DrawBox");
        public void DrawBox(Box box, Color color) => Count("DrawBox");

        // ---- points ---------------------------------------------------------------------------------
        public void DrawPoint(Point3d point, Color color) => Count("DrawPoint");
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => Count("DrawPoint");
        public void DrawPoints(IEnumerable<Point3d> points, PointStyle style, int radius, Color color) => Count("DrawPoints");
        public void DrawPointCloud(PointCloud cloud, float size, Color color) => Count("DrawPointCloud");

        // ---- meshes and breps -------------------------------------------------------------------------
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Count("DrawMeshShaded");
        public void DrawMeshWires(Mesh mesh, Color color, int thickness) => Count("DrawMeshWires");
        public void DrawMeshFalseColors(Mesh mesh) => Count("DrawMeshFalseColors");
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) => Count("DrawBrepShaded");
        public void DrawBrepWires(Brep brep, Color color) => Count("DrawBrepWires");
        public void DrawBrepWires(Brep brep, Color color, int wireDensity) => Count("DrawBrepWires");

        // ---- text and dots ------------------------------------------------------------------------------
        public void DrawDot(TextDot dot, Color fillColor, Color textColor, Color borderColor) { Count("DrawDot"); Text("dot", dot?.Text); }
        public void DrawDot(Point3d worldPosition, string text, Color dotColor, Color textColor) { Count("DrawDot"); Text("dot", text); }

        /// <summary>
        /// The color, the justification and the height are ignored here, while Rhino uses them to
        /// place and size the text. The recorded position is the given point as it stands, so the
        /// row grouping in Describe depends only on that point.
        /// </summary>
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height)
        {
            Count("Draw2dText");
            Text("2d", text, screenCoordinate.X, screenCoordinate.Y);
        }
        /// <summary>Text at the screen point under a world point.</summary>
        public void Draw2dText(string text, Color color, Point3d worldCoordinate, bool middleJustified, int height)
            => Draw2dText(text, color, ToScreen(worldCoordinate), middleJustified, height);

        public void Draw3dText(Text3d text, Color color) { Count("Draw3dText"); Text("3d", text?.Text); }

        // ---- screen-space shapes ---------------------------------------------------------------------------
        public void Draw2dLine(System.Drawing.Point from, System.Drawing.Point to, Color color, float thickness) => Count("Draw2dLine");
        public void Draw2dLine(PointF from, PointF to, Color color, float thickness) => Count("Draw2dLine");
        public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor) => Count("Draw2dRectangle");
    }
}
