/*
 * Lets the user set a latitude/longitude box, then fetches the chosen web layers into the
 * document. LoadSettings fills the controls at construction, and SaveSettings runs at each Fetch.
 * The area reaches _area only through SetArea, called by ParseLink or by the map picker's
 * callback. Fetch requires _area. It fetches terrain first, and the roads, rail, buildings and
 * trees steps reuse that mesh. Each layer goes through Step and then Add. OnClosed cancels a
 * running fetch and disposes the picker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace BrabeVik
{
    /// <summary>
    /// Site context from web data: the area (a pasted map link or a box drawn on the local map page), the layers to
    /// fetch, and Fetch, which runs the clients one after another and adds their geometry to sub-layers of
    /// "zSiteContext", placed by the document's Earth anchor (set to the area's centre when the document has none).
    /// </summary>
    public class ZSiteContextDialog : Form
    {
        const string Key = "zSiteContext_";
        /// <summary>
        /// Fetch casts the selected index straight to ResolutionMode, so this order must follow
        /// that enum. LoadSettings clamps the stored index to 0..3 for these four items.
        /// </summary>
        static readonly string[] ResolutionItems = { "Auto", "1 m (USGS)", "10-30 m", "Global 30-90 m" };   // ZOpenTopographyClient.ResolutionMode
        /// <summary>
        /// Fetch uses Overture when index 1 is selected and OSM otherwise.
        /// </summary>
        static readonly string[] BuildingItems = { "OSM", "Overture" };

        readonly RhinoDoc _doc;
        readonly TextBox _link = new TextBox { Width = ZDialog.NumberFieldW };
        readonly DropDown _order = new DropDown();
        readonly Label _areaText = new Label { Width = ZDialog.NumberFieldW, TextColor = ZTokens.HintColor };
        readonly Button _pick = ZDialog.Btn("Pick on Map");
        readonly ZCheckBox _terrain = new ZCheckBox { Text = "Terrain" };
        readonly DropDown _resolution = new DropDown();
        readonly TextBox _apiKey = new TextBox { Width = ZDialog.NumberFieldW };
        readonly ZCheckBox _buildings = new ZCheckBox { Text = "Buildings" };
        readonly DropDown _buildingSource = new DropDown();
        readonly ZCheckBox _roads = new ZCheckBox { Text = "Roads" };
        readonly ZCheckBox _rail = new ZCheckBox { Text = "Rail" };
        readonly ZCheckBox _water = new ZCheckBox { Text = "Water" };
        readonly ZCheckBox _landUse = new ZCheckBox { Text = "Land Use" };
        readonly ZCheckBox _trees = new ZCheckBox { Text = "Trees" };
        readonly RowStatus _status = new RowStatus { Width = 260, Text = "Set the area: paste a map link or pick it on the map." };
        readonly Button _fetch = ZDialog.Btn("Fetch");
        readonly Button _close = ZDialog.Btn("Close");

        (double W, double S, double E, double N)? _area;
        /// <summary>
        /// Created on the first OpenMap, reused by later calls and disposed in OnClosed.
        /// </summary>
        ZAreaPickerServer _picker;
        /// <summary>
        /// Replaced at each Fetch; the busy-status cancel action and OnClosed cancel the current
        /// one.
        /// </summary>
        CancellationTokenSource _cts;

        public ZSiteContextDialog(RhinoDoc doc)
        {
            _doc = doc;
            Title = "Site Context";
            ZDialog.MakeFixed(this);
            // Items are added before LoadSettings so the restored SelectedIndex values point at
            // existing entries.
            foreach (var s in ZBboxParser.OrderNames) _order.Items.Add(s);
            foreach (var s in ResolutionItems) _resolution.Items.Add(s);
            foreach (var s in BuildingItems) _buildingSource.Items.Add(s);
            LoadSettings();

            var area = new StackLayout { Spacing = 0, Padding = new Padding(10) };
            ZDialog.AddSpaced(area, ZDialog.CustomRow("Map Link", _link, "A map link or four numbers: the box to fetch."));
            ZDialog.AddSpaced(area, ZDialog.DropDownRow("Order", _order, "The order of the four numbers."));
            ZDialog.AddSpaced(area, ZDialog.CustomRow("Area", _areaText));
            ZDialog.AddSpaced(area, ZDialog.ButtonRow(_pick));

            var layers = new StackLayout { Spacing = 0, Padding = new Padding(10) };
            ZDialog.AddSpaced(layers, _terrain);
            ZDialog.AddSpaced(layers, ZDialog.DropDownRow("Resolution", _resolution, "Auto tries USGS 1 m, then OpenTopography's 10 m to 90 m data sets."));
            ZDialog.AddSpaced(layers, ZDialog.CustomRow("API Key", _apiKey, "OpenTopography API key."));
            ZDialog.AddSpaced(layers, _buildings);
            ZDialog.AddSpaced(layers, ZDialog.DropDownRow("Source", _buildingSource));
            foreach (var c in new[] { _roads, _rail, _water, _landUse, _trees }) ZDialog.AddSpaced(layers, c);

            var layout = new DynamicLayout { Spacing = new Size(0, 8) };
            layout.Add(new GroupBox { Text = "AREA", Content = area });
            layout.Add(new GroupBox { Text = "LAYERS", Content = layers });
            layout.Add(_status.Slot);
            layout.Add(ZDialog.ButtonRow(_fetch, _close));
            Padding = new Padding(ZDialog.OuterPadding);
            Content = layout;

            // Handlers are attached after LoadSettings, so restoring the order index does not
            // trigger ParseLink during construction.
            _link.TextChanged += (_, _) => ParseLink();
            _order.SelectedIndexChanged += (_, _) => ParseLink();
            _pick.Click += (_, _) => OpenMap();
            _fetch.Click += (_, _) => Fetch();
            _close.Click += (_, _) => Close();
        }

        void LoadSettings()
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            // Each index is clamped so an out-of-range stored value still selects an existing
            // item.
            _order.SelectedIndex = Math.Clamp(s.GetInteger(Key + "order", 0), 0, 2);
            _resolution.SelectedIndex = Math.Clamp(s.GetInteger(Key + "resolution", 0), 0, 3);
            _apiKey.Text = s.GetString(Key + "apiKey", "");
            _buildingSource.SelectedIndex = Math.Clamp(s.GetInteger(Key + "buildingSource", 0), 0, 1);
            _terrain.Checked = s.GetBool(Key + "terrain", true);
            _buildings.Checked = s.GetBool(Key + "buildings", true);
            _roads.Checked = s.GetBool(Key + "roads", false);
            _rail.Checked = s.GetBool(Key + "rail", false);
            _water.Checked = s.GetBool(Key + "water", false);
            _landUse.Checked = s.GetBool(Key + "landUse", false);
            _trees.Checked = s.GetBool(Key + "trees", true);
        }

        void SaveSettings()
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            s.SetInteger(Key + "order", _order.SelectedIndex);
            s.SetInteger(Key + "resolution", _resolution.SelectedIndex);
            s.SetString(Key + "apiKey", _apiKey.Text ?? "");
            s.SetInteger(Key + "buildingSource", _buildingSource.SelectedIndex);
            // Checked is a nullable bool; comparing with true stores false for null.
            s.SetBool(Key + "terrain", _terrain.Checked == true);
            s.SetBool(Key + "buildings", _buildings.Checked == true);
            s.SetBool(Key + "roads", _roads.Checked == true);
            s.SetBool(Key + "rail", _rail.Checked == true);
            s.SetBool(Key + "water", _water.Checked == true);
            s.SetBool(Key + "landUse", _landUse.Checked == true);
            s.SetBool(Key + "trees", _trees.Checked == true);
        }

        // ---- area

        void ParseLink()
        {
            // Blank text is ignored, so an area picked on the map stays set.
            if (string.IsNullOrWhiteSpace(_link.Text)) return;
            // The parser may read the numbers in a different order than the one selected. If it
            // reports order 2 while 0 is selected, the note reads "read as " plus OrderNames[2].
            if (ZBboxParser.TryParse(_link.Text, _order.SelectedIndex, out var box, out int used, out string error))
                SetArea(box, used != _order.SelectedIndex ? "read as " + ZBboxParser.OrderNames[used] : null);
            else
            {
                _area = null;
                _areaText.Text = error;
            }
        }

        void SetArea((double W, double S, double E, double N) box, string note)
        {
            _area = box;
            // Width is the distance along the south edge from (S,W) to (S,E). Height is the
            // distance along the west edge from (S,W) to (N,W).
            double wm = ZOpenTopographyClient.HaversineMetersPublic(box.S, box.W, box.S, box.E);
            double hm = ZOpenTopographyClient.HaversineMetersPublic(box.S, box.W, box.N, box.W);
            // Invariant formatting keeps '.' in the coordinates; N0 rounds the sizes to whole
            // metres with group separators.
            _areaText.Text = FormattableString.Invariant($"W {box.W:0.#####}, S {box.S:0.#####}, E {box.E:0.#####}, N {box.N:0.#####} ({wm:N0} m x {hm:N0} m)")
                + (note != null ? $", {note}" : "");
            _status.Text = "Ready to fetch.";
        }

        void OpenMap()
        {
            var eap = _doc.EarthAnchorPoint;
            // A latitude and longitude of both zero count as no anchor, the same test Fetch uses.
            // NaN is then passed to the picker in place of a start point.
            bool anchored = eap.EarthBasepointLatitude != 0 || eap.EarthBasepointLongitude != 0;
            _picker ??= new ZAreaPickerServer();
            string url;
            try
            {
                // The listener calls back on its own thread: hand the box to the UI thread.
                url = _picker.Start((w, s, e, n) => Application.Instance.AsyncInvoke(() => SetArea((w, s, e, n), "from the map")),
                    anchored ? eap.EarthBasepointLatitude : double.NaN, anchored ? eap.EarthBasepointLongitude : double.NaN);
            }
            catch (Exception ex)
            {
                _status.Text = ex.Message;
                return;
            }
            // A failure to open the browser is ignored, because the URL is also shown in the
            // status text.
            try { Application.Instance.Open(url); } catch { }
            _status.Text = "Draw the box on the map page, then come back: " + url;
        }

        // ---- fetch

        async void Fetch()
        {
            // The pattern copies the nullable tuple into a, so later edits to _area do not affect
            // this run.
            if (_area is not { } a)
            {
                _status.Text = "Set the area first: paste a map link or pick it on the map.";
                return;
            }
            SaveSettings();
            var eap = _doc.EarthAnchorPoint;
            var report = new List<string>();
            // With no anchor, the box centre is used. For W 10, E 11, S 59, N 60, that gives
            // latitude 59.5 and longitude 10.5. It is written back through _doc.EarthAnchorPoint
            // so the document takes the new values.
            if (eap.EarthBasepointLatitude == 0 && eap.EarthBasepointLongitude == 0)
            {
                eap.EarthBasepointLatitude = (a.S + a.N) / 2;
                eap.EarthBasepointLongitude = (a.W + a.E) / 2;
                _doc.EarthAnchorPoint = eap;
                report.Add(FormattableString.Invariant($"Earth anchor set to {eap.EarthBasepointLatitude:0.#####}, {eap.EarthBasepointLongitude:0.#####}"));
            }
            // Units and tolerance are read once, before the first await, and shared by every step.
            var units = _doc.ModelUnitSystem;
            double tol = _doc.ModelAbsoluteTolerance;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            // Disabled until the finally block, so a second click cannot start an overlapping
            // fetch.
            _fetch.Enabled = false;
            // Filled by the terrain step, which runs first. It stays null when terrain is
            // unchecked, fails or yields no mesh, and the later builders then receive null.
            Mesh terrain = null;
            try
            {
                // Shows a busy status whose cancel action cancels _cts, then adds "name: result"
                // to the report. An ordinary exception becomes "name: message" and the next step
                // still runs. OperationCanceledException is rethrown to end the remaining steps
                // and reach the outer catch.
                async Task Step(string name, Func<Task<string>> job)
                {
                    _status.SetBusy(true, $"Fetching {name.ToLowerInvariant()}...", () => _cts.Cancel());
                    try { report.Add($"{name}: {await job()}"); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { report.Add($"{name}: {ex.Message}"); }
                }

                if (_terrain.Checked == true)
                    await Step("Terrain", async () =>
                    {
                        var grid = await ZOpenTopographyClient.FetchAsync(a.W, a.S, a.E, a.N, _apiKey.Text ?? "",
                            (ZOpenTopographyClient.ResolutionMode)_resolution.SelectedIndex, ct);
                        // Assigned before the null check, so a null result also leaves later steps
                        // without terrain.
                        terrain = ZTerrainMeshBuilder.Build(grid, eap, units);
                        if (terrain == null) return $"{grid.DataSetUsed}, no mesh from a {grid.Cols} x {grid.Rows} grid";
                        Add("Terrain", new[] { terrain });
                        return $"{grid.DataSetUsed}, {grid.Cols} x {grid.Rows} grid, mesh of {terrain.Vertices.Count} vertices";
                    });
                if (_buildings.Checked == true)
                    await Step("Buildings", async () =>
                    {
                        // The OSM client reports tile progress, which replaces the busy text with
                        // a done/total count.
                        var found = _buildingSource.SelectedIndex == 1
                            ? await ZOvertureBuildingsClient.FetchAsync(a.W, a.S, a.E, a.N, ct)
                            : await ZOsmBuildingsClient.FetchAsync(a.W, a.S, a.E, a.N,
                                (done, total) => _status.SetBusy(true, $"Fetching buildings ({done}/{total} tiles)...", () => _cts.Cancel()), ct);
                        var built = ZOsmBuildingMeshBuilder.Build(found, eap, units, tol, terrain);
                        // n counts only the extrusions actually added, so it can be lower than
                        // found.Count.
                        int n = Add("Buildings", built.HasHeightExtrusions.Concat(built.NoHeightExtrusions));
                        return $"{n} of {found.Count} extruded ({built.NoHeightExtrusions.Count} at the default height)";
                    });
                // Roads and rail share one client and builder, told apart by the rail flag, and
                // each lands on its own sub-layer.
                foreach (var (box, rail) in new[] { (_roads, false), (_rail, true) })
                    if (box.Checked == true)
                        await Step(rail ? "Rail" : "Roads", async () =>
                        {
                            var segments = await ZOvertureTransportationClient.FetchAsync(a.W, a.S, a.E, a.N, rail, ct);
                            var built = ZOvertureRoadBandBuilder.Build(segments, eap, units, tol, terrain);
                            int n = Add(rail ? "Rail" : "Roads", built.BandsByClass.Values.SelectMany(m => m));
                            return $"{n} bands from {segments.Count} segments";
                        });
                if (_water.Checked == true)
                    await Step("Water", async () =>
                    {
                        var features = await ZOvertureWaterClient.FetchAsync(a.W, a.S, a.E, a.N, ct);
                        var built = ZOvertureWaterBuilder.Build(features, eap, units, tol);
                        int n = Add("Water", built.WaterwayBands.Concat(built.WaterBodies));
                        return $"{n} surfaces from {features.Count} features";
                    });
                if (_landUse.Checked == true)
                    await Step("Land Use", async () =>
                    {
                        var areas = await ZOvertureLandUseClient.FetchAsync(a.W, a.S, a.E, a.N, ct);
                        // Land-use areas reuse the building builder with no default extrusion.
                        // Only their NoHeightProfiles are kept, as planar breps, and a null result
                        // from CreatePlanarBreps counts as none.
                        var built = ZOsmBuildingMeshBuilder.Build(areas, eap, units, tol, terrain, extrudeNoHeightToDefault: false);
                        int n = Add("Land Use", built.NoHeightProfiles.SelectMany(c => Brep.CreatePlanarBreps(c, tol) ?? Array.Empty<Brep>()));
                        return $"{n} green areas";
                    });
                if (_trees.Checked == true)
                    await Step("Trees", async () =>
                    {
                        var found = await ZOsmTreesClient.FetchAsync(a.W, a.S, a.E, a.N, null, ct);
                        // The inverse of the model-to-earth transform maps a tree's longitude (x)
                        // and latitude (y) into model coordinates.
                        eap.GetModelToEarthTransform(units).TryGetInverse(out var earthToModel);
                        // Each tree is placed by casting a ray straight down from 1 unit above the
                        // mesh's top. With top 40 and a hit at parameter 6, the point sits at z =
                        // 41 - 6 = 35. A miss, or no terrain (-1), puts the point at z 0.
                        double top = terrain?.GetBoundingBox(true).Max.Z ?? 0;
                        var points = found.Select(t =>
                        {
                            var p = earthToModel * new Point3d(t.Lon, t.Lat, 0);
                            double hit = terrain == null ? -1 : Intersection.MeshRay(terrain, new Ray3d(new Point3d(p.X, p.Y, top + 1), -Vector3d.ZAxis));
                            return new Rhino.Geometry.Point(new Point3d(p.X, p.Y, hit >= 0 ? top + 1 - hit : 0));
                        });
                        return $"{Add("Trees", points)} points";
                    });
                // One report line per layer, plus the anchor line when the anchor was set.
                _status.Text = string.Join("\n", report);
            }
            catch (OperationCanceledException)
            {
                report.Add("Cancelled.");
                _status.Text = string.Join("\n", report);
            }
            finally
            {
                // Runs after success, cancellation or any rethrown error, restoring the button and
                // status and redrawing.
                _status.SetBusy(false);
                _fetch.Enabled = true;
                _doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Ensures the "zSiteContext" root layer and the named sub-layer, then adds all items
        /// inside one undo record. Null items and failed adds are skipped, so three items with one
        /// null give 2. The sequence is enumerated once by Count, which is also when a lazy query
        /// such as the tree points runs.
        /// </summary>
        int Add(string layer, IEnumerable<GeometryBase> items)
        {
            int root = ZLayers.EnsureToolLayer(_doc, "zSiteContext");
            var attr = new ObjectAttributes { LayerIndex = ZLayers.EnsureSubLayerPreserveColor(_doc, root, layer, ZLayers.DefaultColor) };
            uint undo = _doc.BeginUndoRecord("zSiteContext " + layer);
            int n = items.Count(g => g != null && _doc.Objects.Add(g, attr) != Guid.Empty);
            _doc.EndUndoRecord(undo);
            return n;
        }

        /// <summary>
        /// Cancels any running fetch, disposes the map picker and stops the status timer before the
        /// base close.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _cts?.Cancel();
            _picker?.Dispose();
            _status.StopTimer();
            base.OnClosed(e);
        }
    }
}
