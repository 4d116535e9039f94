/*
 * Handles the dialog's interactive picks and their persistence. The picks cover the EPW file,
 * manual occluders, analysis targets, and a grid plane picked from an edge. For each Rhino pick
 * the dialog is hidden and then made visible again in a finally block. Results, grid planes and
 * settings are stored in each object's attribute UserDictionary under PlaneDictKey or
 * ResultDictKey, with the member Id appended for block members. When the document opens,
 * RestoreSessionOnOpen reads the comma-separated target list from the document strings, re-adds
 * each target through AddTarget and reloads its result through TryLoadResultFromObject. The shared
 * state includes _targets, _manualOccluderIds, _selectedTarget and _occluderMode, where index 1
 * means manual and any other index means auto.
 */
using System.Drawing;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik;

public partial class DaylightStudyDialog : Form
{
    // Lets the user pick an EPW weather file and loads it through TryLoadEpw.
    private void BrowseEpw()
    {
        // The dialog offers a single filter, so only files ending in .epw are listed by default.
        using var dlg = new Eto.Forms.OpenFileDialog
        {
            Title = "Select EPW Weather File",
            Filters =
            {
                new Eto.Forms.FileFilter("EnergyPlus Weather", "*.epw")
            }
        };
        // Any result other than Ok, such as cancel or closing the window, returns here and leaves
        // the currently loaded weather data unchanged.
        if (dlg.ShowDialog(this) != Eto.Forms.DialogResult.Ok)
            return;
        TryLoadEpw(dlg.FileName);
    }

    // The occluder mesh for one target's grid cells: everything collected in
    // "auto" mode, or exactly the picked objects in "manual" mode.
    private Mesh GetOccluders(AnalysisTarget target)
    {
        // The target itself never occludes its own cells
        var exclusions = new List<ZDaylightEngine.OccluderExclusion>
        {
            new ZDaylightEngine.OccluderExclusion(target.Id, target.MemberId),
        };
        // Generated preview meshes of every target are never occluders either
        foreach (var other in _targets)
        {
            // Only targets that already have a generated preview mesh add an exclusion here, and
            // that exclusion is passed without a member Id.
            if (other.PreviewMeshId is Guid otherPreviewId)
                exclusions.Add(new ZDaylightEngine.OccluderExclusion(otherPreviewId, null));
        }

        // Index 1 passes only the picked Ids to the engine, and any other index lets the engine
        // gather occluders from the whole document; in both cases the same exclusion list applies.
        return _occluderMode.SelectedIndex == 1
            ? ZDaylightEngine.CollectOccludersFromIds(
                _doc,
                _manualOccluderIds,
                exclusions)
            : ZDaylightEngine.CollectOccluders(
                _doc,
                exclusions);
    }

    // Manual occluder selection - cancelling falls back to auto mode
    private void SelectOccluders()
    {
        // The dialog is hidden so the viewport can be clicked, and the finally block makes it
        // visible again even if the pick throws.
        Visible = false;
        GetResult rc;
        GetObject go;
        try
        {
            go = new GetObject();
            go.SetCommandPrompt("Select occluding geometry (surfaces/meshes/polysurfaces/blocks that block daylight) - Esc to cancel");
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.InstanceReference | ObjectType.SubD | ObjectType.Extrusion;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            // A minimum of zero with no maximum means Enter with nothing picked is not a cancel,
            // so it reaches the code below and empties the manual list.
            rc = go.GetMultiple(0, 0);
        }
        finally
        {
            Visible = true;
        }
        if (rc == GetResult.Cancel)
        {
            // Cancelling switches the combo back to index 0 (auto) and refreshes the rows for that
            // mode; the previous manual list is kept.
            _occluderMode.SelectedIndex = 0;
            UpdateOccluderRowVisibility();
            return;
        }
        // The list is replaced rather than appended to, so each manual selection fully defines the
        // occluder set.
        _manualOccluderIds.Clear();
        foreach (var refObj in go.Objects())
        {
            // Picks without a document Id are skipped, so only real document objects are stored.
            if (refObj.ObjectId != Guid.Empty)
                _manualOccluderIds.Add(refObj.ObjectId);
        }
        UpdateOccluderCountLabel();
        // The classification preview is rebuilt only when manual mode is still active, since auto
        // mode does not read this list.
        if (_occluderMode.SelectedIndex == 1)
            UpdateClassificationPreview();
    }

