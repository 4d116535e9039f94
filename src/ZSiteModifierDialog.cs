/*
 * A non-modal form that previews re-fitted site surfaces and adds them to the document on request.
 * The constructor hides the original objects, builds the controls, binds the debouncer to
 * Recompute, runs a first Recompute and then enables the conduit. Each control edit calls Refresh,
 * which goes through the debouncer instead of calling Recompute directly. Recompute rebuilds every
 * original through ZSiteModifierEngine and hands fresh lists to the conduit. On close the preview
 * is switched off and the originals are shown again; if Bake was pressed, the sites are rebuilt
 * and added to a tool layer inside one undo record.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    class ZSiteModifierDialog : Eto.Forms.Form
    {
        /// <summary>
        /// Used as both the undo record name and the tool layer key; the settings keys spell out
        /// the same prefix literally.
        /// </summary>
        const string KeyPrefix = "zSiteModifier";

        const int LabelColW = 90;
        const int CheckboxHalfW = 110;
        const int CtrlW = 122;
        const int GenW = 240;

        readonly RhinoDoc _doc;
        readonly List<Brep> _originals;
        /// <summary>
        /// These document objects are hidden while the form is open and shown again when it closes.
        /// </summary>
        readonly List<Guid> _originalIds;
        readonly List<GeometryBase> _targetGeos;
        readonly ZSiteModifierConduit _conduit;
        readonly ZDebouncer _debouncer;
        /// <summary>
        /// Set only by the Bake button and read by the Closed handler to decide whether Bake runs.
        /// </summary>
        bool _kept = false;

        // Sampling section.
        readonly ZNumberField _minUvLength;
        readonly ZCheckBox _showControlPoints, _showGrid;
        /// <summary>
        /// Created in InitUI rather than in the constructor, so it cannot be readonly;
        /// RebuildGridItems clears it and refills it.
        /// </summary>
        Eto.Forms.StackLayout _gridContent;

        // Bottom status strip.
        readonly Eto.Forms.Label _statusLeft, _statusRight;

        // Smoothing section.
        readonly ZNumberField _smoothing;
        readonly ZCheckBox _showContour;
        Eto.Forms.StackLayout _smoothContent;

        public ZSiteModifierDialog(RhinoDoc doc, List<Brep> originals, List<Guid> originalIds, List<GeometryBase> targetGeos)
        {
            _conduit = new ZSiteModifierConduit();
            // Bound to Recompute in the constructor after the UI is built, and cancelled first
            // thing in the Closed handler.
            _debouncer = new ZDebouncer(0.12);

            // Sampling.
            _minUvLength = new ZNumberField
            {
                MinValue = 2.0, MaxValue = double.MaxValue, VisualMin = 2.0, VisualMax = 30.0,
                DecimalPlaces = 0, Increment = 1, Value = 30.0, Width = CtrlW
            };
            _showControlPoints = new ZCheckBox { Checked = false, Text = "Show Control Pts" };
            _showGrid = new ZCheckBox { Checked = true, Text = "Show Grid" };

            // Status strip.
            _statusLeft = new Eto.Forms.Label { VerticalAlignment = Eto.Forms.VerticalAlignment.Center };
            _statusLeft.TextColor = ZTokens.HintColor;
            _statusRight = new Eto.Forms.Label { VerticalAlignment = Eto.Forms.VerticalAlignment.Center };
            _statusRight.TextColor = ZTokens.HintColor; _statusRight.TextAlignment = Eto.Forms.TextAlignment.Right;

            // Smoothing.
            _smoothing = new ZNumberField
            {
                MinValue = 0, MaxValue = 100, VisualMin = 0, VisualMax = 100,
                DecimalPlaces = 0, Increment = 1, Value = 0.0, Width = CtrlW
            };
            _showContour = new ZCheckBox { Checked = false, Text = "Show Contour" };

            // LoadSettings sets control values before InitUI attaches the change handlers, so
            // loading does not trigger a Refresh.
            _doc = doc;
            _originals = originals;
            _originalIds = originalIds;
            _targetGeos = targetGeos;
            Title = "Site Modifier";
            ZDialog.MakeFixed(this);
            LoadSettings(false);

            InitUI();
            // The originals are hidden before the first Recompute so that the preview appears in
            // their place. The conduit is enabled only after its lists have been filled.
            HideOriginals();
            _debouncer.Bind(() => Recompute());
            Recompute();
            _conduit.SetActive(true);
            // Cancelling the debouncer first stops a pending Recompute from refilling the conduit
            // after close. Originals are shown again before Bake runs, so they remain alongside
            // any baked result.
            Closed += (s, e) => { _debouncer.Cancel(); _conduit.SetActive(false); ShowOriginals(); if (_kept) Bake(); _doc.Views.Redraw(); };
        }

        void HideOriginals()
        {
            foreach (var id in _originalIds)
            {
                var obj = _doc.Objects.FindId(id);
                if (obj != null) _doc.Objects.Hide(obj, ignoreLayerMode: true);
            }
            _doc.Views.Redraw();
        }

        void ShowOriginals()
        {
            foreach (var id in _originalIds)
            {
                var obj = _doc.Objects.FindId(id);
                // The IsHidden check means objects that are already visible are left untouched.
                if (obj != null && obj.IsHidden) _doc.Objects.Show(obj, ignoreLayerMode: true);
            }
        }

        void InitUI()
        {
            _gridContent = new Eto.Forms.StackLayout { Width = 220, Padding = new Eto.Drawing.Padding(10), Spacing = 0, HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Left };
            RebuildGridItems();
            _smoothContent = new Eto.Forms.StackLayout { Width = 220, Padding = new Eto.Drawing.Padding(10), Spacing = 0, HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Left };
            RebuildSmoothItems();
            var statusRow = new Eto.Forms.TableLayout
            {
                Width = GenW, Padding = new Eto.Drawing.Padding(0, 0, 0, 6),
                Rows = { new Eto.Forms.TableRow(_statusLeft, _statusRight) }
            };

            var content = new Eto.Forms.DynamicLayout { Padding = new Eto.Drawing.Padding(12), Spacing = new Eto.Drawing.Size(0, 8) };
            content.Add(statusRow);
            content.Add(new Eto.Forms.GroupBox { Text = "SAMPLING", Content = new Eto.Forms.Panel { Width = GenW, Content = _gridContent } });
            content.Add(new Eto.Forms.GroupBox { Text = "SMOOTHING", Content = new Eto.Forms.Panel { Width = GenW, Content = _smoothContent } });

            var bakeBtn = ZDialog.Btn("Bake");
            var cancelBtn = ZDialog.Btn("Cancel");
            var resetBtn = ZDialog.Btn("Reset");

            // Settings are saved only on Bake; Cancel or closing the window keeps the previously
            // stored values.
            bakeBtn.Click += (s, e) => { _kept = true; SaveSettings(); Close(); };
            cancelBtn.Click += (s, e) => Close();
            // With defaultsOnly, LoadSettings restores a length of 30, the grid on, control points
            // off, smoothing 0 and contours off. Each value change fires its own Refresh before
            // the explicit one here.
            resetBtn.Click += (s, e) => { LoadSettings(defaultsOnly: true); RebuildGridItems(); RebuildSmoothItems(); Refresh(); };

            content.Add(ZDialog.ButtonRow(new[] { resetBtn }, new[] { bakeBtn, cancelBtn }));
            Content = content;

            _minUvLength.ValueChanged += (s, e) => Refresh();
            _showControlPoints.CheckedChanged += (s, e) => Refresh();
            _showGrid.CheckedChanged += (s, e) => Refresh();
            _smoothing.ValueChanged += (s, e) => Refresh();
            _showContour.CheckedChanged += (s, e) => Refresh();
        }

        // Keep a property-label control's VerticalAlignment = Center so
        // options are aligned on middle.
        static Eto.Forms.Control FieldRow(string label, ZNumberField field, string tip)
        {
            // The field's own label is moved outside and replaced by extLabel, which gives every
            // row the same fixed label column width.
            field.LabelOutside = true;
            field.Label = label;
            field.ToolTip = tip;
            var extLabel = new Eto.Forms.Label
            {
                Text = label, Width = LabelColW, Height = 18,
                VerticalAlignment = Eto.Forms.VerticalAlignment.Center,
                ToolTip = tip
            };
            field.ExternalLabel = extLabel;
            return new Eto.Forms.StackLayout
            {
                Orientation = Eto.Forms.Orientation.Horizontal, Spacing = 8,
                VerticalContentAlignment = Eto.Forms.VerticalAlignment.Center,
                Items = { extLabel, field }
            };
        }

        void RebuildGridItems()
        {
            _gridContent.Items.Clear();
            ZDialog.AddSpaced(_gridContent, FieldRow("Min UV Length", _minUvLength,
                "Target minimum control-point grid cell\nlength (model units). U and V counts are\nresolved independently so grid cells stay\nroughly square on non-square surfaces.\nNo upper limit — larger values just make\nthe grid sparser."), 6);
            // Show Grid and Show Control Pts share one row.
            int innerW = 220;
            var pair = new Eto.Forms.TableLayout
            {
                Width = innerW,
                Rows = { new Eto.Forms.TableRow(new Eto.Forms.TableCell(_showGrid, true), new Eto.Forms.TableCell(_showControlPoints, true)) }
            };
            ZDialog.AddSpaced(_gridContent, pair, 6);
        }

        void RebuildSmoothItems()
        {
            _smoothContent.Items.Clear();
            ZDialog.AddSpaced(_smoothContent, FieldRow("Iteration", _smoothing,
                "Iterations of edge-aware smoothing applied\nto the projected heights (0 = off)."), 6);
            _showContour.ToolTip = "Contour interval is fixed at 1 ft (Imperial\ndocuments) or 1 m (Metric documents).\nPreview only — not baked.";
            ZDialog.AddSpaced(_smoothContent, _showContour, 6);
        }

        void Refresh() => _debouncer.Trigger();

        void Recompute()
        {
            double tol = _doc.ModelAbsoluteTolerance;
            double minUv = _minUvLength.Value;
            // The cast truncates toward zero, although DecimalPlaces 0 already keeps the value
            // whole.
            int iterations = (int)_smoothing.Value;
            // The preview passes FastRenderMesh here, while Bake passes ZPreviewMesh.Quality, so
            // the two calls can use different meshing parameters.
            ZSiteModifierEngine.ClassifyTargets(_targetGeos, MeshingParameters.FastRenderMesh, out var targetBreps, out var targetMeshes);

            // Checked is a nullable bool, so an indeterminate state counts as off.
            bool showCtrl = _showControlPoints.Checked == true;
            bool showGrid = _showGrid.Checked == true;
            bool showContour = _showContour.Checked == true;
            // The spacing is one foot or one metre expressed in model units. For example, an inch
            // document gives 12 and a millimetre document gives 1000.
            double contourSpacing = DefaultContourSpacing;

            var results = new List<Brep>();
            var controlPoints = new List<Point3d>();
            var gridCurves = new List<Curve>();
            var contours = new List<ZSiteModifierEngine.SiteContour>();
            int totalPoints = 0;
            double maxDev = 0;
            foreach (var original in _originals)
            {
                // totalPoints sums u times v over the successful sites. For example, two sites
                // with 10x8 and 5x5 grids give 80 + 25 = 105. maxDev keeps the largest deviation
                // across all sites.
                var result = ZSiteModifierEngine.BuildSmoothedSite(original, minUv, targetBreps, targetMeshes, tol, iterations,
                    out var grid, out int u, out int v, out double deviation);
                if (result != null)
                {
                    results.Add(result);
                    totalPoints += u * v;
                    maxDev = Math.Max(maxDev, deviation);
                    if (showContour)
                        contours.AddRange(ZSiteModifierEngine.BuildContours(result, contourSpacing, tol, _doc));
                }
                // The grid is checked separately from the result, so overlays are still drawn for
                // a site whose result came back null.
                if (grid != null)
                {
                    if (showCtrl) controlPoints.AddRange(ZSiteModifierEngine.AllControlPoints(grid));
                    if (showGrid) gridCurves.AddRange(ZSiteModifierEngine.ControlGridCurves(grid));
                }
            }

            // The left text is blank when no site produced a result, and deviation is reported
            // only when smoothing iterations are above zero.
            _statusLeft.Text = results.Count > 0 ? $"Control Points: {totalPoints}" : "";
            _statusRight.Text = iterations > 0 ? $"Deviation: {ZUnits.FormatLength(maxDev, _doc)}" : "";

            // The conduit gets new lists rather than edited ones, and the Redraw makes the change
            // appear.
            _conduit.Results = results;
            _conduit.ShowControlPoints = showCtrl;
            _conduit.ControlPoints = controlPoints;
            _conduit.ShowGrid = showGrid;
            _conduit.GridCurves = gridCurves;
            _conduit.ShowContour = showContour;
            _conduit.Contours = contours;
            _doc.Views.Redraw();
        }

        /// <summary>
        /// Rebuilds every site from the current control values instead of reusing the preview
        /// breps, and contours are not added to the document. It runs from the Closed handler after
        /// the originals are shown again.
        /// </summary>
        void Bake()
        {
            double tol = _doc.ModelAbsoluteTolerance;
            double minUv = _minUvLength.Value;
            int iterations = (int)_smoothing.Value;
            ZSiteModifierEngine.ClassifyTargets(_targetGeos, ZPreviewMesh.Quality, out var targetBreps, out var targetMeshes);

            // Layer creation and every AddBrep fall inside one undo record. The finally block
            // closes that record even if a build throws.
            uint rec = _doc.BeginUndoRecord(KeyPrefix);
            try
            {
                int layerIdx = ZLayers.EnsureToolLayer(_doc, KeyPrefix);
                var attrs = new ObjectAttributes { LayerIndex = layerIdx };
                foreach (var original in _originals)
                {
                    var result = ZSiteModifierEngine.BuildSmoothedSite(original, minUv, targetBreps, targetMeshes, tol, iterations);
                    // A site whose rebuild returns null is skipped without any message.
                    if (result != null) _doc.Objects.AddBrep(result, attrs);
                }
            }
            finally { _doc.EndUndoRecord(rec); }
        }

        double DefaultContourSpacing => ZDialog.IsImperial(_doc.ModelUnitSystem)
            ? RhinoMath.UnitScale(UnitSystem.Feet, _doc.ModelUnitSystem)
            : RhinoMath.UnitScale(UnitSystem.Meters, _doc.ModelUnitSystem);

        /// <summary>
        /// With defaultsOnly, the "!defaultsOnly &amp;&amp;" form gives false and the "defaultsOnly
        /// ||" form gives true, so the stored settings are never read during a reset.
        /// </summary>
        void LoadSettings(bool defaultsOnly = false)
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            _minUvLength.Value = defaultsOnly ? 30.0 : s.GetDouble("zSiteModifier_minUvLength", 30.0);
            _showControlPoints.Checked = !defaultsOnly && s.GetBool("zSiteModifier_showControlPoints", false);
            _showGrid.Checked = defaultsOnly || s.GetBool("zSiteModifier_showGrid", true);
            _smoothing.Value = defaultsOnly ? 0.0 : s.GetDouble("zSiteModifier_smoothing", 0.0);
            _showContour.Checked = !defaultsOnly && s.GetBool("zSiteModifier_showContour", false);
        }

        void SaveSettings()
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            s.SetDouble("zSiteModifier_minUvLength", _minUvLength.Value);
            // The "?? false" maps an indeterminate checkbox to false before storing it.
            s.SetBool("zSiteModifier_showControlPoints", _showControlPoints.Checked ?? false);
            s.SetBool("zSiteModifier_showGrid", _showGrid.Checked ?? false);
            s.SetDouble("zSiteModifier_smoothing", _smoothing.Value);
            s.SetBool("zSiteModifier_showContour", _showContour.Checked ?? false);
        }
    }
}
