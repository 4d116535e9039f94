/*
 * Draws a railing preview in Rhino from caller-supplied mesh groups, glass Breps and baseline
 * curves, and also provides static helpers that turn an engine result into placed Breps. Each
 * setter swaps a group's meshes and recomputes its feature-edge lines once, so the per-frame draw
 * only iterates cached lists. Glass Breps are meshed when set, and each frame only the
 * camera-facing facets are shaded. PostDrawObjects paints groups in a fixed sequence, and
 * CalculateBoundingBox covers the same sources it draws. The helpers copy a unit extrusion or
 * template Breps into plane frames, stretching each copy by its own height or span.
 */
using Rhino.Display;
using Rhino.Geometry;
using System.Drawing;
using System.Linq;

namespace BrabeVik
{
    /// <summary>
    /// Live side-elevation preview conduit.
    /// </summary>
    internal class ZRailingSideConduit : DisplayConduit
    {
        /// <summary>
        /// Each group pairs meshes with precomputed edge lines; a setter replaces both together and
        /// nothing here changes them between rebuilds.
        /// </summary>
        readonly Group _solids = new Group();
        readonly Group _rails = new Group();
        readonly Group _hand = new Group();
        readonly Group _conn = new Group();
        readonly Group _fix = new Group();

        /// <summary>
        /// Fill stores the caller's list reference as is rather than a copy, then derives edges
        /// from it.
        /// </summary>
        public void SetSolids(System.Collections.Generic.List<Mesh> m) { Fill(_solids, m); }
        public void SetRails(System.Collections.Generic.List<Mesh> m) { Fill(_rails, m); }
        public void SetHandrail(System.Collections.Generic.List<Mesh> m) { Fill(_hand, m); }
        public void SetConnectors(System.Collections.Generic.List<Mesh> m) { Fill(_conn, m); }
        public void SetFixings(System.Collections.Generic.List<Mesh> m) { Fill(_fix, m); }

        // Glass/metal are Breps. Meshed once here; the per-frame conduit only
        // picks the facets facing the current view direction, so you can orbit
        // the glass. Cached per rebuild, never per frame.
        System.Collections.Generic.List<Brep> _glassBreps = new System.Collections.Generic.List<Brep>();
        System.Collections.Generic.List<Mesh> _glassMeshes = new System.Collections.Generic.List<Mesh>();

        public void SetGlass(System.Collections.Generic.List<Brep> b)
        {
            // A null argument becomes an empty list so the bounding-box and draw loops can iterate
            // without null checks on the list itself.
            _glassBreps = b ?? new System.Collections.Generic.List<Brep>();
            // Meshing runs here, once per SetGlass call, so the cost is paid on rebuild rather
            // than on every redraw.
            _glassMeshes = ZPreviewMesh.Meshes(_glassBreps, null);
        }

        static readonly DisplayMaterial GlassMat = ZMaterials.Glass;
        static readonly System.Drawing.Color GlassWire = System.Drawing.Color.FromArgb(120, 150, 180);
        static readonly DisplayMaterial MetalMat = ZMaterials.Metal;
        static readonly System.Drawing.Color MetalWire = System.Drawing.Color.FromArgb(80, 80, 85);

        static void Fill(Group g, System.Collections.Generic.List<Mesh> meshes)
        {
            // Edges are rebuilt from scratch so lines from a previous set never linger; null
            // meshes stay in Meshes but add no edges, and later loops skip them.
            g.Meshes = meshes ?? new System.Collections.Generic.List<Mesh>();
            g.Edges = new System.Collections.Generic.List<Line>();
            foreach (var m in g.Meshes)
                if (m != null) g.Edges.AddRange(ZPreviewConduit.FeatureEdges(m));
        }

        /// <summary>
        /// Toggles the inherited Enabled flag; while it is false Rhino does not invoke this
        /// conduit's overrides.
        /// </summary>
        public void SetActive(bool on) { Enabled = on; }

        /// <summary>The Z-line selected in the UI, drawn in the conduit.</summary>
        public System.Collections.Generic.List<Curve> Baselines { get; set; } = new System.Collections.Generic.List<Curve>();
        static readonly System.Drawing.Color BaseCol = System.Drawing.Color.FromArgb(255, 220, 0);