    // Manual mode shows the picked count; auto mode counts the visible
    // occluder-type objects that aren't whole-object targets or their preview meshes
    private void UpdateOccluderCountLabel()
    {
        if (_occluderMode.SelectedIndex == 1)
        {
            _occluderCountLabel.Text = _manualOccluderIds.Count == 0
                ? "(none selected)"
                : $"{_manualOccluderIds.Count} object(s) selected";
            return;
        }
        var count = 0;
        // Uses the engine's own enumeration settings, so the objects counted here are drawn from
        // the same object list the auto collector enumerates.
        foreach (var obj in _doc.Objects.GetObjectList(ZDaylightEngine.OccluderEnumSettings))
        {
            if (obj?.Geometry is null)
                continue;
            var geo = obj.Geometry;
            // Uses the same five geometry kinds that the pickers accept; curves, points and other
            // types are never counted.
            var isOccluderType = geo is Mesh || geo is Brep || geo is Extrusion || geo is SubD || geo is InstanceReferenceGeometry;
            // Only a whole-object target hides its own object; a block-member target leaves its
            // instance counted. Every target's preview mesh is excluded, and hidden objects are
            // skipped.
            if (isOccluderType
                && !_targets.Any(t => (t.Id == obj.Id && !t.IsBlockMember) || t.PreviewMeshId == obj.Id)
                && ZDaylightEngine.IsObjectVisible(_doc, obj))
                count++;
        }
        _occluderCountLabel.Text = $"Participating Occluders: {count}";
    }

    // Picks a custom grid plane for one target by picking one of its own
    // edges; cancelling reverts the target to the World plane
    private void PickGridPlane(AnalysisTarget target)
    {
        // Passing the target's geometry as the scope limits the pick to that target's own edges.
        var result = RunEdgePickPlane(target.Geo);
        if (result is null)
        {
            CancelPickGridPlane(target);
            return;
        }
        // The plane is set and flagged, then written to the object before the list and preview are
        // rebuilt, so a reopened document restores it.
        target.ManualPlane = result.Value;
        target.UseManualPlane = true;
        SaveManualPlaneToObject(target);
        RebuildTargetList();
        RebuildGridPreview(target);
    }

    // Sets the SAME custom grid plane on every analysis target at once, picked
    // from the edges of all targets' geometry
    private void PickGridPlaneForAllTargets()
    {
        // With no targets there is no edge scope, so the method returns without showing a prompt.
        if (_targets.Count == 0)
            return;
        var result = RunEdgePickPlane(null, _targets);
        // A cancelled pick here, unlike the single-target version, leaves every target's existing
        // plane and flag as they were.
        if (result is null)
            return;
        // Each target gets the identical plane, and each object stores its own copy; the list is
        // rebuilt once after the loop.
        foreach (var target in _targets)
        {
            target.ManualPlane = result.Value;
            target.UseManualPlane = true;
            SaveManualPlaneToObject(target);
            RebuildGridPreview(target);
        }
        RebuildTargetList();
    }

