/*
 * Section marks are polyline curves whose attribute user strings record a section id, a plane
 * normal, a keep side and target object ids. This class reads those strings into ZSectionData
 * entries in ZSectionState.Sections, builds the cut meshes that get drawn, and writes the strings
 * back when a section is edited. Document events only set a flag and hook RhinoApp.Idle, so a
 * burst of adds, replacements or deletes leads to a single ReconcileFromDocument pass on the next
 * idle. SyncHide then hides the source objects of visible sections and records in HiddenByUs which
 * ones it hid, so only those are shown again later.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.UI;

namespace BrabeVik
{
    public static class ZSectionManager
    {
        /// <summary>
        /// User-string keys holding a mark's section data; RemoveSection clears exactly this set,
        /// so any key added here must be added to its array too.
        /// </summary>
        const string K_Tag = "zSection";
        const string K_Id = "zSection:id";
        const string K_Nx = "zSection:nx";
        const string K_Ny = "zSection:ny";
        const string K_Nz = "zSection:nz";
        const string K_Keep = "zSection:keep";
        const string K_Targets = "zSection:targets";

        /// <summary>
        /// Pending-reconcile flag plus whether OnIdle is currently subscribed; together they
        /// collapse many requests into one reconcile per idle.
        /// </summary>
        static bool _reconcileRequested;
        static bool _idleHooked;

        /// <summary>
        /// While true, RequestReconcile does nothing, and requests raised in that time are dropped
        /// rather than deferred.
        /// </summary>
        public static bool SuppressAuto;
        public static readonly Color DefaultMarkColor = Color.FromArgb(129, 1, 0);

        public const string SectionLayerName = "zSection";

        public static int EnsureSectionLayer(RhinoDoc doc) =>
            ZLayers.EnsureToolLayer(doc, SectionLayerName, Color.Black, false);

        /// <summary>
        /// The normal is written with the round-trip "R" format in invariant culture, so
        /// ParseDouble reads back the same double on any locale. Only the sign of keepSign
        /// survives, with zero stored as "1". An empty targets sequence is stored as an empty
        /// string.
        /// </summary>
        public static void StampMark(ObjectAttributes attr, Guid sectionId,
            Vector3d normal, int keepSign, IEnumerable<Guid> targets)
        {
            var inv = CultureInfo.InvariantCulture;
            attr.SetUserString(K_Tag, "1");
            attr.SetUserString(K_Id, sectionId.ToString());
            attr.SetUserString(K_Nx, normal.X.ToString("R", inv));
            attr.SetUserString(K_Ny, normal.Y.ToString("R", inv));
            attr.SetUserString(K_Nz, normal.Z.ToString("R", inv));
            attr.SetUserString(K_Keep, keepSign >= 0 ? "1" : "-1");
            attr.SetUserString(K_Targets, string.Join(",", targets));
        }

        /// <summary>
        /// Returns null unless the object is tagged "1" and its geometry is a curve convertible to
        /// a polyline of at least two points. An unreadable id gives Guid.Empty, any keep value
        /// other than "-1" gives 1, and unparsable target tokens are skipped.
        /// </summary>
        public static ZSectionData BuildData(RhinoObject obj)
        {
            if (obj == null) return null;
            var attr = obj.Attributes;
            if (attr.GetUserString(K_Tag) != "1") return null;

            if (!TryGetPolyline(obj.Geometry, out var pl) || pl.Count < 2) return null;

            var s = new ZSectionData
            {
                SectionId = ReadGuid(attr.GetUserString(K_Id)),
                MarkId = obj.Id,
                Mark = pl,
                KeepSign = attr.GetUserString(K_Keep) == "-1" ? -1 : 1,
                LabelIndex = ZSectionLabel.Read(attr)
            };
            var nx = ParseDouble(attr.GetUserString(K_Nx));
            var ny = ParseDouble(attr.GetUserString(K_Ny));
            var nz = ParseDouble(attr.GetUserString(K_Nz));
            var n = new Vector3d(nx, ny, nz);
            // Missing components parse as 0; if all three are missing the zero vector falls back
            // to world Z, e.g. "", "", "" gives (0,0,1).
            s.PlaneNormal = n.IsValid && !n.IsZero ? n : Vector3d.ZAxis;

            foreach (var tok in (attr.GetUserString(K_Targets) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (Guid.TryParse(tok, out var g)) s.Targets.Add(g);

            return s;
        }

        /// <summary>
        /// Only curves qualify; pl is set to an empty polyline first so it is never unassigned when
        /// geo is not a curve.
        /// </summary>
        static bool TryGetPolyline(GeometryBase geo, out Polyline pl)
        {
            pl = new Polyline();
            return geo is Curve c && c.TryGetPolyline(out pl);
        }

        static Guid ReadGuid(string s) => Guid.TryParse(s, out var g) ? g : Guid.Empty;

        /// <summary>
        /// Rebuilds the cached result: clears the previous payload and box, meshes every target
        /// still in the document, and cuts each mesh with one knife built from the mark and the
        /// union box of all target meshes. It returns with an empty payload when there is no
        /// document, no target, a mark under two points, or no usable mesh.
        /// </summary>
        public static void Recompute(RhinoDoc doc, ZSectionData s)
        {
            s.ClearPayload();
            s.TargetBox = BoundingBox.Empty;
            if (doc == null || s.Targets.Count == 0 || s.Mark.Count < 2) return;

            var parts = new List<(Mesh m, Rhino.Display.DisplayMaterial src, Rhino.Display.DisplayMaterial render, Rhino.Display.DisplayMaterial ghost, Color wire)>();
            foreach (var id in s.Targets)
            {
                var obj = doc.Objects.FindId(id);
                if (obj == null) continue;
                var baseCol = obj.Attributes.DrawColor(doc);
                // Near-black colours, with every channel below 8, are replaced by light grey, e.g.
                // (3,0,5) becomes (210,210,210).
                var wire = baseCol.R < 8 && baseCol.G < 8 && baseCol.B < 8
                    ? Color.FromArgb(210, 210, 210) : baseCol;
                var src = new Rhino.Display.DisplayMaterial(wire);
                Rhino.Display.DisplayMaterial render;
                // Uses the object's render material when there is one; if the lookup returns null
                // or throws, the wire-coloured material is used instead.
                try { var m = obj.GetMaterial(true); render = (m != null) ? new Rhino.Display.DisplayMaterial(m) : src; }
                catch { render = src; }
                // Same colour with a transparency of 0.7.
                var ghost = new Rhino.Display.DisplayMaterial(wire, 0.7);
                bool anyMesh = false;
                foreach (var m in GetRenderMeshes(obj))
                {
                    if (m == null || m.Faces.Count == 0) continue;
                    parts.Add((m, src, render, ghost, wire));
                    s.TargetBox.Union(m.GetBoundingBox(false));
                    anyMesh = true;
                }
                // Only targets that produced at least one non-empty mesh go into Previewed, so
                // SyncHide never hides an object whose cut is not drawn.
                if (anyMesh) s.Previewed.Add(id);
            }
            // An empty union means nothing could be meshed, so no knife is built.
            if (!s.TargetBox.IsValid) return;

            var knife = ZSectionEngine.BuildKnife(s.Mark, s.PlaneNormal, s.TargetBox);
            foreach (var (m, src, render, ghost, col) in parts)
            {
                var cut = ZSectionEngine.CutOpen(m, knife, s.Mark, s.PlaneNormal, s.KeepSign);
                foreach (var k in cut.KeptParts)
                    s.Solids.Add(new ZSectionData.DrawPart { Geo = k, Material = src, RenderMaterial = render, Ghosted = ghost, Wire = col });
                s.Outline.AddRange(cut.Outline);
            }
        }

        /// <summary>
        /// Mesh objects are used as they are; other objects use their existing meshes, and if none
        /// exist fast render meshes are created once and read again. Returns an empty list for null
        /// or when meshing still yields nothing.
        /// </summary>
        static List<Mesh> GetRenderMeshes(RhinoObject obj)
        {
            var list = new List<Mesh>();
            if (obj == null) return list;

            if (obj.Geometry is Mesh m0) { list.Add(m0); return list; }

            var meshes = obj.GetMeshes(MeshType.Any);
            if (meshes == null || meshes.Length == 0)
            {
                obj.CreateMeshes(MeshType.Any, MeshingParameters.FastRenderMesh, false);
                meshes = obj.GetMeshes(MeshType.Any);
            }
            if (meshes != null)
                foreach (var m in meshes) if (m != null) list.Add(m);
            return list;
        }

        public static void ReconcileFromDocument(RhinoDoc doc)
        {
            if (doc == null) return;

            var markObjs = new List<RhinoObject>();
            // Locked objects are included, so locked marks are still found.
            var es = new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = true };
            foreach (var o in doc.Objects.GetObjectList(es))
            {
                if (o.Attributes.GetUserString(K_Tag) != "1") continue;
                if (!TryGetPolyline(o.Geometry, out var pl) || pl.Count < 2) continue;
                markObjs.Add(o);
            }

            // The section layer is created only if a mark exists; -1 turns off the layer check
            // below.
            var layerIdx = markObjs.Count > 0 ? EnsureSectionLayer(doc) : -1;

            var byId = new Dictionary<Guid, RhinoObject>();
            foreach (var o in markObjs)
            {
                var sid = ReadGuid(o.Attributes.GetUserString(K_Id));
                // An id already seen in this pass counts as a duplicate, so the second of two
                // marks sharing an id, e.g. a copied mark, gets a new Guid and becomes its own
                // section.
                bool needId = sid == Guid.Empty || byId.ContainsKey(sid);
                bool needLayer = layerIdx >= 0 && o.Attributes.LayerIndex != layerIdx;
                if (needId || needLayer)
                {
                    if (needId) sid = Guid.NewGuid();
                    var fixedAttr = o.Attributes.Duplicate();
                    if (needId) fixedAttr.SetUserString(K_Id, sid.ToString());
                    if (needLayer) fixedAttr.LayerIndex = layerIdx;
                    doc.Objects.ModifyAttributes(o, fixedAttr, true);
                }
                byId[sid] = o;
            }

            bool changed = false;
            // Sections with no mark left are dropped; ToList allows removing from the dictionary
            // inside the loop.
            foreach (var gone in ZSectionState.Sections.Keys.ToList())
                if (!byId.ContainsKey(gone)) { ZSectionState.Sections.Remove(gone); changed = true; }

            foreach (var kv in byId)
            {
                var parsed = BuildData(kv.Value);
                if (parsed == null) continue;
                // Keeps the id chosen above, which can differ from the id string BuildData read
                // from o's attributes.
                parsed.SectionId = kv.Key;

                if (!ZSectionState.Sections.TryGetValue(kv.Key, out var live))
                {
                    ZSectionState.Sections[kv.Key] = parsed;
                    Recompute(doc, parsed);
                    changed = true;
                    continue;
                }

                // An existing section is replaced and recomputed only if its mark object, keep
                // side, target order or any vertex (beyond 1e-9) differs; otherwise the live entry
                // and its cached payload stay.
                bool sameMark = live.MarkId == parsed.MarkId
                    && live.KeepSign == parsed.KeepSign
                    && live.Targets.SequenceEqual(parsed.Targets)
                    && !PolylineChanged(live.Mark, parsed.Mark);
                if (!sameMark)
                {
                    ZSectionState.Sections[kv.Key] = parsed;
                    Recompute(doc, parsed);
                    changed = true;
                }
            }

            // Every mark that has a section is unlocked.
            foreach (var s in ZSectionState.Sections.Values)
                ZSectionHub.UnlockMark(doc, s.MarkId);

            SyncHide(doc);
            RefreshConduit(doc);
            if (changed) doc.Views.Redraw();
        }

        public static void RefreshConduit(RhinoDoc doc)
        {
            // The conduit runs only while at least one section exists.
            ZSectionConduit.Instance.Enabled = ZSectionState.Sections.Count > 0;
            doc?.Views.Redraw();
        }

        /// <summary>
        /// Undo recording is switched off so these show and hide calls add no undo steps, and the
        /// earlier setting is restored at the end.
        /// </summary>
        public static void SyncHide(RhinoDoc doc)
        {
            if (doc == null) return;

            var wantHidden = new HashSet<Guid>();
            foreach (var s in ZSectionState.Sections.Values)
                if (s.Visible)
                    foreach (var g in s.Previewed) wantHidden.Add(g);

            bool wasUndo = doc.UndoRecordingEnabled;
            doc.UndoRecordingEnabled = false;
            foreach (var g in wantHidden)
                if (!ZSectionState.HiddenByUs.Contains(g))
                {
                    var o = doc.Objects.FindId(g);
                    // Only normal objects are hidden, and the id is recorded only when Hide
                    // succeeds, so objects that are already hidden or locked are not tracked and
                    // are never reshown here.
                    if (o != null && o.IsNormal && doc.Objects.Hide(g, true))
                        ZSectionState.HiddenByUs.Add(g);
                }
            // Objects this class hid that no visible section needs any more are shown and
            // forgotten; objects hidden by anything else stay hidden.
            foreach (var g in ZSectionState.HiddenByUs.ToList())
                if (!wantHidden.Contains(g)) { doc.Objects.Show(g, true); ZSectionState.HiddenByUs.Remove(g); }
            doc.UndoRecordingEnabled = wasUndo;
        }

        /// <summary>
        /// Writes data's fields back onto the mark and then recomputes; FlipByMark depends on this
        /// to persist the new KeepSign.
        /// </summary>
        public static void Restamp(RhinoDoc doc, RhinoObject obj, ZSectionData data)
        {
            var attr = obj.Attributes.Duplicate();
            StampMark(attr, data.SectionId, data.PlaneNormal, data.KeepSign, data.Targets);
            doc.Objects.ModifyAttributes(obj, attr, true);
            Recompute(doc, data);
            RefreshConduit(doc);
            doc.Views.Redraw();
        }

        /// <summary>
        /// Matches on the mark object id, not the section id, by a linear scan; returns null when
        /// no section uses that mark.
        /// </summary>
        public static ZSectionData FindById(Guid markId)
        {
            foreach (var s in ZSectionState.Sections.Values)
                if (s.MarkId == markId) return s;
            return null;
        }

        public static void FlipByMark(RhinoDoc doc, Guid markId)
        {
            var s = FindById(markId);
            var obj = doc.Objects.FindId(markId);
            if (s == null || obj == null) return;
            // Negating toggles between 1 and -1.
            s.KeepSign = -s.KeepSign;
            Restamp(doc, obj, s);
        }

        public static void UpdateByMark(RhinoDoc doc, Guid markId)
        {
            var s = FindById(markId);
            var obj = doc.Objects.FindId(markId);
            if (s == null || obj == null) return;
            // If the mark is no longer a usable polyline, the previous polyline stays and the cut
            // is recomputed with it.
            if (TryGetPolyline(obj.Geometry, out var pl) && pl.Count >= 2) s.Mark = pl;
            Recompute(doc, s);
            SyncHide(doc);
            RefreshConduit(doc);
            doc.Views.Redraw();
        }

        public static void SetMarkColor(RhinoDoc doc, Guid markId, Color c)
        {
            var obj = doc.Objects.FindId(markId);
            if (obj == null) return;
            var a = obj.Attributes.Duplicate();
            // Switches the colour source to the object itself so ObjectColor takes effect.
            a.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
            a.ObjectColor = c;
            doc.Objects.ModifyAttributes(obj, a, true);
            doc.Views.Redraw();
        }

        public static void SetTargets(RhinoDoc doc, Guid markId, IEnumerable<Guid> targets)
        {
            var s = FindById(markId);
            var obj = doc.Objects.FindId(markId);
            if (s == null || obj == null) return;

            s.Targets.Clear();
            // Distinct drops repeats and keeps first-seen order, e.g. A,B,A becomes A,B, which
            // matters because reconcile compares targets in order.
            s.Targets.AddRange(targets.Distinct());

            var attr = obj.Attributes.Duplicate();
            StampMark(attr, s.SectionId, s.PlaneNormal, s.KeepSign, s.Targets);
            doc.Objects.ModifyAttributes(obj, attr, true);

            Recompute(doc, s);
            SyncHide(doc);
            RefreshConduit(doc);
            doc.Views.Redraw();
        }

        /// <summary>
        /// Shows everything this class hid but leaves each section's Visible flag alone, so the
        /// next SyncHide hides those objects again.
        /// </summary>
        public static void ShowAllPreviews(RhinoDoc doc)
        {
            if (doc == null) return;
            foreach (var g in ZSectionState.HiddenByUs.ToList())
                doc.Objects.Show(g, true);
            ZSectionState.HiddenByUs.Clear();
            doc.Views.Redraw();
        }

        /// <summary>
        /// Remove returns true only for ids this class hid, so only those are shown.
        /// </summary>
        public static void ShowSectionTargets(RhinoDoc doc, Guid markId)
        {
            var s = FindById(markId);
            if (s == null) return;
            foreach (var g in s.Previewed)
                if (ZSectionState.HiddenByUs.Remove(g))
                    doc.Objects.Show(g, true);
            doc.Views.Redraw();
        }

        public static void ToggleVisible(RhinoDoc doc, Guid markId)
        {
            var s = FindById(markId);
            if (s == null) return;
            s.Visible = !s.Visible;
            SyncHide(doc);
            doc.Views.Redraw();
        }

        /// <summary>
        /// Forgets the section and clears its user strings (null removes a key) but leaves the
        /// curve in the document; without the tag, reconcile no longer treats it as a mark.
        /// SyncHide runs after the removal so its targets are shown again.
        /// </summary>
        public static void RemoveSection(RhinoDoc doc, Guid markId)
        {
            var s = FindById(markId);
            if (s != null) ZSectionState.Sections.Remove(s.SectionId);
            SyncHide(doc);

            var obj = doc.Objects.FindId(markId);
            if (obj != null)
            {
                var attr = obj.Attributes.Duplicate();
                foreach (var k in new[] { K_Tag, K_Id, K_Nx, K_Ny, K_Nz, K_Keep, K_Targets })
                    attr.SetUserString(k, null);
                doc.Objects.ModifyAttributes(obj, attr, true);
            }
            RefreshConduit(doc);
        }

        public static void DeleteByMark(RhinoDoc doc, Guid markId)
        {
            var s = FindById(markId);
            if (s != null) ZSectionState.Sections.Remove(s.SectionId);
            SyncHide(doc);
            var obj = doc.Objects.FindId(markId);
            if (obj != null)
            {
                // Unlocks the mark before deleting it.
                ZSectionHub.UnlockMark(doc, markId);
                doc.Objects.Delete(obj, true);
            }
            RefreshConduit(doc);
            doc.Views.Redraw();
        }

        public static void OnEndOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            // Sections cached from the previous document are cleared before the deferred reconcile
            // rebuilds them from the one just opened.
            ZSectionState.Sections.Clear();
            RequestReconcile();
        }
        /// <summary>
        /// Each document event only schedules a reconcile instead of running one on the spot.
        /// </summary>
        public static void OnAddRhinoObject(object sender, RhinoObjectEventArgs e) => RequestReconcile();
        public static void OnObjectReplaced(object sender, RhinoReplaceObjectEventArgs e) => RequestReconcile();
        public static void OnDeleteRhinoObject(object sender, RhinoObjectEventArgs e) => RequestReconcile();
        public static void OnUndeleteRhinoObject(object sender, RhinoObjectEventArgs e) => RequestReconcile();
        public static void OnCommandEnd(object sender, Rhino.Commands.CommandEventArgs e) => RequestReconcile();

        /// <summary>
        /// Repeated calls before the next idle set the same flag and subscribe only once.
        /// </summary>
        public static void RequestReconcile()
        {
            if (SuppressAuto) return;
            _reconcileRequested = true;
            if (!_idleHooked)
            {
                RhinoApp.Idle += OnIdle;
                _idleHooked = true;
            }
        }

        static void OnIdle(object sender, EventArgs e)
        {
            // Unsubscribes first, so each subscription handles at most one idle, and reconciles
            // the active document.
            RhinoApp.Idle -= OnIdle;
            _idleHooked = false;
            if (!_reconcileRequested) return;
            _reconcileRequested = false;
            ReconcileFromDocument(RhinoDoc.ActiveDoc);
        }

        /// <summary>
        /// Compares vertices in order with a 1e-9 tolerance; a different count or a reversed point
        /// order counts as changed.
        /// </summary>
        static bool PolylineChanged(Polyline a, Polyline b)
        {
            if (a.Count != b.Count) return true;
            for (int i = 0; i < a.Count; i++)
                if (a[i].DistanceTo(b[i]) > 1e-9) return true;
            return false;
        }

        /// <summary>
        /// Returns 0 for null, empty or unparsable input.
        /// </summary>
        internal static double ParseDouble(string s)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }
    }
}
