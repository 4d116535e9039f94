/*
 * Keeps Latest, a scan of the active document, up to date and shows it in a ZStatusHud. Start
 * subscribes to document events for add, delete, undelete, replace, attribute, layer, close and
 * new, and each handler only calls RequestRescan. That sets _dirty and hooks RhinoApp.Idle once,
 * so a burst of events leads to one Rescan on the next idle. Rescan scans either the whole
 * document or the current selection, replaces Latest, redraws the HUD and raises Scanned. Stop
 * removes every subscription and resets the shared state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Eto.Forms;
using Rhino;

namespace BrabeVik
{
    // Keeps the aggregate counts of the active document current and shows them in a
    // status HUD. Document events only flag a rescan; the scan runs on the next Rhino idle.
    public static class ZInspectorMonitor
    {
        /// <summary>
        /// A new result is assigned on each rescan and on Stop, so a reader holding an older
        /// reference keeps that snapshot unchanged.
        /// </summary>
        public static ZInspectorEngine.ScanResult Latest { get; private set; } = new ZInspectorEngine.ScanResult();

        public static bool Active { get; private set; }

        // "Count Selection" mode: Latest holds selected objects only. Scan itself is
        // state-free, so the monitor drives it off the selection-change events.
        public static bool ScopeSelection { get; private set; }

        public static void SetScopeSelection(bool on)
        {
            // This early return keeps the selection handlers from being added twice.
            if (ScopeSelection == on) return;
            // Selection handlers are swapped here only while Active, because Start and Stop add
            // and remove them based on ScopeSelection.
            if (Active)
            {
                if (on) RhinoDoc.SelectObjects += OnSelectionChanged;
                else RhinoDoc.SelectObjects -= OnSelectionChanged;
                if (on) RhinoDoc.DeselectAllObjects += OnDeselectAll;
                else RhinoDoc.DeselectAllObjects -= OnDeselectAll;
            }
            ScopeSelection = on;
            RequestRescan();
        }

        private static void OnSelectionChanged(object sender, Rhino.DocObjects.RhinoObjectSelectionEventArgs e) => RequestRescan();
        private static void OnDeselectAll(object sender, Rhino.DocObjects.RhinoDeselectAllObjectsEventArgs e) => RequestRescan();

        static ZStatusHud _hud;
        /// <summary>
        /// Set by RequestRescan and cleared when the idle scan runs or on Stop.
        /// </summary>
        static bool _dirty;
        /// <summary>
        /// Makes sure OnIdle is added to RhinoApp.Idle at most once at a time.
        /// </summary>
        static bool _idleHooked;

        public static void Start()
        {
            // Calling Start again is ignored, so no handler is added twice.
            if (Active) return;
            Active = true;
            _hud = new ZStatusHud("zInspector", true);

            RhinoDoc.AddRhinoObject += OnDocChanged;
            RhinoDoc.DeleteRhinoObject += OnDocChanged;
            RhinoDoc.UndeleteRhinoObject += OnDocChanged;
            RhinoDoc.ReplaceRhinoObject += OnDocReplaced;
            RhinoDoc.ModifyObjectAttributes += OnAttrChanged;
            RhinoDoc.LayerTableEvent += OnLayerChanged;
            RhinoDoc.CloseDocument += OnDocClosed;
            RhinoDoc.NewDocument += OnDocClosed;
            if (ScopeSelection)
            {
                RhinoDoc.SelectObjects += OnSelectionChanged;
                RhinoDoc.DeselectAllObjects += OnDeselectAll;
            }
            // Scans at once so the HUD has content right after Start.
            Rescan();
        }

        public static void Stop()
        {
            if (!Active) return;
            Active = false;

            RhinoDoc.AddRhinoObject -= OnDocChanged;
            RhinoDoc.DeleteRhinoObject -= OnDocChanged;
            RhinoDoc.UndeleteRhinoObject -= OnDocChanged;
            RhinoDoc.ReplaceRhinoObject -= OnDocReplaced;
            RhinoDoc.ModifyObjectAttributes -= OnAttrChanged;
            RhinoDoc.LayerTableEvent -= OnLayerChanged;
            RhinoDoc.CloseDocument -= OnDocClosed;
            RhinoDoc.NewDocument -= OnDocClosed;
            if (ScopeSelection)
            {
                RhinoDoc.SelectObjects -= OnSelectionChanged;
                RhinoDoc.DeselectAllObjects -= OnDeselectAll;
            }
            // Removing the idle hook stops a pending scan from running after Stop.
            if (_idleHooked)
            {
                Rhino.RhinoApp.Idle -= OnIdle;
                _idleHooked = false;
            }
            _dirty = false;
            _arrowTimer?.Stop();
            _arrowTimer = null;

            _hud?.Dispose();
            _hud = null;
            // Trend history is cleared so that the next Start shows no arrows based on old counts.
            Latest = new ZInspectorEngine.ScanResult();
            _lastCount.Clear();
            _trendUp.Clear();
            _trendAt.Clear();
        }

        static void OnDocChanged(object sender, Rhino.DocObjects.RhinoObjectEventArgs e) => RequestRescan();
        static void OnDocReplaced(object sender, Rhino.DocObjects.RhinoReplaceObjectEventArgs e) => RequestRescan();
        static void OnAttrChanged(object sender, Rhino.DocObjects.RhinoModifyObjectAttributesEventArgs e) => RequestRescan();
        static void OnLayerChanged(object sender, Rhino.DocObjects.Tables.LayerTableEventArgs e) => RequestRescan();
        static void OnDocClosed(object sender, DocumentEventArgs e) => RequestRescan();

        public static void RequestRescan()
        {
            // Requests made while inactive are dropped.
            if (!Active) return;
            _dirty = true;
            if (!_idleHooked)
            {
                Rhino.RhinoApp.Idle += OnIdle;
                _idleHooked = true;
            }
        }

        static void OnIdle(object sender, EventArgs e)
        {
            // The handler removes itself first, so each hook produces at most one scan, and a
            // request made later hooks it again.
            Rhino.RhinoApp.Idle -= OnIdle;
            _idleHooked = false;
            if (!_dirty) return;
            _dirty = false;
            Rescan();
        }

        static void Rescan()
        {
            var doc = RhinoDoc.ActiveDoc;
            // With no active document the selection branch is skipped, and Scan(null) returns all
            // zeros.
            if (ScopeSelection && doc != null)
            {
                // Passes true for lights and false for grips; an empty selection gives all-zero
                // counts, and the HUD then shows "(none)".
                var restrict = doc.Objects.GetSelectedObjects(true, false).Select(o => o.Id).ToHashSet();
                Latest = ZInspectorEngine.Scan(doc, restrict);
            }
            else Latest = ZInspectorEngine.Scan(doc);
            UpdateHud();
            // Scanned is raised after the HUD is redrawn, so listeners see the same Latest that is
            // on screen.
            Scanned?.Invoke();
        }

        public static event System.Action Scanned;

        static readonly Color BadInk = Color.FromArgb(200, 0, 0);
        static readonly Color UpInk = Color.FromArgb(0, 150, 0);
        static readonly Color DownInk = Color.FromArgb(200, 0, 0);
        /// <summary>
        /// The last seen count per type; the first scan after Start has no previous value, so it
        /// shows no arrows.
        /// </summary>
        static readonly Dictionary<ZInspectorType, int> _lastCount = new Dictionary<ZInspectorType, int>();
        static readonly Dictionary<ZInspectorType, bool> _trendUp = new Dictionary<ZInspectorType, bool>();
        static readonly Dictionary<ZInspectorType, System.DateTime> _trendAt = new Dictionary<ZInspectorType, System.DateTime>();
        const double ArrowLifetimeSeconds = 10.0;   // ↑/↓ aggregate-count trend glyphs

        // Aggregates in Order; zero-count rows dropped, "(none)" if nothing is counted.
        // Bad Geometry shows red.
        static void UpdateHud()
        {
            if (_hud == null) return;
            var rows = new List<(string, Color)>();
            var values = new List<string>();
            var tags = new List<(string, Color)?>();   // ↑/↓ aggregate-count trend glyphs
            foreach (var t in ZInspectorEngine.Order)
            {
                int n = Latest.Count(t);
                // For example, when a count goes from 3 to 5, _trendUp becomes true and ▲ shows
                // for 10 seconds from this moment.
                if (_lastCount.TryGetValue(t, out int prev) && prev != n)
                {
                    _trendUp[t] = n > prev;
                    _trendAt[t] = System.DateTime.UtcNow;
                }
                // Counts are recorded even when zero, so a type that drops from 2 to 0 still has
                // its down trend logged, although its row is hidden.
                _lastCount[t] = n;
                if (n > 0)
                {
                    var ink = t == ZInspectorType.BadGeometry ? BadInk : ZStatusHud.Ink;
                    rows.Add((ZInspectorEngine.DisplayName(t), ink));
                    values.Add(n.ToString());
                    // An arrow shows only if the last change is newer than ArrowLifetimeSeconds;
                    // timer ticks call this again so the arrow disappears once it is older.
                    bool live = _trendUp.TryGetValue(t, out var up)
                        && _trendAt.TryGetValue(t, out var at)
                        && (System.DateTime.UtcNow - at).TotalSeconds < ArrowLifetimeSeconds;
                    tags.Add(live ? (up ? ("▲", UpInk) : ("▼", DownInk)) : (((string, Color)?)null));
                }
            }
            // The placeholder row has null in place of a value and a tag.
            if (rows.Count == 0)
            {
                rows.Add(("(none)", ZStatusHud.Ink));
                values.Add(null);
                tags.Add(null);
            }
            _hud.Set(rows.ToArray(), values.ToArray(), tags.ToArray());
            EnsureArrowTimer();
        }

        // A 1 s UITimer runs only while some trend arrow is within its lifetime, so the glyphs
        // count themselves down; with no glyph alive the timer stops.
        static void EnsureArrowTimer()
        {
            bool any = false;
            var now = System.DateTime.UtcNow;
            foreach (var kv in _trendAt)
                if ((now - kv.Value).TotalSeconds < ArrowLifetimeSeconds) { any = true; break; }
            // When no arrow is still live, the timer is stopped; the last tick's UpdateHud reaches
            // this point and stops it.
            if (!any) { _arrowTimer?.Stop(); return; }
            if (_arrowTimer == null)
            {
                // The interval is in seconds; the timer is created once and restarted as needed.
                _arrowTimer = new Eto.Forms.UITimer { Interval = 1.0 };
                // The Active check keeps a tick that arrives after Stop from drawing.
                _arrowTimer.Elapsed += (s, e) => { if (Active) UpdateHud(); };
            }
            _arrowTimer.Start();
        }

        static Eto.Forms.UITimer _arrowTimer;
    }
}