    // scope = the edges to pick from:
    //   1. scope        - edges of that geometry only
    //   2. scopeTargets - edges of these targets' geometry
    //   3. neither      - edges of every visible object in the document
    private Plane? RunEdgePickPlane(GeometryBase scope, List<AnalysisTarget> scopeTargets = null)
    {
        // A return inside the try still runs the finally block, so every early null below also
        // restores the dialog.
        Visible = false;
        Point3d? xPoint = null;
        Vector3d? xDirection = null;
        try
        {
            // With no edges there is nothing to pick, so the method returns null and callers treat
            // this like a cancel.
            var hoverEdges = CollectPickableEdges(scope, scopeTargets);
            if (hoverEdges.Count == 0)
                return null;

            var xEdgePicker = new GetPoint();
            xEdgePicker.SetCommandPrompt("Select an edge to set the grid's X axis (mesh or surface/polysurface edge)");
            // Pressing Enter makes Get return Nothing rather than Point, which takes the null
            // return below.
            xEdgePicker.AcceptNothing(true);
            // Object snap and curve snap are both off so the reported point is the raw cursor
            // position used for the edge lookup.
            xEdgePicker.PermitObjectSnap(false);
            xEdgePicker.EnableSnapToCurves(false);
            Curve hoverEdge = null;
            var viewport = _doc.Views.ActiveView?.ActiveViewport;
            // The handler runs on every cursor move and highlights the edge nearest the cursor in
            // yellow at width 3; the final pick is resolved again after the click.
            xEdgePicker.DynamicDraw += (_, e) =>
            {
                hoverEdge = ZEdgePick.ClosestEdgeOnScreen(e.Viewport, hoverEdges, e.CurrentPoint);
                if (hoverEdge != null)
                    e.Display.DrawCurve(hoverEdge, System.Drawing.Color.FromArgb(255, 255, 60), 3);
            };
            if (xEdgePicker.Get() != GetResult.Point)
                return null;
            // Resolve the edge under the actual click; the origin is the
            // endpoint nearer the click and X points away from it
            viewport = xEdgePicker.View()?.ActiveViewport;
            if (viewport == null)
                return null;
            // xClick, which comes back from the screen-space lookup, is the point the endpoint
            // distances below are measured from.
            var xEdge = ZEdgePick.ClosestEdgeOnScreen(viewport, hoverEdges, xEdgePicker.Point(), out var xClick);
            if (xEdge is null)
                return null;
            var edgeStart = xEdge.PointAtStart;
            var edgeEnd = xEdge.PointAtEnd;
            // A tie goes to the start point. For example, on an edge from (0,0,0) to (10,0,0) with
            // xClick at (8,0,0), the origin is (10,0,0) and X becomes (-10,0,0), unitized to
            // (-1,0,0).
            var originPt = xClick.DistanceTo(edgeStart) <= xClick.DistanceTo(edgeEnd)
                ? edgeStart
                : edgeEnd;
            var xDir = originPt == edgeStart
                ? edgeEnd - edgeStart
                : edgeStart - edgeEnd;
            // A zero-length direction, such as on a closed edge whose start and end coincide,
            // cannot be unitized, so the pick is abandoned.
            if (!xDir.Unitize())
                return null;
            xPoint = originPt;
            xDirection = xDir;
        }
        finally
        {
            Visible = true;
        }

        // Both values are set together at the end of the try, so they are null only if the try
        // returned early.
        if (xPoint == null || xDirection == null)
            return null;

        // Y is horizontal and perpendicular to X; the plane is flipped so its normal points up
        var yDir = Vector3d.CrossProduct(Vector3d.ZAxis, xDirection.Value);
        if (!yDir.Unitize())
            yDir = Vector3d.YAxis;
        var plane = new Plane(xPoint.Value, xDirection.Value, yDir);
        // Negating Y reverses the plane's normal while keeping the origin and X axis from the
        // edge.
        if (plane.ZAxis.Z < 0)
            plane = new Plane(plane.Origin, plane.XAxis, -plane.YAxis);
        return plane;
    }

    /// <summary>
    /// Only the flag is cleared, so ManualPlane and any plane stored on the object keep their
    /// values.
    /// </summary>
    private void CancelPickGridPlane(AnalysisTarget target)
    {
        target.UseManualPlane = false;
        RebuildTargetList();
        RebuildGridPreview(target);
        SetStatus(Guid.NewGuid().ToString(), "Edge pick cancelled - reverted to World.", true);
    }