        /// <summary>
        /// Handrail and connector groups share this material and wire colour.
        /// </summary>
        static readonly DisplayMaterial HandMat = new DisplayMaterial(System.Drawing.Color.FromArgb(237, 235, 221));
        static readonly System.Drawing.Color HandWire = System.Drawing.Color.FromArgb(150, 148, 135);
        static readonly DisplayMaterial FixMat = new DisplayMaterial(System.Drawing.Color.FromArgb(27, 23, 23));
        static readonly System.Drawing.Color FixWire = System.Drawing.Color.FromArgb(27, 23, 23);
        // Brackets: place-holders for real hardware, so shown as its own layer.
        readonly Group _metal = new Group();
        readonly Group _bracket = new Group();
        public void SetMetal(System.Collections.Generic.List<Mesh> m) { Fill(_metal, m); }
        public void SetBrackets(System.Collections.Generic.List<Mesh> m) { Fill(_bracket, m); }
        /// <summary>
        /// Brackets reuse the metal material but get their own wire colour so they read as a
        /// separate layer.
        /// </summary>
        static readonly DisplayMaterial BracketMat = ZMaterials.Metal;
        static readonly System.Drawing.Color BracketWire =
            System.Drawing.Color.FromArgb(90, 96, 105);

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            // Passing false asks for the fast, possibly looser box, which is enough for view
            // extents.
            foreach (var g in new[] { _solids, _rails, _hand, _conn, _fix, _metal, _bracket })
                foreach (var m in g.Meshes)
                    if (m != null) e.IncludeBoundingBox(m.GetBoundingBox(false));
            // Glass + guide curve must be inside the view bbox, else the
            // conduit's drawing is clipped off.
            foreach (var b in _glassBreps)
                if (b != null) e.IncludeBoundingBox(b.GetBoundingBox(false));
            foreach (var c in Baselines)
                if (c != null) e.IncludeBoundingBox(c.GetBoundingBox(false));
        }

        /// <summary>
        /// Paint sequence: solids, rails, handrail, connectors, fixings, glass, metal, brackets,
        /// then baselines last.
        /// </summary>
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // Grouped paint. Later on top.
            void Draw(Group grp, DisplayMaterial mat,
                      System.Drawing.Color wire, int width)
            {
                // Meshes are shaded first, then every cached edge is drawn as a line of the given
                // pixel width.
                foreach (var m in grp.Meshes)
                    if (m != null) e.Display.DrawMeshShaded(m, mat);
                foreach (var l in grp.Edges) e.Display.DrawLine(l, wire, width);
            }

            // Structural and frame groups get 2-pixel edges, heavier than the 1-pixel edges of the
            // smaller parts.
            Draw(_solids, ZMaterials.Structural, ZMaterials.StructuralWire, 2);
            Draw(_rails, ZMaterials.Frame, ZMaterials.FrameWire, 2);
            Draw(_hand, HandMat, HandWire, 1);
            Draw(_conn, HandMat, HandWire, 1);
            Draw(_fix, FixMat, FixWire, 1);

            // Glass: per-frame, orbit-aware. Only the faces toward the camera
            // are drawn, refreshed every frame.
            var cam = e.Display.Viewport.CameraDirection;
            // The facet filter must rerun each frame because the camera direction changes as the
            // user orbits; a null result is skipped.
            foreach (var m in _glassMeshes)
            {
                var f = ZPreviewMesh.FrontFaces(m, cam);
                if (f != null) e.Display.DrawMeshShaded(f, GlassMat);
            }
            // Outlines come from the Breps themselves, so they stay complete even though only
            // front facets are shaded.
            foreach (var b in _glassBreps)
                if (b != null) e.Display.DrawBrepWires(b, GlassWire, 1);

            Draw(_metal, MetalMat, MetalWire, 1);
            Draw(_bracket, BracketMat, BracketWire, 1);

