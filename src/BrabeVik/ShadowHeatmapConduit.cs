using Rhino.Display;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace BrabeVik
{
    /// <summary>
    /// DisplayConduit drawing all targets' per-component heatmaps in the viewport.
    /// </summary>
    public class ShadowHeatmapConduit : DisplayConduit
    {
        /// <summary>
        /// The dialog assigns its own list instance, so targets added to or removed from that list
        /// show up here without reassigning.
        /// </summary>
        public List<ShadowTarget> Targets;

        // Heatmap display filters (from the dialog's HEATMAP options):
        //   ShowMapResult    — master switch: component map visible at all
        //   ShowGridDivisions — overlay each target's component grid as wireframe
        //   HighlightPassing — color cells by pass/fail against MinSunHours instead of raw hours
        //   MinSunHours      — hour threshold for the highlight mode
        public bool ShowMapResult = false;
        public bool ShowGridDivisions = false;
        public bool HighlightPassing = false;
        public double MinSunHours;

        // "Blur Gradient" checkbox: false = HARD cells (FlattenPerFace + DrawMeshFalseColors),
        // true = SOFT gradient (direct DrawMeshFalseColors on the grid mesh with per-vertex
        // interpolation across all faces).
        public bool BlurGradient = false;

        // Active colormap stops, supplied by ShadowStudyDialog. null falls back to grayscale.
        public System.Collections.Generic.IReadOnlyList<ZElevationEngine.Stop> Stops;

        internal static readonly System.Drawing.Color PassHighlightColor = ZTheme.StatusGoodSD;
        internal static readonly System.Drawing.Color FailHighlightColor  = ZTheme.StatusFailSD;

        internal static readonly ZElevationEngine.Stop[] DefaultStops = new[]
        {
            new ZElevationEngine.Stop(0, System.Drawing.Color.White),
            new ZElevationEngine.Stop(1, System.Drawing.Color.Black),
        };

        Rhino.RhinoDoc _doc;

        /// <summary>Triggers viewport redraw.</summary>
        public void Refresh() => _doc?.Views.Redraw();
        public void SetDoc(Rhino.RhinoDoc doc) => _doc = doc;

        /// <summary>
        /// Tiny Z-offset to avoid z-fighting with the target surface.
        /// Reads the doc's unit scale so the offset is a fixed inch regardless of doc units.
        /// </summary>
        Mesh NudgeCopy(Mesh source)
        {
            // The offset goes onto a fresh duplicate each redraw, so it never builds up on the
            // cached mesh.
            var copy = source.DuplicateMesh();
            double unitScale = _doc != null
                ? Rhino.RhinoMath.UnitScale(Rhino.UnitSystem.Inches, _doc.ModelUnitSystem)
                : 1.0;
            // The offset is along world Z only, so on vertical surfaces it moves sideways and does
            // not lift the mesh off the surface.
            var nudge = new Vector3f(0f, 0f, (float)unitScale);
            for (int i = 0; i < copy.Vertices.Count; i++)
                copy.Vertices[i] += nudge;
            return copy;
        }

        /// <summary>
        /// values is indexed by source vertex index and must cover every vertex. Each cell gets its
        /// own four vertices, so neighbouring cells never blend colours.
        /// </summary>
        internal static Mesh FlattenPerFace(Mesh source, double[] values, double minVal, double span,
                                            IReadOnlyList<ZElevationEngine.Stop> stops = null,
                                            double hourRangeSpan = 0,
                                            double? minSunHours = null)
        {
            var r = new Mesh();
            int f = source.Faces.Count;
            for (int i = 0; i < f; i++)
            {
                var face = source.Faces[i];
                // On a triangle face D equals C, so C's value counts twice in the average and the
                // cell becomes a degenerate quad.
                double avg = (values[face.A] + values[face.B] + values[face.C] + values[face.D]) / 4.0;
                System.Drawing.Color color;
                if (minSunHours.HasValue)
                {
                    // Pass when the rest of the hour range left over by the value reaches the threshold.
                    bool pass = (hourRangeSpan - avg) >= minSunHours.Value - 1e-9;
                    color = pass ? PassHighlightColor : FailHighlightColor;
                }
                else
                {
                    color = ColorAt(avg, minVal, span, stops);
                }
                int i0 = r.Vertices.Add(source.Vertices[face.A]);
                int i1 = r.Vertices.Add(source.Vertices[face.B]);
                int i2 = r.Vertices.Add(source.Vertices[face.C]);
                int i3 = r.Vertices.Add(source.Vertices[face.D]);
                r.Faces.AddFace(i0, i1, i2, i3);
                r.VertexColors.Add(color);
                r.VertexColors.Add(color);
                r.VertexColors.Add(color);
                r.VertexColors.Add(color);
            }
            return r;
        }

        internal static System.Drawing.Color ColorAt(double value, double minVal, double span,
                                                    IReadOnlyList<ZElevationEngine.Stop> stops = null)
        {
            // Callers must pass a positive span; PostDrawObjects never passes less than 1e-9. For
            // example, a value of 3 with min 0 and span 6 gives t = 0.5.
            double t = System.Math.Clamp((value - minVal) / span, 0.0, 1.0);
            if (stops == null || stops.Count == 0) stops = DefaultStops;
            return ZElevationEngine.Sample(stops, t);
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBox(e);
            if (!Enabled || Targets == null) return;
            foreach (var t in Targets)
            {
                // This prefers the sample mesh over the preview mesh, the same choice the grid
                // overlay draws from.
                var src = t.SamplesCache?.mesh ?? t.PreviewMesh;
                if (src != null) e.IncludeBoundingBox(src.GetBoundingBox(true));
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (!Enabled || Targets == null) return;

            // Grid division overlay — draw the component grid as a wireframe on each target so
            // the user can see how the sampling surface is discretized.
            if (ShowGridDivisions)
            {
                foreach (var t in Targets)
                {
                    var src = t.SamplesCache?.mesh ?? t.PreviewMesh;
                    if (src == null) continue;
                    var displayCopy = NudgeCopy(src);
                    e.Display.DrawMeshWires(displayCopy, ZTokens.GuideColor, 1);
                }
            }

            if (!ShowMapResult) return;

            foreach (var t in Targets)
            {
                if (t.ResultPointHours == null) continue;
                if (t.SamplesCache is not { } cache) continue;
                var src = cache.mesh;
                var values = t.ResultPointHours;
                // A length mismatch means the results belong to another mesh. Skipping avoids
                // indexing past either array.
                if (values.Length != src.Vertices.Count) continue;

                // Each target is coloured from 0 up to its own maximum, so colours are not
                // comparable across targets. The 1e-9 floor keeps the span positive when every
                // value is 0.
                double maxVal = values.Length == 0 ? 1.0 : System.Math.Max(1e-9, values.Max());
                var displayCopy = NudgeCopy(src);
                // Pass/fail colouring replaces the gradient in both hard and soft modes.
                double? minHours = HighlightPassing ? MinSunHours : null;
                if (BlurGradient)
                {
                    // SOFT mode — per-vertex gradient drawn directly on the grid mesh.
                    displayCopy.VertexColors.Clear();
                    for (int i = 0; i < values.Length; i++)
                    {
                        if (minHours.HasValue)
                        {
                            bool pass = (t.ResultHourRangeSpan - values[i]) >= minHours.Value - 1e-9;
                            displayCopy.VertexColors.Add(pass ? PassHighlightColor : FailHighlightColor);
                        }
                        else
                        {
                            displayCopy.VertexColors.Add(ColorAt(values[i], 0, maxVal, Stops));
                        }
                    }
                    e.Display.DrawMeshFalseColors(displayCopy);
                }
                else
                {
                    // HARD mode — flat cells per grid cell via FlattenPerFace + DrawMeshFalseColors.
                    var hard = FlattenPerFace(displayCopy, values, 0, maxVal, Stops, t.ResultHourRangeSpan, minHours);
                    e.Display.DrawMeshFalseColors(hard);
                }
            }
        }
    }
}
