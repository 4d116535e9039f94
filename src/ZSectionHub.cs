/*
 * Presents clip sections and cut sections, each held in its own state store, as one list with one
 * set of actions. All merges both stores into entries, applies user-set names and a user order,
 * and prunes names and order ids whose marks are gone. The action methods route each entry to the
 * matching manager by IsCut. The class also converts a clip to a cut and opens ZSectionManagerForm
 * when a mark is double-clicked. It snaps transformed marks back on Idle and locks or unlocks
 * objects around editing one mark, with undo recording switched off.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using BrabeVik.Commands;

namespace BrabeVik
{
    /// <summary>
    /// One row of the merged list: MarkId keys both the custom names and the order, and IsCut picks
    /// which manager an action goes to.
    /// </summary>
    public class ZSectionEntry
    {
        public Guid   MarkId;
        public bool   IsCut;
        public bool   Visible = true;
        public int    TargetCount;
        public string Name = "";
        public string Label = "";
        public BoundingBox Bounds = BoundingBox.Empty;
    }


    public static class ZSectionHub
    {
        /// <summary>
        /// The one mark OnBeforeTransform lets move; Guid.Empty leaves every section mark held in
        /// place.
        /// </summary>
        public static Guid EditingMark = Guid.Empty;

        /// <summary>
        /// User order of mark ids; All drops ids that are gone and appends new ones before sorting
        /// by it.
        /// </summary>
        private static readonly List<Guid> _order = new List<Guid>();

        private static readonly Dictionary<Guid, string> _customNames = new Dictionary<Guid, string>();

        public static void Reorder(List<Guid> newOrder)
        {
            _order.Clear();
            _order.AddRange(newOrder);
        }

        public static void SetName(Guid markId, string name)
        {
            // Blank or whitespace input removes the custom name, so the entry falls back to its
            // letter name.
            if (string.IsNullOrWhiteSpace(name)) _customNames.Remove(markId);
            else                                 _customNames[markId] = name.Trim();
        }

        public static List<ZSectionEntry> All()
        {
            List<ZSectionEntry> list = new List<ZSectionEntry>();
            foreach (ZSectionData d in ZSectionState.Sections.Values)
            {
                string L = ZSectionLabel.Letter(d.LabelIndex);
                // Default name is the label letter pair, e.g. index 1 gives B–B'.
                list.Add(new ZSectionEntry { MarkId = d.MarkId, IsCut = false, Visible = d.Visible,
                    TargetCount = d.Targets.Count, Name = L + "–" + L + "'",
                    Label = "   [Clip]  (" + d.Targets.Count + " obj)" + (d.Visible ? "" : "  (hidden)"),
                    Bounds = d.Mark.BoundingBox });
            }
            foreach (ZSectionCutData d in ZSectionCutState.Sections.Values)
            {
                string L = ZSectionLabel.Letter(d.LabelIndex);
                list.Add(new ZSectionEntry { MarkId = d.MarkId, IsCut = true, Visible = d.Visible,
                    TargetCount = d.Targets.Count, Name = L + "–" + L + "'",
                    Label = "   [Cut]   (" + d.Targets.Count + " obj)" + (d.Visible ? "" : "  (hidden)"),
                    Bounds = d.Mark.BoundingBox });
            }

            foreach (ZSectionEntry e in list)
            {
                if (_customNames.TryGetValue(e.MarkId, out string custom)) e.Name = custom;
            }

            HashSet<Guid> known = new HashSet<Guid>(list.Select(e => e.MarkId));

            // Names and order ids for marks absent from both stores are dropped here, so both
            // collections track only current marks.
            foreach (Guid stale in _customNames.Keys.Where(k => !known.Contains(k)).ToList())
                _customNames.Remove(stale);
            _order.RemoveAll(id => !known.Contains(id));
            foreach (Guid id in known)
                if (!_order.Contains(id)) _order.Add(id);

            // Every listed id is in _order by now, so the rank lookup inside the sort cannot miss.
            Dictionary<Guid, int> rank = new Dictionary<Guid, int>();
            for (int i = 0; i < _order.Count; i++) rank[_order[i]] = i;
            list.Sort((a, b) => rank[a.MarkId].CompareTo(rank[b.MarkId]));
            return list;
        }

        public static void SetSuppress(bool on)
        {
            ZSectionManager.SuppressAuto    = on;
            ZSectionCutManager.SuppressAuto = on;
        }

        public static void ReconcileAll(RhinoDoc doc)
        {
            ZSectionManager.ReconcileFromDocument(doc);
            ZSectionCutManager.ReconcileFromDocument(doc);
        }

        public static void Flip(RhinoDoc doc, ZSectionEntry e)
        {
            if (e.IsCut) ZSectionCutManager.FlipByMark(doc, e.MarkId);
            else         ZSectionManager.FlipByMark(doc, e.MarkId);
        }

        public static void Update(RhinoDoc doc, ZSectionEntry e)
        {
            if (e.IsCut) ZSectionCutManager.UpdateByMark(doc, e.MarkId);
            else         ZSectionManager.UpdateByMark(doc, e.MarkId);
        }

        public static void ToggleVisible(RhinoDoc doc, ZSectionEntry e)
        {
            if (e.IsCut) ZSectionCutManager.ToggleVisible(doc, e.MarkId);
            else         ZSectionManager.ToggleVisible(doc, e.MarkId);
        }

        public static void Delete(RhinoDoc doc, ZSectionEntry e)
        {
            if (e.IsCut) ZSectionCutManager.DeleteByMark(doc, e.MarkId);
            else         ZSectionManager.DeleteByMark(doc, e.MarkId);
        }


        public static bool Cut(RhinoDoc doc, ZSectionEntry e)
        {
            // Only a clip section can be converted; cut entries and unknown ids return false.
            if (e.IsCut) return false;
            ZSectionData data = ZSectionManager.FindById(e.MarkId);
            if (data == null) return false;

            // Normal, keep side and a snapshot of the targets are read before RemoveSection runs,
            // because they are stamped onto the mark afterwards.
            Vector3d n = data.PlaneNormal;
            int keepSign = data.KeepSign;
            List<Guid> targets = data.Targets.ToList();


            // Removing the clip and re-stamping the mark as a cut run with undo off; only the
            // reconcile below is recorded, as one undo step named zSection Cut.
            bool wasRecording = doc.UndoRecordingEnabled;
            doc.UndoRecordingEnabled = false;

            ZSectionManager.RemoveSection(doc, e.MarkId);

            RhinoObject markObj = doc.Objects.FindId(e.MarkId);
            if (markObj == null) { doc.UndoRecordingEnabled = wasRecording; return false; }

            ObjectAttributes ca = markObj.Attributes.Duplicate();
            ZSectionCutManager.StampMark(ca, Guid.NewGuid(), n, keepSign, targets);
            doc.Objects.ModifyAttributes(markObj, ca, true);

            doc.UndoRecordingEnabled = wasRecording;

            uint serial = doc.BeginUndoRecord("zSection Cut");
            ZSectionCutManager.ReconcileFromDocument(doc);
            doc.EndUndoRecord(serial);
            return true;
        }

        /// <summary>
        /// A mark is any object whose zSection or zSectionCut user string is exactly 1.
        /// </summary>
        public static bool IsSectionMark(RhinoObject o)
            => o != null && (o.Attributes.GetUserString("zSection") == "1"
                          || o.Attributes.GetUserString("zSectionCut") == "1");

        private sealed class DoubleClickCallback : MouseCallback
        {
            protected override void OnMouseUp(MouseCallbackEventArgs e)
            {
                // Double-click detection by hand: two left releases with the same single section
                // mark selected within DoubleClickWindow open the manager form.
                if (e.MouseButton != MouseButton.Left) return;
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                if (doc == null) return;

                System.Collections.Generic.List<RhinoObject> sel =
                    doc.Objects.GetSelectedObjects(false, false).ToList();
                if (sel.Count != 1 || !IsSectionMark(sel[0]))
                {
                    // Any other selection resets tracking, so clicks on different objects never
                    // pair up.
                    _lastClickedMark = Guid.Empty;
                    return;
                }
                Guid id = sel[0].Id;
                DateTime now = DateTime.UtcNow;
                bool isDouble = id == _lastClickedMark && now - _lastClickTime <= DoubleClickWindow;
                _lastClickedMark = id;
                _lastClickTime = now;
                if (!isDouble) return;

                // Reset after opening so a third click starts a new pair instead of reopening.
                _lastClickedMark = Guid.Empty;
                ZSectionManagerForm.ShowSingleton(doc);
            }
        }

        private static DoubleClickCallback _callback;
        private static Guid _lastClickedMark = Guid.Empty;
        private static DateTime _lastClickTime = DateTime.MinValue;
        private static readonly TimeSpan DoubleClickWindow = TimeSpan.FromMilliseconds(500);

        public static void EnableDoubleClickOpen()
        {
            if (_callback == null) _callback = new DoubleClickCallback();
            _callback.Enabled = true;
        }

        /// <summary>
        /// Geometry each guarded mark had before its first transform since the last Idle, written
        /// back by RevertIdle.
        /// </summary>
        private static readonly Dictionary<Guid, GeometryBase> _revert = new Dictionary<Guid, GeometryBase>();
        private static bool _revertHooked;

        public static void OnBeforeTransform(object sender, RhinoTransformObjectsEventArgs e)
        {
            void Guard(RhinoObject o)
            {
                if (!IsSectionMark(o) || o.Id == EditingMark) return;
                // Only the first snapshot per mark is kept, so several transforms before Idle
                // still revert to the starting shape; the Idle handler is attached once.
                if (!_revert.ContainsKey(o.Id)) _revert[o.Id] = o.Geometry.Duplicate();
                if (!_revertHooked) { _revertHooked = true; RhinoApp.Idle += RevertIdle; }
            }

            // Copying leaves the original marks where they are, so nothing is guarded.
            if (e.ObjectsWillBeCopied) return;

            foreach (RhinoObject o in e.Objects) Guard(o);

            // Grip owners are guarded too, so dragging a mark's control points is undone as well.
            foreach (RhinoObject o in e.GripOwners) Guard(o);
        }

        private static void RevertIdle(object sender, EventArgs e)
        {
            // Detaches itself first so it runs once per burst of transforms.
            RhinoApp.Idle -= RevertIdle;
            _revertHooked = false;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) { _revert.Clear(); return; }

            // Replacement runs with undo off, so the snap-back adds no undo step; marks deleted in
            // the meantime are skipped.
            bool was = doc.UndoRecordingEnabled;
            doc.UndoRecordingEnabled = false;
            foreach (KeyValuePair<Guid, GeometryBase> kv in _revert)
            {
                if (doc.Objects.FindId(kv.Key) != null)
                    doc.Objects.Replace(kv.Key, kv.Value, true);
            }
            doc.UndoRecordingEnabled = was;
            _revert.Clear();
            doc.Views.Redraw();
        }

        public static void UnlockMark(RhinoDoc doc, Guid markId)
        {
            RhinoObject mark = doc.Objects.FindId(markId);
            // Missing or already unlocked marks are left alone, and the unlock is not recorded for
            // undo.
            if (mark == null || !mark.IsLocked) return;
            bool was = doc.UndoRecordingEnabled;
            doc.UndoRecordingEnabled = false;
            doc.Objects.Unlock(markId, true);
            doc.UndoRecordingEnabled = was;
        }

        public static void LockAllExcept(RhinoDoc doc, Guid keepMark, HashSet<Guid> lockedByUs)
        {
            bool was = doc.UndoRecordingEnabled;
            doc.UndoRecordingEnabled = false;
            // keepMark is unlocked and untracked; other normal objects are locked, and only those
            // this call locked are recorded, so UnlockTracked leaves objects that were already
            // locked or hidden as they were.
            foreach (RhinoObject o in doc.Objects)
            {
                if (o.Id == keepMark)
                {
                    doc.Objects.Unlock(o.Id, true);
                    lockedByUs.Remove(o.Id);
                    continue;
                }
                if (!o.IsNormal) continue;
                if (doc.Objects.Lock(o.Id, true)) lockedByUs.Add(o.Id);
            }
            doc.UndoRecordingEnabled = was;
        }

        public static void UnlockTracked(RhinoDoc doc, HashSet<Guid> lockedByUs)
        {
            // Unlocks every tracked id with undo off and empties the set for the next
            // LockAllExcept.
            bool was = doc.UndoRecordingEnabled;
            doc.UndoRecordingEnabled = false;
            foreach (Guid id in lockedByUs.ToList()) doc.Objects.Unlock(id, true);
            lockedByUs.Clear();
            doc.UndoRecordingEnabled = was;
        }
    }
}