            // The Z-line (baseline) under the selection.
            foreach (var c in Baselines)
                if (c != null) e.Display.DrawCurve(c, BaseCol, 2);
        }

        // geometry helpers -----------------

        internal static System.Collections.Generic.IEnumerable<Brep> PostBreps(ZRailingEngine.Result c)
            => Instance(c.UnitExtrusion(c.PostProfile), c.Posts);

        /// <summary>
        /// Same pattern as posts: one copy of the profile extrusion per (frame, height) item,
        /// stretched along z by that height.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<Brep> BalusterBreps(ZRailingEngine.Result c)
            => Instance(c.UnitExtrusion(c.BalusterProfile), c.Balusters);

        /// <summary>
        /// Horizontal bars are stretched along x by their span instead of along z.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<Brep> HorizontalBreps(ZRailingEngine.Result c)
            => InstanceBar(c.UnitBar(c.HorizProfile), c.Horizontals);

        /// <summary>
        /// Lazily yields copies, so nothing is built until enumerated. The scale is applied before
        /// the frame mapping: with h = 0.9 a point at z = 1 goes to z = 0.9, then lands 0.9 along
        /// the target plane's normal.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Brep> Instance(
            Extrusion unit, System.Collections.Generic.List<(Plane frame, double height)> items)
        {
            // A missing profile yields an empty sequence rather than failing.
            if (unit == null) yield break;
            var baseBrep = unit.ToBrep();
            foreach (var (plane, h) in items)
            {
                // Each item transforms a fresh duplicate so transforms never accumulate on the
                // shared base Brep.
                var brep = baseBrep.DuplicateBrep();
                brep.Transform(Transform.PlaneToPlane(Plane.WorldXY, plane) *
                               Transform.Scale(Plane.WorldXY, 1.0, 1.0, h));
                yield return brep;
            }
        }

        /// <summary>
        /// Same as Instance but scales x by span; the span is used unclamped here, unlike
        /// PlaceScaled.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Brep> InstanceBar(
            Extrusion unit, System.Collections.Generic.List<(Plane frame, double span)> items)
        {
            if (unit == null) yield break;
            var baseBrep = unit.ToBrep();
            foreach (var (plane, span) in items)
            {
                var brep = baseBrep.DuplicateBrep();
                brep.Transform(Transform.PlaneToPlane(Plane.WorldXY, plane) *
                               Transform.Scale(Plane.WorldXY, span, 1.0, 1.0));
                yield return brep;
            }
        }

        /// <summary>
        /// Copies every non-null template Brep into every frame, frame by frame: 3 frames and 2
        /// templates give 6 Breps.
        /// </summary>
        internal static System.Collections.Generic.List<Brep> Place(
            System.Collections.Generic.List<Brep> template,
            System.Collections.Generic.List<Plane> frames)
        {
            var outList = new System.Collections.Generic.List<Brep>();
            // With an empty template the frames are ignored and an empty list comes back.
            if (template.Count == 0) return outList;
            foreach (var frame in frames)
            {
                var xf = Transform.PlaneToPlane(Plane.WorldXY, frame);
                foreach (var src in template)
                {
                    if (src == null) continue;
                    var b = src.DuplicateBrep();
                    b.Transform(xf);
                    outList.Add(b);
                }
            }
            return outList;
        }

        /// <summary>
        /// Each template copy is scaled along x by its own span,
        /// so two different spans get two differently-scaled copies.
        /// </summary>
        internal static System.Collections.Generic.List<Brep> PlaceScaled(
            System.Collections.Generic.List<Brep> template,
            System.Collections.Generic.List<(Plane frame, double span)> frames)
        {
            var outList = new System.Collections.Generic.List<Brep>();
            if (template.Count == 0) return outList;
            foreach (var (frame, span) in frames)
            {
                // The span is clamped to at least 1e-6 so a zero or negative span cannot collapse
                // or mirror the copy; a span of -2 becomes 1e-6.
                var xf = Transform.PlaneToPlane(Plane.WorldXY, frame) *
                         Transform.Scale(Plane.WorldXY, System.Math.Max(span, 1e-6), 1.0, 1.0);
                foreach (var src in template)
                {
                    if (src == null) continue;
                    var b = src.DuplicateBrep();
                    b.Transform(xf);
                    outList.Add(b);
                }
            }
            return outList;
        }

        /// <summary>All cap solids: one template per distinct height, placed at
        /// that height.</summary>
        internal static System.Collections.Generic.List<Brep> PostTopBreps(
            ZRailingEngine.Result c, double inch)
        {
            var outList = new System.Collections.Generic.List<Brep>();
            if (c.PostTopProfile == null || c.PostTopFrames.Count == 0) return outList;
            // Rises are rounded to 3 decimals before grouping, so 1.0004 and 1.0001 share one
            // template built for rise 1.0, and the template is built once per group rather than
            // per frame.
            foreach (var g in c.PostTopFrames.GroupBy(f => System.Math.Round(f.rise, 3)))
            {
                var template = ZRailingEngine.BuildPostTopTemplate(
                    c.PostTopProfile, c.PostTopFitH, inch, g.Key);
                // A group whose template comes back empty contributes nothing, and the loop moves
                // on to the next rise.
                if (template.Count == 0) continue;
                outList.AddRange(Place(template, g.Select(f => f.pl).ToList()));
            }
            return outList;
        }

        /// <summary>Glass channel + clips + cap detail, as Breps.</summary>
        internal static System.Collections.Generic.List<Brep> FixingBreps(ZRailingSideEngine.Result r)
        {
            var c = r.Core;
            // The channel list is copied into a new list, so appending clips and caps leaves
            // c.GlassChannel untouched; the output order is channel, clips, caps.
            var outList = new System.Collections.Generic.List<Brep>(c.GlassChannel);
            outList.AddRange(Place(c.ClipTemplate, c.ClipFrames));
            outList.AddRange(PostTopBreps(c, r.Inch));
            return outList;
        }

        /// <summary>
        /// Plain holder whose fields are public and replaced wholesale by Fill.
        /// </summary>
        sealed class Group
        {
            public System.Collections.Generic.List<Mesh> Meshes = new System.Collections.Generic.List<Mesh>();
            public System.Collections.Generic.List<Line> Edges = new System.Collections.Generic.List<Line>();
        }
    }
}