    // Every pickable edge in the given scope, rebuilt fresh on every pick
    private List<Curve> CollectPickableEdges(GeometryBase scope, List<AnalysisTarget> scopeTargets = null)
    {
        var edges = new List<Curve>();
        // A single geometry scope takes priority over a target list, and the document-wide scan
        // runs only when neither is given.
        if (scope != null)
        {
            AddEdges(scope, null);
            return edges;
        }
        if (scopeTargets != null)
        {
            foreach (var t in scopeTargets)
            {
                var scopeObj = _doc.Objects.FindId(t.Id);
                AddEdges(t.Geo, scopeObj);
            }
            return edges;
        }
        // Every visible object with geometry contributes, including generated preview meshes and
        // objects that are not targets.
        foreach (var obj in _doc.Objects)
        {
            if (!obj.Visible || obj.Geometry is null)
                continue;
            AddEdges(obj.Geometry, obj);
        }
        return edges;

        // Recursive - block instances descend into their definition's objects,
        // placed at the instance's position
        void AddEdges(GeometryBase geo, RhinoObject sourceObj)
        {
            switch (geo)
            {
                case Mesh mesh:
                    // Only naked (boundary) mesh edges are collected, so interior mesh edges can't
                    // be picked and a closed mesh contributes none.
                    var meshEdges = mesh.GetNakedEdges();
                    if (meshEdges is not null)
                    {
                        foreach (var e in meshEdges)
                            edges.Add(e.ToNurbsCurve());
                    }
                    return;
                case Brep brep:
                    // Every Brep edge is duplicated, including interior seams between faces.
                    foreach (var brepEdge in brep.Edges)
                    {
                        var edgeCurve = brepEdge.DuplicateCurve();
                        if (edgeCurve is not null)
                            edges.Add(edgeCurve);
                    }
                    return;
                case Extrusion extrusion:
                    // Extrusions and SubDs are converted to a Brep and passed back through the
                    // Brep case.
                    var extBrep = extrusion.ToBrep();
                    if (extBrep is not null)
                        AddEdges(extBrep, sourceObj);
                    return;
                case SubD subd:
                    var subdBrep = subd.ToBrep(SubDToBrepOptions.Default);
                    if (subdBrep is not null)
                        AddEdges(subdBrep, sourceObj);
                    return;
                case InstanceReferenceGeometry xref:
                    // A missing definition or missing definition objects contribute no edges;
                    // geometry types not matched by any case add nothing.
                    var def = _doc.InstanceDefinitions.FindId(xref.ParentIdefId);
                    if (def is null)
                        return;
                    var defObjs = def.GetObjects();
                    if (defObjs is null)
                        return;
                    foreach (var defObj in defObjs)
                    {
                        if (defObj?.Geometry is null)
                            continue;
                        // Each member is duplicated before transforming, so the definition's own
                        // geometry is not moved.
                        var memberClone = defObj.Geometry.Duplicate();
                        memberClone.Transform(xref.Xform);
                        AddEdges(memberClone, sourceObj);
                    }
                    return;
            }
        }
    }

