/*
 * Runs the non-modal shadow study window for one Rhino document. It holds the boundary targets,
 * the range, location, export and display controls, and the conduits that draw the heatmap, safe
 * frame, stats, color bar and gauge. The constructor captures the sun and view state, loads
 * settings, builds the UI, links the conduits to shared objects, restores saved boundaries, and
 * subscribes to document and Idle events. Showing the window switches every view to the Shadow
 * display mode. Closing it unsubscribes those events and restores the captured state, once. Object
 * changes drop every target's cached results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ClosedXML.Excel;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.UI;

namespace BrabeVik
{
    /// <summary>
    /// Non-modal analyze-shadow dialog: pick boundaries, read shadow hours /
    /// coverage, export.
    /// </summary>
    public partial class ShadowStudyDialog : Form
    {
        readonly RhinoDoc _doc;
        readonly ZStatusHud _hud;

        const int CtrlW = 165;
        const int ColW = 295;

        // --- Range ---
        readonly DropDown _dateMode;
        readonly ZNumberField _yearlyHour;
        readonly ZDatePicker _date;
        readonly ZRangeSlider _hourRange;
        readonly ZNumberField _previewHour;
        readonly DropDown _frequency;
        readonly ZNumberField _latitude;
        readonly ZNumberField _longitude;
        readonly ZButton _btnPasteLatLon;
        /// <summary>
        /// Once true, an Earth anchor point change no longer overwrites the latitude and longitude
        /// fields.
        /// </summary>
        bool _locationManuallySet;
        DateTime _locationManualEditUtc;
        /// <summary>
        /// True while code writes to fields, so the change handlers skip saving settings.
        /// </summary>
        bool _loadingSettings;
        /// <summary>
        /// The last Earth anchor latitude and longitude seen, or Unset; OnEapIdleCheck acts only
        /// when this changes.
        /// </summary>
        Vector3d _lastSeenEapPoint;

        // --- Export ---
        readonly DropDown _size;
        readonly ZNumberField _customW;
        readonly ZNumberField _customH;
        readonly ZCheckBox _chkNorthArrow;
        readonly ZCheckBox _chkDateLabel;
        readonly ZCheckBox _chkGradient;
        readonly ZNumberField _gifDelayMs;
        // --- Boundaries ---
        readonly List<ShadowTarget> _targets;
        ShadowTarget _selectedTarget;
        StackLayout _targetList;
        // --- Scrolling target list. ---
        Scrollable _targetsScrollable;
        Guid? _dragTargetId;
        // Live row controls, keyed by target id, used while dragging rows.
        readonly Dictionary<Guid, Control> _targetRowControls;
        // Live boundary hairlines, keyed by target id, lit to mark the drop slot.
        readonly Dictionary<Guid, Panel> _targetBoundaryHairlines;
        Guid? _dragOverTargetBoundaryKey;
        bool _dragOverTargetBoundarySet;
        bool _targetSortDescending;
        // Column widths of a target row.
        const int ObjectColW = 150;
        const int DensityFieldW = 36;
        const int StatusColW = 110;
        readonly ZNumberField _minSunHours;
        // Bulk density setter: sets every boundary's Grid Density at once.
        readonly ZNumberField _globalDensity;
        Panel _globalComputeSlot;
        Control _globalComputeIdleIcon;
        Control _globalComputeBusyIcon;

        readonly ShadowHeatmapConduit _heatmapConduit;

        readonly Button _btnExportPng;
        readonly Button _btnExportExcel;
        readonly Button _btnBake;
        readonly Button _cancelBtn;
        readonly Button _resetBtn;

        // Dynamically added/removed based on size mode
        Control _customWRow = new Panel();
        Control _customHRow = new Panel();
        Control _gifDelayRow = new Panel();
        readonly ZCheckBox _chkImagePreview;
        RhinoView _imagePreviewView;
        // Default aspect ratio for the preview window: 1920 / 1080.
        double _imagePreviewAspectRatio = 1920.0 / 1080.0;
        System.Drawing.Size _imagePreviewLastKnownSize;
        bool _imagePreviewSuppressModified;

        // Visibility containers for dynamic fields
        Control _dateRow = new Panel();
        Control _yearlyHourRow = new Panel();
        Control _hourRangeRow = new Panel();
        Control _freqRow = new Panel();
        Control _previewRow = new Panel();
        Control _minSunHoursRow;

        StackLayout _rangeContent;
        StackLayout _exportContent;
        Control _dateModeRow;
        Control _latRow;
        Control _lonRow;
        Control _pasteLatLonRow;
        Control _sizeRow;
        // Input rows disabled while an export is running.
        Control[] _disableDuringExport = Array.Empty<Control>();
        /// <summary>
        /// Cancels an export in progress.
        /// </summary>
        bool _exportCancelled;
        string _exportButtonText = "Export";

        readonly ZSegment _shadowSharpness;
        readonly ZNumberField _shadowIntensity;
        readonly ZColorSwatch _shadowColor;

        readonly ZCheckBox _chkShowGrid;
        // Display toggles forwarded to the conduits.
        readonly ZCheckBox _chkShowMapResult;
        readonly ZCheckBox _chkBlurGradient;
        readonly ZCheckBox _chkHighlightPassing;
        readonly ZCheckBox _chkShowVerdictGauge;
        readonly ZNumberField _avgShadowPassPct;

        // User-editable gradient stops, seeded from the heatmap conduit's defaults.
        readonly List<ZElevationEngine.Stop> _stops;
        GradientBar _gradientBar;

        /// <summary>
        /// The sun and per-view state captured by SaveOriginalState and put back by
        /// RestoreOriginalState.
        /// </summary>
        bool         _origSunEnabled;
        bool         _origManualControl;
        Vector3d     _origSunVector;
        DisplayModeDescription _dmd;
        /// <summary>
        /// Keyed by active viewport id: display mode id, construction grid, construction axes and
        /// world axes visibility.
        /// </summary>
        readonly Dictionary<Guid, (Guid modeId, bool gridVis, bool axesVis, bool worldAxes)> _origViewState;
        /// <summary>
        /// Makes RestoreOriginalState run only once.
        /// </summary>
        bool         _restored;

        readonly SafeFrameConduit _safeFrameConduit;
        readonly StatsConduit _stats;
        readonly ColorBarConduit _colorBar;
        readonly GaugeConduit _gaugeHud;

        internal const string ShadowModeNameStatic = "Shadow";

        /// <summary>
        /// Document dictionary sections for per-target history and for the saved boundary list.
        /// </summary>
        const string HistoryDictSection = "zAnalyzeShadow_History";
        const string SessionDictSection = "zAnalyzeShadow_Session";
        const string SessionTargetsKey = "Boundaries";

        /// <summary>What's currently selected in the multi-selection set.</summary>
        readonly HashSet<ShadowTarget> _multiSel = new();
        /// <summary>
        /// Set to the row last chosen alone, such as by a right click on an unselected row.
        /// </summary>
        ShadowTarget _anchorTarget;
        // Row icon button and glyph sizes.
        const int RowIconBtnSize = 24;
        const int RowIconGlyphSize = 16;

        // Beyond this many rows the target list scrolls inside a fixed-height viewport.
        const int TargetListMaxRows = 5;
        const int TargetListMaxHeight = 125;

        // Pending coverage recompute, dispatched from the Idle handler.
        DateTime _coveragePendingWhen;
        Vector3d _coveragePendingSun;
        /// <summary>
        /// Tells whether OnCoverageIdle is subscribed, so Closed removes it only in that case.
        /// </summary>
        bool _coverageIdleHooked;
        Button _activeExportBtn;

        public ShadowStudyDialog(RhinoDoc doc)
        {
            _hud = new ZStatusHud("Analyze Shadow", false);
            _dateMode = new DropDown { Width = 160, Height = 18 };
            // Hours are fractional from 0 to 24; 9.0 means 09:00.
            _yearlyHour = new ZNumberField { MinValue = 0.0, MaxValue = 24.0, VisualMin = 0.0, VisualMax = 24.0, DecimalPlaces = 2, Increment = 0.5, Value = 9.0, Width = 160 };
            _date = new ZDatePicker { Width = 160 };
            _hourRange = new ZRangeSlider(0.0, 24.0) { DecimalPlaces = 1, Increment = 0.5, Width = 160, LabelFormatter = FormatHourCompact };
            _previewHour = new ZNumberField { MinValue = 0.0, MaxValue = 24.0, VisualMin = 0.0, VisualMax = 24.0, DecimalPlaces = 1, Increment = 0.25, Value = 8.0, Width = 160 };
            _frequency = new DropDown { Width = 160, Height = 18 };
            _latitude = new ZNumberField { MinValue = -90, MaxValue = 90, VisualMin = -90, VisualMax = 90, DecimalPlaces = 4, Increment = 0.1, Width = 160 };
            _longitude = new ZNumberField { MinValue = -180, MaxValue = 180, VisualMin = -180, VisualMax = 180, DecimalPlaces = 4, Increment = 0.1, Width = 160 };
            _btnPasteLatLon = new ZButton { Text = "Paste", Width = 160, Height = 20, PillStyle = true };
            _lastSeenEapPoint = Vector3d.Unset;
            _size = new DropDown { Width = 160, Height = 18 };
            // Pixel size of a custom export, from 1 to 16384, defaulting to 1920 x 1080.
            _customW = new ZNumberField { MinValue = 1, MaxValue = 16384, VisualMin = 1, VisualMax = 8192, DecimalPlaces = 0, Increment = 16, Value = 1920, Width = 160 };
            _customH = new ZNumberField { MinValue = 1, MaxValue = 16384, VisualMin = 1, VisualMax = 8192, DecimalPlaces = 0, Increment = 16, Value = 1080, Width = 160 };
            _chkNorthArrow = new ZCheckBox { Text = "North Arrow", Checked = true };
            _chkDateLabel = new ZCheckBox { Text = "Basic HUD", Checked = true };
            _chkGradient = new ZCheckBox { Text = "Gradient", Checked = true };
            // Delay between GIF frames in milliseconds, from 20 to 5000.
            _gifDelayMs = new ZNumberField { MinValue = 20, MaxValue = 5000, VisualMin = 20, VisualMax = 500, DecimalPlaces = 0, Increment = 10, Value = 200, Width = 160 };
            _targets = new List<ShadowTarget>();
            _targetRowControls = new Dictionary<Guid, Control>();
            _targetBoundaryHairlines = new Dictionary<Guid, Panel>();

            _minSunHours = new ZNumberField { MinValue = 0.0, MaxValue = 24.0, VisualMin = 0.0, VisualMax = 12.0, DecimalPlaces = 1, Increment = 0.5, Value = 3.0, Width = 160,
                ToolTip = "A sample point \"meets\" the threshold when\nits own sun-hours (within Hour Range) are\nat least this many hours." };
            // Density runs from 0 to 1 in steps of 0.1; new targets also take this value in
            // PickBoundary.
            _globalDensity = new ZNumberField
            {
                MinValue = 0.0, MaxValue = 1.0, VisualMin = 0.0, VisualMax = 1.0, DecimalPlaces = 1, Increment = 0.1, Value = 0.5,
                Width = DensityFieldW,
                ToolTip = "Set every boundary's Grid Density to this\nvalue at once.",
            };
            _heatmapConduit = new ShadowHeatmapConduit();
            _btnExportPng = ZDialog.Btn("Export PNG");
            _btnExportExcel = ZDialog.Btn("Export CSV");
            _btnBake = ZDialog.Btn("Bake");
            _cancelBtn = ZDialog.Btn("Cancel");
            _resetBtn = ZDialog.Btn("Reset");
            _chkImagePreview = new ZCheckBox { Text = "Floating Viewport", Checked = false };

            _shadowSharpness = new ZSegment(new[] { "Low", "Medium", "High" }) { SelectedIndex = 2, Width = 160 };
            _shadowIntensity = new ZNumberField { MinValue = 0.0, MaxValue = 100.0, VisualMin = 0.0, VisualMax = 100.0, DecimalPlaces = 0, Increment = 5.0, Value = 65.0, Width = 160 };
            _shadowColor = new ZColorSwatch { Value = Eto.Drawing.Colors.Black, Width = 160, Height = 18 };

            _chkShowGrid = new ZCheckBox { Text = "Grid Divisions", Checked = true };
            _chkShowMapResult = new ZCheckBox { Text = "Map Result", Checked = true };
            _chkBlurGradient = new ZCheckBox { Text = "Blur Gradient", Checked = false };
            _chkHighlightPassing = new ZCheckBox { Text = "Highlight Cells", Checked = false };
            _chkShowVerdictGauge = new ZCheckBox { Text = "Verdict Gauge", Checked = true };
            _avgShadowPassPct = new ZNumberField { MinValue = 0.0, MaxValue = 100.0, VisualMin = 0.0, VisualMax = 100.0, DecimalPlaces = 0, Increment = 5.0, Value = 80.0, Width = 160 };
            // A separate list, so adding or removing stops leaves the static DefaultStops
            // unchanged.
            _stops = new List<ZElevationEngine.Stop>(ShadowHeatmapConduit.DefaultStops);

            _origViewState = new Dictionary<Guid, (Guid, bool, bool, bool)>();

            _safeFrameConduit = new SafeFrameConduit();
            _stats = new StatsConduit();
            _colorBar = new ColorBarConduit();
            _gaugeHud = new GaugeConduit();

            KeyDown += OnListKeyDown;

            _doc = doc;
            Title = "Analyze Shadow";
            _stats.Title = Title;
            _stats.Doc = doc;
            // Analyze Shadow doesn't need the north arrow on its HUD.
            _stats.ShowNorthArrow = false;
            // The stats HUD and color bar share the one safe frame conduit, so they use the frame
            // it draws.
            _stats.SafeFrame = _safeFrameConduit;
            _colorBar.SafeFrame = _safeFrameConduit;
            _colorBar.Title = "Shadow Hours";
            _gaugeHud.Stats = _stats;

            // Capture original state
            SaveOriginalState();

            // Populate drop-downs
            foreach (var s in FrequencyItems) _frequency.Items.Add(s.label);
            foreach (var s in SizeItems) _size.Items.Add(s.label);

            _dateMode.Items.Add("Single Day");
            _dateMode.Items.Add("Key Dates");
            _dateMode.Items.Add("Yearly");

            // Restore last-used settings before building the UI.
            LoadSettings(false);
            // Takes the current anchor point as already seen, so the first Idle poll does not
            // overwrite the location that was just loaded.
            _lastSeenEapPoint = CurrentEapLatLon();

            InitUI();
            _safeFrameConduit.Doc = doc;
            _safeFrameConduit.Enabled = true;

            _hud.SafeFrame = _safeFrameConduit;
            // The status HUD stays off; the stats conduit draws the HUD.
            _hud.Enabled = false;

            // The stats HUD and color bar are active from the start; SetGradientEnabled and
            // SetHudEnabled then apply the two checkboxes.
            _stats.SetActive(true);
            _colorBar.SetActive(true);
            SetGradientEnabled(_chkGradient.Checked == true);
            SetHudEnabled(_chkDateLabel.Checked == true);
            _gaugeHud.SetActive(true);
            _gaugeHud.Enabled = _chkShowVerdictGauge.Checked == true;

            _heatmapConduit.SetDoc(doc);
            // The conduit gets the same list object, so targets added or removed later show up
            // without setting it again.
            _heatmapConduit.Targets = _targets;
            _heatmapConduit.ShowMapResult = _chkShowMapResult.Checked == true;
            _heatmapConduit.Enabled = true;

            // Restore boundaries from the session database dictionary.
            RestoreBoundarySession();
            // Rows are rebuilt only when the session brought back any boundaries.
            if (_targets.Count > 0) RebuildTargetList();
            UpdatePreview();

            // Model changes invalidate cached results; the Earth anchor point is polled on Idle.
            RhinoDoc.AddRhinoObject += OnDocObjectsChanged;
            RhinoDoc.DeleteRhinoObject += OnDocObjectsChanged;
            RhinoDoc.ReplaceRhinoObject += OnDocObjectsReplaced;
            RhinoApp.Idle += OnEapIdleCheck;

            // Queued after Shown, so the display mode change and first preview run once the window
            // is open.
            Shown += (_, _) => Application.Instance.AsyncInvoke(() => { EnableShadowDisplay(); UpdatePreview(); });

            // The Rhino events are static, so the dialog would stay subscribed after closing
            // unless it removes every handler here; removing a handler that was never added has no
            // effect.
            Closed += (_, _) =>
            {
                RhinoDoc.AddRhinoObject -= OnDocObjectsChanged;
                RhinoDoc.DeleteRhinoObject -= OnDocObjectsChanged;
                RhinoDoc.ReplaceRhinoObject -= OnDocObjectsReplaced;
                RhinoApp.Idle -= OnEapIdleCheck;
                RhinoApp.Idle -= OnImagePreviewIdleCheck;
                if (_coverageIdleHooked) { RhinoApp.Idle -= OnCoverageIdle; _coverageIdleHooked = false; }
                RhinoView.Modified -= OnImagePreviewViewModified;
                _imagePreviewView?.Close();
                _imagePreviewView = null;
                // Each view, the sun and the conduits go back to their state from before the
                // dialog opened.
                RestoreOriginalState();
            };
        }

        /// <summary>Latitude (X) and longitude (Y) of the document's Earth anchor
        /// point, or <see cref="Vector3d.Unset"/> when there is none.</summary>
        Vector3d CurrentEapLatLon()
        {
            var eap = _doc.EarthAnchorPoint;
            if (eap != null)
                return new Vector3d(eap.EarthBasepointLatitude, eap.EarthBasepointLongitude, 0);
            return Vector3d.Unset;
        }

        /// <summary>Idle poll: when the Earth anchor point changed and the location
        /// wasn't set by hand, copy it into the Latitude/Longitude fields.</summary>
        void OnEapIdleCheck(object sender, EventArgs e)
        {
            // The last seen point is updated before the other checks, so one change is handled
            // once even when the fields are left alone.
            var current = CurrentEapLatLon();
            if (current == _lastSeenEapPoint) return;
            _lastSeenEapPoint = current;
            // When the anchor point is removed, the fields keep their current values.
            if (current == Vector3d.Unset) return;
            if (_locationManuallySet) return;

            // Suppress settings saves while mirroring the anchor point into the fields.
            _loadingSettings = true;
            _latitude.Value = current.X;
            _longitude.Value = current.Y;
            _loadingSettings = false;
            UpdatePreview();
        }

        /// <summary>Discard <paramref name="target"/>'s sample cache, preview mesh
        /// and cached results.</summary>
        static void InvalidateTarget(ShadowTarget target)
        {
            // With the sample cache and preview mesh both null, the heatmap conduit leaves the
            // target out of its bounding box and grid overlay; with point hours null it draws no
            // heatmap for it.
            target.SamplesCache = null;
            target.PreviewMesh = null;
            target.ResultAvgShadowHours = null;
            target.ResultMeetsThresholdPct = null;
            target.ResultPointHours = null;
        }

        // Model geometry changed: drop every target's cached samples and results.
        void OnDocObjectsChanged(object sender, Rhino.DocObjects.RhinoObjectEventArgs e)
        {
            // Events from other open documents are ignored; an object with no document also fails
            // this check.
            if (e.TheObject.Document?.RuntimeSerialNumber != _doc.RuntimeSerialNumber) return;
            foreach (var target in _targets) InvalidateTarget(target);
        }
        void OnDocObjectsReplaced(object sender, Rhino.DocObjects.RhinoReplaceObjectEventArgs e)
        {
            if (e.Document?.RuntimeSerialNumber != _doc.RuntimeSerialNumber) return;
            foreach (var target in _targets) InvalidateTarget(target);
        }

        void SaveOriginalState()
        {
            // Only each view's active viewport is recorded; views opened later have no entry.
            var sun = _doc.Lights.Sun;
            _origSunEnabled = sun.Enabled;
            _origManualControl = sun.ManualControlOn;
            _origSunVector = sun.Vector;

            _origViewState.Clear();
            foreach (var v in _doc.Views)
            {
                var vp = v.ActiveViewport;
                _origViewState[vp.Id] = (vp.DisplayMode.Id, vp.ConstructionGridVisible, vp.ConstructionAxesVisible, vp.WorldAxesVisible);
            }
        }

        /// <summary>Ensures the custom displaymode scheme is created / updated in Rhino display modes.
        /// Optional params let dialogs with different sun-memory / intensity / colour
        /// define the shared scheme (last dialog to open wins).</summary>
        internal static DisplayModeDescription EnsureShadowDisplayMode(
            int? shadowMemory = null, int? shadowIntensity = null, System.Drawing.Color? shadowColor = null)
        {
            // Reuses an existing Shadow mode only when it uses scene lighting; otherwise it is
            // deleted and made again.
            var dmd = DisplayModeDescription.FindByName(ShadowModeNameStatic);
            if (dmd != null && dmd.DisplayAttributes.LightingScheme != DisplayPipelineAttributes.LightingSchema.SceneLighting)
            {
                // A failed delete is ignored, and a new mode is still created below.
                try { DisplayModeDescription.DeleteDisplayMode(dmd.Id); } catch { }
                dmd = null;
            }

            if (dmd == null)
            {
                // The embedded settings are written to a temp file, since ImportFromFile reads
                // from a path.
                var tempIni = Path.Combine(Path.GetTempPath(), "BrabeVikShadowDisplayMode.ini");
                try
                {
                    var asm = System.Reflection.Assembly.GetExecutingAssembly();
                    using var stream = asm.GetManifestResourceStream("BrabeVik.EmbeddedResources.Compiled.ShadowDisplayMode.ini");
                    if (stream != null)
                    {
                        using (var fs = new FileStream(tempIni, FileMode.Create, FileAccess.Write)) stream.CopyTo(fs);
                        Guid id = DisplayModeDescription.ImportFromFile(tempIni);
                        if (id != Guid.Empty) dmd = DisplayModeDescription.GetDisplayMode(id);
                    }
                }
                catch { /* fall through to copy-rendered fallback below */ }
                finally { try { File.Delete(tempIni); } catch { } }

                // Falls back to a copy of the Rendered mode when there is no resource or the
                // import failed.
                if (dmd == null)
                {
                    Guid newId = DisplayModeDescription.CopyDisplayMode(DisplayModeDescription.RenderedId, ShadowModeNameStatic);
                    if (newId != Guid.Empty) dmd = DisplayModeDescription.GetDisplayMode(newId);
                }
            }

            // Null when the import and the copy both fail; callers then leave the views alone.
            if (dmd == null) return null;

            dmd.DisplayAttributes.LightingScheme = DisplayPipelineAttributes.LightingSchema.SceneLighting;
            // Shadows are turned on only when a caller passes some shadow setting; a call with
            // none only makes sure the mode exists and uses scene lighting.
            if (shadowMemory != null || shadowIntensity != null || shadowColor != null)
            {
                dmd.DisplayAttributes.CastShadows = true;
                if (shadowMemory != null) dmd.DisplayAttributes.ShadowMemoryUsage = shadowMemory.Value;
                if (shadowIntensity != null) dmd.DisplayAttributes.ShadowIntensity = shadowIntensity.Value;
                if (shadowColor != null) dmd.DisplayAttributes.ShadowColor = shadowColor.Value;
            }

            DisplayModeDescription.UpdateDisplayMode(dmd);
            return dmd;
        }

        void EnableShadowDisplay()
        {
            // Three-argument FromArgb gives alpha 255, so any alpha from the swatch is dropped.
            var shadowColor = System.Drawing.Color.FromArgb(_shadowColor.Value.Rb, _shadowColor.Value.Gb, _shadowColor.Value.Bb);
            _dmd = EnsureShadowDisplayMode(
                SharpnessValues[RhinoMath.Clamp(_shadowSharpness.SelectedIndex, 0, SharpnessValues.Length - 1)],
                (int)_shadowIntensity.Value,
                shadowColor);

            if (_dmd == null) return;

            // Every view's active viewport is switched and its grid and axes are hidden;
            // RestoreOriginalState puts them back.
            foreach (var view in _doc.Views)
            {
                var vp = view.ActiveViewport;
                vp.DisplayMode = _dmd;
                vp.ConstructionGridVisible = false;
                vp.ConstructionAxesVisible = false;
                vp.WorldAxesVisible = false;
            }
        }

        void RestoreOriginalState()
        {
            if (_restored) return;
            _restored = true;

            var sun = _doc.Lights.Sun;
            // Puts back the sun values captured by SaveOriginalState.
            sun.ManualControlOn = _origManualControl;
            sun.Vector = _origSunVector;
            sun.Enabled = _origSunEnabled;

            foreach (var view in _doc.Views)
            {
                var vp = view.ActiveViewport;
                // Views with no saved entry are left as they are; a saved display mode that no
                // longer exists leaves the current one in place.
                if (_origViewState.TryGetValue(vp.Id, out var state))
                {
                    var dm = DisplayModeDescription.GetDisplayMode(state.modeId);
                    if (dm != null) vp.DisplayMode = dm;
                    vp.ConstructionGridVisible = state.gridVis;
                    vp.ConstructionAxesVisible = state.axesVis;
                    vp.WorldAxesVisible = state.worldAxes;
                }
            }

            // Running computes are cancelled before the conduits are turned off.
            foreach (var t in _targets) t.Cts?.Cancel();

            _safeFrameConduit.Enabled = false;
            _heatmapConduit.Enabled = false;
            _stats.SetActive(false);
            _colorBar.SetActive(false);
            _gaugeHud.SetActive(false);
            _hud.Dispose();
            // One redraw clears everything the conduits drew.
            _doc.Views.Redraw();
        }

        void ApplySun(Vector3d sunVector)
        {
            var sun = _doc.Lights.Sun;
            // Manual control is turned on so Rhino uses this vector instead of placing the sun
            // from its own date and location.
            sun.Enabled = true;
            sun.ManualControlOn = true;
            sun.Vector = sunVector;
        }

        /// <summary>Clipboard "lat, lon" (e.g. pasted from a Google Maps link)
        /// into the Latitude/Longitude fields; the location then counts as
        /// set by hand.</summary>
        void PasteLatLon()
        {
            string text = Clipboard.Instance.Text ?? "";
            var m = LatLonPattern.Match(text);
            // Numbers are parsed with the invariant culture, so "." is always the decimal mark.
            // Any failed step rejects the paste: for example, lat 95 fails the range check, and
            // the fields keep their values.
            if (!m.Success
                || !double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lat)
                || !double.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lon)
                || lat < -90 || lat > 90 || lon < -180 || lon > 180)
            {
                RhinoApp.WriteLine("zAnalyzeShadow: clipboard doesn't look like \"lat, lon\" - copy coordinates from Google Maps (or type them) first.");
                return;
            }
            _latitude.Value = lat;
            _longitude.Value = lon;
            // From now on OnEapIdleCheck leaves these fields alone.
            MarkLocationManuallyEdited();
        }

        /// <summary>Records that the location was set by hand, so later Earth
        /// anchor point changes no longer overwrite the fields.</summary>
        void MarkLocationManuallyEdited()
        {
            _locationManuallySet = true;
            _locationManualEditUtc = DateTime.UtcNow;
        }

        /// <summary>Sun direction for a local date/time at the dialog's latitude and
        /// longitude, rotated from model +Y onto the document's north direction.
        /// <paramref name="altitudeDeg"/> receives the sun's altitude in degrees.</summary>
        Vector3d ResolveSunVector(DateTime whenLocal, out double altitudeDeg)
            => ZSunMath.SunVector(_doc, _latitude.Value, _longitude.Value, whenLocal, out altitudeDeg);

        static DateTime CombineDateHour(DateTime date, double hour) => ZSunMath.CombineDateHour(date, hour);

        private Control AddBoundaryRow()
        {
            var icon = new Label { Text = "+  Pick Boundary", TextColor = ZTokens.HintColor, VerticalAlignment = VerticalAlignment.Top, Height = RowIconBtnSize };
            var content = new Panel { Width = ObjectColW, Padding = new Padding(4, 0, 0, 0), Content = icon };
            // Queued, so the pick starts after the mouse event; Handled stops the click from going
            // further.
            icon.MouseDown += (s, e) => { Application.Instance.AsyncInvoke(PickBoundary); e.Handled = true; };
            return content;
        }

        void PickBoundary()
        {
            // The dialog is hidden during the pick, and the finally block shows it again even if
            // the pick throws.
            Visible = false;
            Rhino.Input.GetResult result;
            Rhino.Input.Custom.GetObject go;
            try
            {
                // Multi-select in one pick pass (Enter to finish).
                go = new Rhino.Input.Custom.GetObject();
                go.SetCommandPrompt("Select planar closed curves (e.g. roof outlines) for shadow analysis - Enter when done");
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
                go.SubObjectSelect = false;
                go.EnablePreSelect(true, true);
                go.EnablePostSelect(true);
                // At least one object, with no upper limit.
                result = go.GetMultiple(1, 0);
            }
            finally
            {
                Visible = true;
            }

            // Cancel or any other result leaves the targets unchanged.
            if (result != Rhino.Input.GetResult.Object)
            {
                return;
            }

            // More than 20 picks asks first, and No is the default button.
            if (go.ObjectCount > 20)
            {
                var confirm = MessageBox.Show(this,
                    $"{go.ObjectCount} boundaries selected. Analyzing this many at once can be slow. Continue?",
                    "Analyze Shadow", MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.No);
                if (confirm != DialogResult.Yes)
                {
                    return;
                }
            }

            ShadowTarget newestTarget = null;
            int skippedCount = 0;
            foreach (var objRef in go.Objects())
            {
                var curve = objRef.Curve();
                // Objects that are not valid, closed, planar curves are counted and skipped; the
                // rest still become targets.
                if (curve == null || !curve.IsValid || !curve.IsClosed || !curve.IsPlanar())
                {
                    skippedCount++;
                    continue;
                }

                // The curve is copied, so the target does not share geometry with the document.
                // Its index is its position in the list, and its density comes from the global
                // field.
                var tg = new ShadowTarget(curve.DuplicateCurve(), objRef.ObjectId, _targets.Count)
                {
                    GridDensity = _globalDensity.Value
                };
                // Loads any history saved in the document before the target joins the list.
                LoadHistoryFromDoc(tg);
                _targets.Add(tg);
                newestTarget = tg;
            }

            if (skippedCount > 0)
            {
                RhinoApp.WriteLine($"zAnalyzeShadow: skipped {skippedCount} pick(s) - boundary must be a planar closed curve.");
            }

            // When every pick was skipped, nothing is saved or rebuilt.
            if (newestTarget == null)
            {
                return;
            }

            // The last valid pick becomes the selected target, and the session is saved before the
            // rows are rebuilt.
            _selectedTarget = newestTarget;
            SaveBoundarySession();
            RebuildTargetList();
            UpdatePreview();
        }

        /// <summary>Pick a plane and assign it as THIS target's own ManualPlane
        /// override (each target is analyzed independently); a cancelled pick
        /// clears the override.</summary>
        private void PickGridPlane(ShadowTarget target)
        {
            var result = RunEdgePickPlane();
            // A null result means the pick did not give a plane, and the target goes back to
            // automatic planes.
            if (result == null)
            {
                CancelPickGridPlane(target);
                return;
            }
            // Only this target changes; its caches are dropped, as for any other plane change.
            target.ManualPlane = result.Value;
            target.UseManualPlane = true;
            InvalidateTarget(target);
            RebuildTargetList();
            UpdatePreview();
        }

        /// <summary>Drop this target's own picked-grid-plane override back to
        /// the default auto-match - leaves every other target untouched (each
        /// target has its own independent UseManualPlane/ManualPlane).</summary>
        private void CancelPickGridPlane(ShadowTarget target)
        {
            // Only this target's flag is cleared; its stored ManualPlane stays but is no longer
            // used.
            target.UseManualPlane = false;
            InvalidateTarget(target);
            RebuildTargetList();
            UpdatePreview();
        }
    }
}