    // Nearest edge to a point in model space
    private static Curve ClosestEdge(List<Curve> edges, Point3d pt)
    {
        Curve best = null;
        var bestDist = double.MaxValue;
        foreach (var edge in edges)
        {
            // Edges whose closest-point search fails are skipped. An empty list returns null, and
            // on equal distances the earlier edge is kept.
            if (!edge.ClosestPoint(pt, out var t))
                continue;
            var dist = edge.PointAt(t).DistanceTo(pt);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = edge;
            }
        }
        return best;
    }

    private void SaveManualPlaneToObject(AnalysisTarget target)
    {
        var obj = _doc.Objects.FindId(target.Id);
        if (obj is null)
            return;
        // Block members share one instance object, so each member's keys carry its Id to keep
        // their planes apart.
        var key = target.IsBlockMember ? $"{PlaneDictKey}_{target.MemberId}" : PlaneDictKey;
        // The duplicated attributes are edited and then committed through ModifyAttributes.
        var attrs = obj.Attributes.Duplicate();
        // No plane (World): the saved plane is removed, so a later session starts from World too
        foreach (var suffix in new[] { "_Origin", "_X", "_Y" })
            attrs.UserDictionary.Remove(key + suffix);
        if (target.ManualPlane is Plane plane)
        {
            attrs.UserDictionary.Set(key + "_Origin", plane.Origin);
            attrs.UserDictionary.Set(key + "_X", plane.XAxis);
            attrs.UserDictionary.Set(key + "_Y", plane.YAxis);
        }
        // Hidden objects are shown for the modify and hidden again afterwards;
        // a failed modify is retried against a fresh lookup
        var wasHidden = obj.IsHidden;
        if (wasHidden)
            _doc.Objects.Show(obj, true);
        var ok = _doc.Objects.ModifyAttributes(obj, attrs, true);
        if (wasHidden)
            _doc.Objects.Hide(obj, true);
        if (!ok)
        {
            // The retry's own result is not checked, and no further attempt follows it.
            var refreshed = _doc.Objects.FindId(target.Id);
            if (refreshed is not null)
                _doc.Objects.ModifyAttributes(refreshed, attrs, true);
        }
    }

    private static Plane? LoadManualPlaneFromObject(RhinoObject obj, Guid? memberId = null)
    {
        // Uses the same key scheme as SaveManualPlaneToObject, with a member Id selecting the
        // suffixed keys.
        var key = memberId.HasValue ? $"{PlaneDictKey}_{memberId}" : PlaneDictKey;
        var dict = obj.Attributes.UserDictionary;
        // Unset defaults make a missing key fail the IsValid check, so an object with no saved
        // plane returns null.
        var origin = dict.GetPoint3d(key + "_Origin", Point3d.Unset);
        var x = dict.GetVector3d(key + "_X", Vector3d.Unset);
        var y = dict.GetVector3d(key + "_Y", Vector3d.Unset);
        if (!origin.IsValid || !x.IsValid || !y.IsValid || x.IsZero || y.IsZero)
            return null;
        return new Plane(origin, x, y);
    }

    // Resolves one member of a block instance, with its geometry transformed
    // to the instance's position
    private static (RhinoObject rhinoObject, GeometryBase liveGeometry)? ResolveBlockMember(
        RhinoDoc doc, Guid instanceId, Guid memberId)
    {
        // An Id that is missing from the document, or that is not a block instance, yields null.
        if (doc.Objects.FindId(instanceId) is not Rhino.DocObjects.InstanceObject instanceObj)
            return null;
        // Only the definition's top-level objects are searched for the member Id.
        var childObj = instanceObj.InstanceDefinition?.GetObjects()?
            .FirstOrDefault(o => o?.Id == memberId);
        if (childObj?.Geometry is null)
            return null;
        // The member's geometry is duplicated and moved to the instance's position, while the
        // returned RhinoObject is the definition member itself.
        var liveGeom = childObj.Geometry.Duplicate();
        liveGeom.Transform(instanceObj.InstanceXform);
        return (childObj, liveGeom);
    }

    private void SaveResultToObject(AnalysisTarget target)
    {
        var obj = _doc.Objects.FindId(target.Id);
        if (obj is null)
            return;
        // Block target: suffix every key with the member Id, mirroring PlaneDictKey,
        // since multiple block members can share one InstanceObject - whole-object
        // targets stay unsuffixed
        var key = target.IsBlockMember ? $"{ResultDictKey}_{target.MemberId}" : ResultDictKey;
        // Clone first - never mutate RhinoObject.Attributes in place. Matches SaveManualPlaneToObject.
        var attrs = obj.Attributes.Duplicate();
        // A null name removes the key, so an earlier custom name is not restored later.
        if (target.CustomName != null)
            attrs.UserDictionary.Set(key + "_CustomName", target.CustomName);
        else
            attrs.UserDictionary.Remove(key + "_CustomName");
        // Grid-density slider value - restored back into target.GridDensity by
        // TryLoadResultFromObject
        attrs.UserDictionary.Set(key + "_GridDensity", target.GridDensity);
        // Computation history, one entry per line - see TryLoadResultFromObject
        if (target.History.Count > 0)
            attrs.UserDictionary.Set(key + "_History", string.Join("\n", target.History.Select(e => e.ToPersistLine())));
        else
            attrs.UserDictionary.Remove(key + "_History");
        // Result payload only when a computed result with a preview mesh exists;
        // vertex values use the "R" format so they round-trip exactly
        if (target.ResultVertexPct is not null && target.LastComputedMetric is not null && target.PreviewMeshId is Guid presentedMeshId)
        {
            // The values are joined with '|', for example 12.5 and 0.1 become "12.5|0.1";
            // TryLoadResultFromObject splits on the same character.
            attrs.UserDictionary.Set(key + "_VertexPct", string.Join("|", target.ResultVertexPct.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture))));
            attrs.UserDictionary.Set(key + "_PreviewMeshId", presentedMeshId.ToString());
            attrs.UserDictionary.Set(key + "_MinPct", target.MinPct);
            attrs.UserDictionary.Set(key + "_MaxPct", target.MaxPct);
            attrs.UserDictionary.Set(key + "_SdaPercent", target.SdaPercent);
            // Null percentages are stored as NaN, and loading maps NaN back to null.
            attrs.UserDictionary.Set(key + "_AseFailPercent", target.AseFailPercent ?? double.NaN);
            attrs.UserDictionary.Set(key + "_UdiFell", target.UdiFellPercent ?? double.NaN);
            attrs.UserDictionary.Set(key + "_UdiSupplement", target.UdiSupplementPercent ?? double.NaN);
            attrs.UserDictionary.Set(key + "_UdiAutonomous", target.UdiAutonomousPercent ?? double.NaN);
            attrs.UserDictionary.Set(key + "_UdiExceeded", target.UdiExceededPercent ?? double.NaN);
            // The metric enum is stored as its integer value.
            attrs.UserDictionary.Set(key + "_Metric", (int)target.LastComputedMetric.Value);
            attrs.UserDictionary.Set(key + "_OccupiedHourCount", target.OccupiedHourCount);
        }
        else
        {
            // Without a presentable result, every result key is removed so a later load cannot
            // pick up stale values.
            foreach (var suffix in new[] { "_VertexPct", "_PreviewMeshId", "_MinPct", "_MaxPct", "_SdaPercent", "_AseFailPercent", "_UdiFell", "_UdiSupplement", "_UdiAutonomous", "_UdiExceeded", "_Metric", "_OccupiedHourCount" })
                attrs.UserDictionary.Remove(key + suffix);
        }
        // Uses the same show, modify, re-hide and retry sequence as SaveManualPlaneToObject.
        var wasHidden = obj.IsHidden;
        if (wasHidden)
            _doc.Objects.Show(obj, true);
        var ok = _doc.Objects.ModifyAttributes(obj, attrs, true);
        if (wasHidden)
            _doc.Objects.Hide(obj, true);
        if (!ok)
        {
            var refreshed = _doc.Objects.FindId(target.Id);
            if (refreshed is not null)
                _doc.Objects.ModifyAttributes(refreshed, attrs, true);
        }
    }

    private bool TryLoadResultFromObject(AnalysisTarget target)
    {
        // A target whose object is no longer in the document loads nothing and returns false.
        var obj = _doc.Objects.FindId(target.Id);
        if (obj is null)
            return false;
        var key = target.IsBlockMember ? $"{ResultDictKey}_{target.MemberId}" : ResultDictKey;
        var dict = obj.Attributes.UserDictionary;
        // Slider value - restored BEFORE the early "Vertex pct missing ->
        // stays undone" return below, so a target's own remembered cell size
        // survives even a reopen that never actually computed this target
        target.GridDensity = dict.GetDouble(key + "_GridDensity", target.GridDensity);
        // History is restored before that early return as well
        var persistedHistory = dict.GetString(key + "_History", "");
        // The in-memory history is replaced only when persisted text exists; otherwise it stays as
        // it is.
        if (!string.IsNullOrEmpty(persistedHistory))
        {
            target.History.Clear();
            // Blank lines are dropped, and lines that FromPersistLine cannot parse are skipped
            // while the rest are kept.
            foreach (var line in persistedHistory.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var entry = ComputeHistoryEntry.FromPersistLine(line);
                if (entry is not null)
                    target.History.Add(entry.Value);
            }
        }
        // So is the custom name - a target without a computed result can still
        // have one persisted from a prior session
        if (dict.GetString(key + "_CustomName", "") is string persistedCustomName && !string.IsNullOrEmpty(persistedCustomName))
            target.CustomName = persistedCustomName;
        var vertexPctJoined = dict.GetString(key + "_VertexPct", "");
        var previewMeshIdText = dict.GetString(key + "_PreviewMeshId", "");
        // Missing vertex text or an unparsable mesh Id returns false, but density, history and
        // name have already been applied.
        if (string.IsNullOrEmpty(vertexPctJoined) || !Guid.TryParse(previewMeshIdText, out var previewMeshId))
            return false;
        // The stored preview mesh must still exist in the document as a Mesh, or the result is
        // treated as missing.
        if (_doc.Objects.FindId(previewMeshId)?.Geometry is not Mesh previewMesh)
            return false;
        // Parse AND shape-check into locals FIRST, assigning target.ResultMesh
        // etc. only AFTER both pass - a malformed/disagreeing restore must
        // return false with the target's existing state untouched
        double[] vertexPct;
        try
        {
            // Any unparsable value throws, and the catch turns that into a false return before the
            // target is touched.
            vertexPct = vertexPctJoined.Split('|').Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        }
        catch
        {
            return false;
        }
        // Values and vertices must match one to one; a 120-vertex mesh with 119 stored values is
        // rejected.
        if (vertexPct.Length != previewMesh.Vertices.Count)
            return false;
        // Strip baked colors, same as a fresh compute
        var cleanMesh = previewMesh.DuplicateMesh();
        // Colors are cleared on the copy only; the preview mesh in the document keeps its colors.
        cleanMesh.VertexColors.Clear();
        target.ResultMesh = cleanMesh;
        target.ResultVertexPct = vertexPct;
        target.PreviewMeshId = previewMeshId;
        // A missing min, max or sDA key reads as 0.
        target.MinPct = dict.GetDouble(key + "_MinPct", 0);
        target.MaxPct = dict.GetDouble(key + "_MaxPct", 0);
        target.SdaPercent = dict.GetDouble(key + "_SdaPercent", 0);
        var restoredAse = dict.GetDouble(key + "_AseFailPercent", double.NaN);
        target.AseFailPercent = double.IsNaN(restoredAse) ? null : restoredAse;
        var restoredUdiFell = dict.GetDouble(key + "_UdiFell", double.NaN);
        var restoredUdiSupp = dict.GetDouble(key + "_UdiSupplement", double.NaN);
        var restoredUdiAuto = dict.GetDouble(key + "_UdiAutonomous", double.NaN);
        var restoredUdiExceed = dict.GetDouble(key + "_UdiExceeded", double.NaN);
        target.UdiFellPercent = double.IsNaN(restoredUdiFell) ? null : restoredUdiFell;
        target.UdiSupplementPercent = double.IsNaN(restoredUdiSupp) ? null : restoredUdiSupp;
        target.UdiAutonomousPercent = double.IsNaN(restoredUdiAuto) ? null : restoredUdiAuto;
        target.UdiExceededPercent = double.IsNaN(restoredUdiExceed) ? null : restoredUdiExceed;
        target.LastComputedMetric = (zAnalyzeDaylightMetricKind)dict.GetInteger(key + "_Metric", 0);
        target.OccupiedHourCount = dict.GetInteger(key + "_OccupiedHourCount", 0);
        // The status shows the stored headline value to zero decimals, so 42.6 becomes "43", with
        // the point count. Any metric other than ASE or UDI falls to the sDA text.
        target.Status = target.LastComputedMetric switch
        {
            zAnalyzeDaylightMetricKind.Ase => $"ASE {target.AseFailPercent:F0}% ({vertexPct.Length} pts)",
            zAnalyzeDaylightMetricKind.Udi => $"UDI {target.UdiAutonomousPercent:F0}% ({vertexPct.Length} pts)",
            _ => $"sDA {target.SdaPercent:F0}% ({vertexPct.Length} pts)",
        };
        return true;
    }

    // Re-adds the targets persisted in the document strings ("instanceId" or
    // "instanceId|memberId", comma-separated) and restores their results
    private void RestoreSessionOnOpen()
    {
        // A missing or empty value means no persisted session, so no targets are restored.
        var persisted = _doc.Strings.GetValue(SessionDictSection, SessionTargetsKey);
        if (string.IsNullOrEmpty(persisted))
            return;
        foreach (var entry in persisted.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = entry.Split('|');
            // Entries whose first part is not a Guid are skipped.
            if (!Guid.TryParse(parts[0], out var instanceId))
                continue;
            (RhinoObject rhinoObject, GeometryBase liveGeometry, Guid? memberId) resolved;
            // Only an entry of exactly two parts with a valid second Guid is a block member; any
            // other entry is treated as a whole object under its first Id.
            if (parts.Length == 2 && Guid.TryParse(parts[1], out var memberId))
            {
                if (ResolveBlockMember(_doc, instanceId, memberId) is not { } member)
                    continue;
                var instanceRhinoObj = _doc.Objects.FindId(instanceId);
                if (instanceRhinoObj is null)
                    continue;
                // The target is registered against the instance object but carries the member's
                // transformed geometry.
                resolved = (instanceRhinoObj, member.liveGeometry, memberId);
            }
            else
            {
                var rhinoObj = _doc.Objects.FindId(instanceId);
                if (rhinoObj?.Geometry is null)
                    continue;
                resolved = (rhinoObj, rhinoObj.Geometry, null);
            }
            // When AddTarget returns true, the new target is read from the end of _targets.
            if (!AddTarget(instanceId, resolved.liveGeometry, resolved.rhinoObject, resolved.memberId))
                continue;
            // The first target with a restored result becomes the selected one
            var restoredTarget = _targets[^1];
            if (TryLoadResultFromObject(restoredTarget))
            {
                if (_selectedTarget is null)
                    _selectedTarget = restoredTarget;
                // A successful load has already set PreviewMeshId, so Value is available here.
                _wireHide.Ids.Add(restoredTarget.PreviewMeshId.Value);
            }
        }
        // If no target could be restored, no previews or labels are rebuilt.
        if (_targets.Count == 0)
            return;
        // Previews and labels are rebuilt once after every entry is processed, rather than per
        // target.
        RebuildAllGridPreviews();
        RebuildPointLabels();
        if (_selectedTarget is not null)
            UpdateStats(_selectedTarget.ResultVertexPct?.Length ?? 0);
    }

    private void AddObjects()
    {
        // GroupSelect picks whole objects; Ctrl+Shift+click picks a sub-object
        // inside a block
        Visible = false;
        GetResult rc;
        GetObject go;
        try
        {
            go = new GetObject();
            go.SetCommandPrompt("Select surfaces / meshes to add as daylight-autonomy analysis targets (Ctrl+Shift+click to pick inside a block) - Enter when done");
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.InstanceReference | ObjectType.SubD | ObjectType.Extrusion;
            // SubObjectSelect is what lets Ctrl+Shift+click return a part inside a block instance.
            go.SubObjectSelect = true;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            // At least one object is required, with no upper limit.
            rc = go.GetMultiple(1, 0);
        }
        finally
        {
            Visible = true;
        }
        // Only Cancel aborts; any other result continues and processes whatever go.Objects()
        // returns.
        if (rc == GetResult.Cancel)
            return;
        // Selections of more than 20 objects ask for confirmation, with No as the default button.
        if (go.ObjectCount > 20)
        {
            var choice = MessageBox.Show(
                this,
                $"{go.ObjectCount} objects selected. Analyzing this many at once can be slow. Continue?",
                "Analyze Daylight",
                MessageBoxButtons.YesNo,
                MessageBoxType.Question,
                MessageBoxDefaultButton.No);
            if (choice != DialogResult.Yes)
                return;
        }
        // The message only informs the user, so whole block instances are still passed to
        // AddTarget below.
        if (go.Objects().Any(p => p.Object() is Rhino.DocObjects.InstanceObject && p.InstanceDefinitionPart() == null))
        {
            MessageBox.Show(
                this,
                "One or more picks selected a whole block instance.\n\n"
                + "Use Ctrl+Shift+click to pick a specific face inside a block instead.",
                "Analyze Daylight",
                MessageBoxButtons.OK,
                MessageBoxType.Information);
        }
        foreach (var refObj in go.Objects())
        {
            var geom = refObj.Geometry();
            var rhinoObj = refObj.Object();
            if (geom is null || rhinoObj is null || refObj.ObjectId == Guid.Empty)
                continue;
            // memberObj is null for non-block objects and for whole instances, so only picks
            // inside a block pass a member Id.
            var memberObj = rhinoObj is Rhino.DocObjects.InstanceObject
                ? refObj.InstanceDefinitionPart()
                : null;
            // Whole solids resolve to their top face before registration
            geom = ResolveTopFaceIfWholeSolid(refObj, geom);
            // A false return skips both the result restore and the preview for that pick.
            var added = AddTarget(
                refObj.ObjectId,
                geom,
                rhinoObj,
                memberObj?.Id);
            if (added)
            {
                // The saved result is loaded before the preview is rebuilt, so restored values
                // such as GridDensity are already in place when the preview is built.
                TryLoadResultFromObject(_targets[^1]);
                RebuildGridPreview(_targets[^1]);
            }
        }
    }
}
