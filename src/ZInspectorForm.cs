/*
 * A modeless palette that sorts the document's objects, or only the current selection, into
 * per-type buckets and shows one checkbox per bucket, keeping the Rhino selection in step with
 * whatever is checked. The constructor builds the controls, starts the background monitor once per
 * process and subscribes to its Scanned event; each scan is marshalled to the UI thread as
 * RefreshRows, which rescans and enables only the types that are present. Checkbox changes
 * reselect and zoom through SyncSelection, except while _suppressLiveSelect is raised during batch
 * updates. Document-changing actions go through RunUndo, which wraps them in one undo record and
 * then refreshes. A static slot keeps a single instance, and OnDone detaches the static event
 * handlers when it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Eto.Drawing;
using Eto.Forms;
using Orientation = Eto.Forms.Orientation;

namespace BrabeVik.Commands;

// ZInspectorForm — modeless Rhino utility listing every geometry/object type in the document as
// checkboxes (enabled only while that type is present), with quick-selection presets and actions
// applied to the checked buckets: Isolate / Isolock / Delete / Reset, plus Hide / Show / Lock /
// Unlock / Swap Hidden / Swap Lock.
// Reached via the zInspector macro/command.
public partial class ZInspectorForm : Form
{
    /// <summary>
    /// Holds the one open instance; the Closed handler added in ShowSingleton clears it, so the
    /// next call builds a fresh form.
    /// </summary>
    private static ZInspectorForm? _open;
    /// <summary>
    /// Never reset to false, so closing and reopening the form does not call
    /// ZInspectorMonitor.Start a second time.
    /// </summary>
    private static bool _initialized;
    private readonly RhinoDoc _doc;

    /// <summary>
    /// Filled by ItemColumn in BuildUI. Every loop over ZInspectorEngine.Order indexes this map
    /// directly, so each type in Order must appear in one of the three column arrays, or the
    /// indexer throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<ZInspectorType, ZCheckBox> _checks = new();
    /// <summary>
    /// Result of the last RefreshRows. IdsFor reads object ids from it, so actions work on the
    /// objects found by that scan, not on a fresh look at the document.
    /// </summary>
    private ZInspectorEngine.ScanResult _scan = new();
    /// <summary>
    /// Assigned by BuildUI during construction; RefreshRows still checks it for null before reading
    /// the index.
    /// </summary>
    private ZSegment _scopeToggle = null!;
    /// <summary>
    /// Raised while many checkboxes change at once, so each CheckedChanged skips its own
    /// reselect-and-zoom; the batch code syncs once afterwards where needed.
    /// </summary>
    private bool _suppressLiveSelect;

    public ZInspectorForm(RhinoDoc doc)
    {
        _doc = doc;
        Title = "Inspector";
        Padding = new Padding(12);
        BuildUI();
        ZDialog.MakeFixed(this);

        // Start the background monitor exactly once per process.
        if (!_initialized)
        {
            _initialized = true;
            ZInspectorMonitor.Start();
        }

        // These are static events, so they keep a reference to this form until OnDone removes them
        // on close.
        ZInspectorMonitor.Scanned += OnMonitorScanned;
        RhinoApp.Closing += OnRhinoClosing;
        RhinoDoc.CloseDocument += OnDocClosed;
        // A new document also closes the form, because _doc is fixed at construction and would no
        // longer be the active model.
        RhinoDoc.NewDocument += OnDocClosed;
        Closed += (_, _) => OnDone();

        // Populates the checkboxes right away instead of waiting for the first monitor scan.
        RefreshRows();
    }

    /// <summary>
    /// Singleton entrypoint: brings the existing window forward instead of stacking a second copy.
    /// </summary>
    public static void ShowSingleton(RhinoDoc doc)
    {
        if (_open is not null)
        {
            // Rescans first, so a reused window shows the current document state before it is
            // brought forward.
            _open.RefreshRows();
            _open.BringToFront();
            return;
        }
        _open = new ZInspectorForm(doc);
        // Frees the singleton slot when the window closes, whatever the reason (Cancel, OK,
        // document close or Rhino closing).
        _open.Closed += (_, _) => _open = null;
        _open.Owner = RhinoEtoApp.MainWindow;
        ZWindowMemory.Attach(_open, "zInspector");
        _open.Show();
    }

    // -------------------------------------------------------------------
    // UI construction
    // -------------------------------------------------------------------

    private void BuildUI()
    {
        // Shared width for the scope toggle and all three group panels, so their edges line up.
        const int contentWidth = 346;

        // --- Scope toggle (unconditional, no caption) ----------------------------------------
        // Sits above the Item group and tells the monitor whether to scan the whole document or
        // only the current selection. "Document" stays the default (index 0).
        _scopeToggle = new ZSegment("Document", "Selection") { Width = contentWidth };
        _scopeToggle.SelectedIndexChanged += (_, _) =>
        {
            // Index 1 is "Selection"; the monitor is told whether to restrict its scans to
            // selected objects.
            ZInspectorMonitor.SetScopeSelection(_scopeToggle.SelectedIndex == 1);
        };

        // --- ITEM group: three columns of checkboxes (Curve | Surface+Mesh | Others) ---------
        StackLayout ItemColumn(ZInspectorType[] types)
        {
            var col = new StackLayout { Orientation = Orientation.Vertical, Spacing = 4, HorizontalContentAlignment = HorizontalAlignment.Center };
            foreach (var type in types)
            {
                var cb = new ZCheckBox { Text = ZInspectorEngine.DisplayName(type) };
                // A single user click reselects the checked buckets at once. The button enabling
                // is refreshed even during batch updates, because the count of checked boxes may
                // have changed.
                cb.CheckedChanged += (_, _) =>
                {
                    if (!_suppressLiveSelect)
                        SyncSelection();
                    UpdateSelectionDependentButtons();
                };
                // Registers the box under its type; the later type-driven loops rely on this map.
                _checks[type] = cb;
                col.Items.Add(cb);
            }
            return col;
        }

        // Small fixed-size pill button wired to the given action.
        Button PillButton(string text, string tip, Action act)
        {
            // Fixed 110×20 size keeps three pills per row within the content width.
            var btn = new ZButton { Text = text, ToolTip = tip, PillStyle = true, Height = 20, Width = 110 };
            btn.Click += (_, _) => act();
            return btn;
        }

        var itemRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Items =
            {
                ItemColumn(ZInspectorEngine.ItemColumnCrvSrf),
                ItemColumn(ZInspectorEngine.ItemColumnMeshSubDOther),
                ItemColumn(ZInspectorEngine.ItemColumnOthers),
            },
        };

        // --- QUICK SELECTION: three rows of pill buttons (3/3/1) -----------------------------
        var selCrv    = PillButton("SelCrv",    "Check every curve type",                                   () => CheckOnly(ZInspectorEngine.CurveTypes));
        var selSrf    = PillButton("SelSrf",    "Check every surface/polysurface type (incl. Extrusions)",   () => CheckOnly(ZInspectorEngine.SurfaceTypes));
        var selMesh   = PillButton("SelMesh",   "Check every mesh type",                                     () => CheckOnly(ZInspectorEngine.MeshTypes));
        var selOpen   = PillButton("SelOpen",   "Check every open-geometry type",                            () => CheckOnly(ZInspectorEngine.OpenGeometryTypes));
        var selClosed = PillButton("SelClosed", "Check every closed-geometry type",                          () => CheckOnly(ZInspectorEngine.ClosedGeometryTypes));
        var selNonGeo = PillButton("SelNonGeometry", "Check Annotations / Hatches / Clipping Planes / Lights", () => CheckOnly(ZInspectorEngine.NonGeometryTypes));
        // Unlike the other presets, this one does not check boxes; it runs a pick and a camera
        // test and leaves the result selected.
        var selBackfaces = PillButton("SelBackfaces", "Select single-surface objects whose face is back-facing the current camera view and not fully occluded (one-shot, does not track a checkbox bucket)", DoSelectBackfaces);

        var groupItem = new GroupBox { Text = "ITEM" };
        {   // Lock the group's width to the content's rather than letting it grow to the
            // dialog's full content area.
            var itemContent = new Panel { Content = itemRow };
            itemContent.Width = contentWidth;
            groupItem.Content = itemContent;
        }

        var groupQuickSelect = new GroupBox { Text = "QUICK SELECTION" };
        {
            var quick = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 6,
                Items =
                {
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Items = { selCrv, selSrf, selMesh },
                    },
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Items = { selOpen, selClosed, selNonGeo },
                    },
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Items = { selBackfaces },
                    },
                },
            };
            var quickContent = new Panel();
            quickContent.Width = contentWidth;
            quickContent.Content = quick;
            groupQuickSelect.Content = quickContent;
        }

        // --- ACTIONS group: three rows of pill buttons (3/3/3) -------------------------------
        var btnIsolate = PillButton("Isolate", "Hide everything except the checked types", DoIsolate);
        var btnIsolock = PillButton("Isolock", "Lock everything except the checked types", DoIsolock);
        var btnDelete  = PillButton("Delete",  "Delete the checked types",                 DoDelete);
        // Only these three act on checked buckets, so only they are greyed out when none is
        // checked; the other actions cover the whole document or the selection.
        _selectionDependentButtons.AddRange(new[] { btnIsolate, btnIsolock, btnDelete });
        var btnShow    = PillButton("Show",     "Show every hidden object in the document", DoShowAll);
        var btnHide    = PillButton("Hide",     "Hide every visible object in the document", DoHideAll);
        var btnSwapV   = PillButton("Swap Hidden", "Swap every object's visible/hidden state, then rescan", DoSwapHidden);
        var btnUnlock  = PillButton("Unlock",   "Unlock every locked object in the document", DoUnlockAll);
        var btnLock    = PillButton("Lock",     "Lock every unlocked object in the document", DoLockAll);
        var btnSwapLock = PillButton("Swap Lock", "Swap every object's lock state, then rescan", DoSwapLock);

        var groupActions = new GroupBox { Text = "ACTIONS" };
        {
            var actions = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 6,
                Items =
                {
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Items = { btnIsolate, btnIsolock, btnDelete },
                    },
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Items = { btnShow, btnHide, btnSwapV },
                    },
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Items = { btnUnlock, btnLock, btnSwapLock },
                    },
                },
            };
            var actionsContent = new Panel();
            actionsContent.Width = contentWidth;
            actionsContent.Content = actions;
            groupActions.Content = actionsContent;
        }

        // --- Bottom button row: Reset (left) | OK, Cancel (right) -----------------------------
        var btnReset  = ZDialog.Btn("Reset");
        var btnOK     = ZDialog.Btn("OK");
        var btnCancel = ZDialog.Btn("Cancel");

        // Checking against an empty set unchecks every box, and the SyncSelection that follows
        // leaves nothing selected.
        btnReset.Click  += (_, _) => CheckOnly(Array.Empty<ZInspectorType>());
        // OK applies the checked selection one last time before closing, so the selection stays in
        // the document.
        btnOK.Click     += (_, _) => DoSelectAndClose();
        btnCancel.Click += (_, _) => Close();

        var bottomRow = new TableLayout();
        bottomRow.Rows.Add(new TableRow(new TableCell[] { ZDialog.ButtonRow(new[] { btnReset }, new[] { btnOK, btnCancel }) }));

        // Compact spacing between the groups; in-group spacing is set by each group's own layout.
        var layout = new DynamicLayout { Spacing = new Size(6, 8) };
        layout.Add(_scopeToggle);
        layout.Add(groupItem);
        layout.Add(groupQuickSelect);
        layout.Add(groupActions);
        layout.Add(bottomRow);

        Content = layout;
    }

    // -------------------------------------------------------------------
    // Selection-order checkbox helpers
    // -------------------------------------------------------------------

    private void CheckOnly(IEnumerable<ZInspectorType> types)
    {
        // A HashSet gives constant-time membership tests inside the Order loop.
        var set = new HashSet<ZInspectorType>(types);
        _suppressLiveSelect = true;
        try
        {
            foreach (var type in ZInspectorEngine.Order)
            {
                var cb = _checks[type];
                // Disabled types are never left checked, even when a preset names them. SelSrf on
                // a document without extrusions, for example, checks only the surface types that
                // are present.
                cb.Checked = cb.Enabled && set.Contains(type);
            }
        }
        finally
        {
            _suppressLiveSelect = false;
        }
        // Explicit sync after a batch check — the per-checkbox live-sync is suppressed above.
        SyncSelection();
        UpdateSelectionDependentButtons();
    }

    private void OnMonitorScanned()
    {
        // Controls may be touched only on the UI thread, so the monitor callback queues
        // RefreshRows instead of running it directly.
        Eto.Forms.Application.Instance.AsyncInvoke(RefreshRows);
    }

    // -------------------------------------------------------------------
    // Rows / sync / buckets
    // -------------------------------------------------------------------

    public void RefreshRows()
    {
        // Only scan the document's live selection while the "Selection" scope mode is active —
        // Document mode (the default) scans the whole document.
        if (_scopeToggle is not null && _scopeToggle.SelectedIndex == 1)
        {
            // Lights count here, matching the monitor's selection scope. Grips are left out
            // because they are not document objects in their own right.
            var selectedIds = _doc.Objects.GetSelectedObjects(includeLights: true, includeGrips: false)
                .Select(o => o.Id).ToHashSet();
            // Scans only the selected ids, so the bucket counts and ids cover the selection alone.
            _scan = ZInspectorEngine.Scan(_doc, selectedIds);
        }
        else
        {
            _scan = ZInspectorEngine.Scan(_doc);
        }
        _suppressLiveSelect = true;
        try
        {
            foreach (var type in ZInspectorEngine.Order)
            {
                var cb = _checks[type];
                // A type with zero objects is disabled and unchecked. Unchecking here does not
                // change the Rhino selection, because live sync is suppressed.
                bool available = _scan.Count(type) > 0;
                cb.Enabled = available;
                if (!available) cb.Checked = false;
            }
        }
        finally
        {
            _suppressLiveSelect = false;
        }
        // A box may have just been unchecked by the availability pass, so the action buttons are
        // re-evaluated.
        UpdateSelectionDependentButtons();
    }

    // Buttons that need an actual selection (Isolate/Isolock/Delete) are greyed out while zero
    // checkboxes are checked — there's nothing for them to act on.
    private readonly List<Button> _selectionDependentButtons = new();

    private void UpdateSelectionDependentButtons()
    {
        // Zero checked types disables Isolate, Isolock and Delete.
        bool hasSelection = CheckedTypes().Count > 0;
        foreach (var b in _selectionDependentButtons)
            b.Enabled = hasSelection;
    }

    /// <summary>
    /// Live display of the checked types: clear current selection, select only the checked
    /// buckets, redraw, and (when anything is selected) zoom the active viewport to the
    /// selection's combined bounding box.
    /// </summary>
    private void SyncSelection()
    {
        // Ids are collected before unselecting, so the set comes only from the checked buckets and
        // not from the old selection.
        var checkedIds = IdsFor(CheckedTypes());
        _doc.Objects.UnselectAll();
        foreach (var id in checkedIds)
            _doc.Objects.Select(id, true);
        _doc.Views.Redraw();
        // No zoom when nothing is checked, which keeps the current view on Reset or on the last
        // uncheck.
        if (checkedIds.Count > 0)
            ZoomTo(checkedIds);
    }

    /// <summary>
    /// Only enabled boxes count, so a check left on a type that is missing from the latest scan is
    /// ignored. The list follows Order.
    /// </summary>
    private List<ZInspectorType> CheckedTypes() =>
        ZInspectorEngine.Order.Where(t => _checks[t].Enabled && _checks[t].Checked == true).ToList();

    /// <summary>
    /// Concatenates the bucket id lists in the order of the given types, using the stored scan.
    /// </summary>
    private List<Guid> IdsFor(IEnumerable<ZInspectorType> types)
    {
        var ids = new List<Guid>();
        foreach (var type in types)
            ids.AddRange(_scan.ObjectIds(type));
        return ids;
    }

    private void DoSelectAndClose()
    {
        SyncSelection();
        Close();
    }

    /// <summary>
    /// One-shot pick-based action (does not add a checkbox bucket): hide the form so the viewport
    /// is pickable, run <see cref="ZBackfaceEngine"/> on the picked single-surface objects, leave
    /// the back-facing ones selected, redraw, and zoom to them. Cancelling the pick (Esc) is a
    /// clean no-op.
    /// </summary>
    private void DoSelectBackfaces()
    {
        // The back-face test needs the camera of the active viewport, so there is nothing to do
        // without one.
        var vp = _doc.Views.ActiveView?.ActiveViewport;
        if (vp is null) return;

        // The modeless form would cover the viewport during picking. The finally block shows it
        // again even if the pick throws.
        Visible = false;
        GetObject go;
        try
        {
            go = new GetObject();
            go.SetCommandPrompt("Select objects to check for back-facing faces");
            // Surfaces, polysurfaces and meshes can be picked; IsSingleFaceObject narrows them
            // further below.
            go.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Mesh;
            go.GroupSelect = true;
            // Objects that are already selected are accepted as the pick without prompting.
            go.EnablePreSelect(true, true);
            // At least one object and no upper limit.
            go.GetMultiple(1, 0);
        }
        finally
        {
            Visible = true;
        }
        // Esc or any non-success result leaves the selection and the view untouched.
        if (go.CommandResult() != Result.Success) return;

        // Drops null references and multi-face objects before the test; picked.Count in the log is
        // the size after this filter.
        var picked = go.Objects()
            .Select(o => o.Object())
            .Where(o => o is not null && ZBackfaceEngine.IsSingleFaceObject(o!))
            .Select(o => o!)
            .ToList();

        var backfacingIds = ZBackfaceEngine.ScanBackfacingSingleFaceObjects(vp, picked);

        // Replaces the selection with only the back-facing results, including when the result is
        // empty.
        _doc.Objects.UnselectAll();
        foreach (var id in backfacingIds)
            _doc.Objects.Select(id, true);
        _doc.Views.Redraw();

        if (backfacingIds.Count > 0)
            ZoomTo(backfacingIds);

        RhinoApp.WriteLine($"zInspector SelBackfaces: selected {backfacingIds.Count} back-facing single-surface object(s) out of {picked.Count} checked.");
    }

    private void DoIsolate()
    {
        var ids = IdsFor(CheckedTypes());
        // Ids from every unchecked bucket, disabled ones included (those are empty). With only
        // Curve checked, everything in other buckets is hidden, and objects that fall in no bucket
        // stay as they are.
        var others = IdsFor(ZInspectorEngine.Order.Except(CheckedTypes()));
        RunUndo("zInspector: Isolate", () =>
        {
            foreach (var id in others) _doc.Objects.Hide(id, false);
        });
        // Zooms to the kept ids after the undo record closes. ZoomTo ignores ids without geometry.
        ZoomTo(ids);
    }

    private void DoIsolock()
    {
        // Same split as Isolate, but the other buckets are locked, so they stay visible and cannot
        // be picked.
        var ids = IdsFor(CheckedTypes());
        var others = IdsFor(ZInspectorEngine.Order.Except(CheckedTypes()));
        RunUndo("zInspector: Isolock", () =>
        {
            foreach (var id in others) _doc.Objects.Lock(id, false);
        });
        ZoomTo(ids);
    }

    private void DoDelete()
    {
        var ids = IdsFor(CheckedTypes());
        // Nothing checked means no empty undo record is created.
        if (ids.Count == 0) return;
        RunUndo("zInspector: Delete", () =>
        {
            foreach (var id in ids) _doc.Objects.Delete(id, true);
        });
    }

    private void DoSwapLock()
    {
        // lockedObjects true gives locked objects only; false gives normal objects only. Hidden
        // objects are in neither list and keep their state.
        var locked = CollectIds(lockedObjects: true);
        var unlocked = CollectIds(lockedObjects: false);
        RunUndo("zInspector: Swap Lock", () =>
        {
            foreach (var id in locked) _doc.Objects.Unlock(id, false);
            foreach (var id in unlocked) _doc.Objects.Lock(id, false);
        });
    }

    private void DoSwapHidden()
    {
        // hiddenObjects false selects normal objects only, so locked visible objects are not
        // hidden by the swap.
        var hidden = CollectIds(hiddenObjects: true);
        var visible = CollectIds(hiddenObjects: false);
        RunUndo("zInspector: Swap Hidden", () =>
        {
            foreach (var id in hidden) _doc.Objects.Show(id, false);
            foreach (var id in visible) _doc.Objects.Hide(id, false);
        });
    }

    private void DoShowAll()
    {
        var hidden = CollectIds(hiddenObjects: true);
        RunUndo("zInspector: Show", () =>
        {
            foreach (var id in hidden) _doc.Objects.Show(id, false);
        });
    }

    private void DoHideAll()
    {
        // Visible, unlocked objects, narrowed to the current selection if there is one.
        var visible = SelectedOrAll(lockedObjects: false, hidden: false);
        RunUndo("zInspector: Hide", () =>
        {
            foreach (var id in visible) _doc.Objects.Hide(id, false);
        });
    }

    private void DoUnlockAll()
    {
        var locked = CollectIds(lockedObjects: true);
        RunUndo("zInspector: Unlock", () =>
        {
            foreach (var id in locked) _doc.Objects.Unlock(id, false);
        });
    }

    private void DoLockAll()
    {
        // Same set as Hide: normal objects, or just the selected ones among them.
        var notLocked = SelectedOrAll(lockedObjects: false, hidden: false);
        RunUndo("zInspector: Lock", () =>
        {
            foreach (var id in notLocked) _doc.Objects.Lock(id, false);
        });
    }

    /// <summary>
    /// With a selection of 3 normal objects out of 50, only those 3 are returned; with no
    /// selection, all 50 are returned. Selected objects outside the collected set are dropped.
    /// </summary>
    private List<Guid> SelectedOrAll(bool lockedObjects, bool hidden)
    {
        var selectedIds = _doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false)
            .Select(o => o.Id).ToHashSet();
        var ids = CollectIds(lockedObjects, hidden);
        if (selectedIds.Count <= 0) return ids;
        return ids.Where(selectedIds.Contains).ToList();
    }

    /// <summary>
    /// hiddenObjects, when given, overrides hidden. (true, false, null) enables Locked only;
    /// (false, false, true) enables Hidden only; (false, false, false) enables Normal only. Each
    /// call returns one state class.
    /// </summary>
    private List<Guid> CollectIds(bool lockedObjects = false, bool hidden = false, bool? hiddenObjects = null)
    {
        bool includeHidden = hiddenObjects ?? hidden;
        var settings = new ObjectEnumeratorSettings
        {
            NormalObjects    = !lockedObjects && !includeHidden,
            LockedObjects    = lockedObjects  && !includeHidden,
            HiddenObjects    = includeHidden,
            IncludeLights    = false,
            IncludeGrips     = false,
            DeletedObjects   = false,
            ReferenceObjects = true,
        };
        // Reference objects are included, so linked or worksession geometry is affected by these
        // actions as well.
        return _doc.Objects.GetObjectList(settings).Select(o => o.Id).ToList();
    }

    private void ZoomTo(List<Guid> ids)
    {
        // An empty box stays invalid if no id resolves to an object with geometry, and then the
        // view is left alone.
        var bbox = BoundingBox.Empty;
        foreach (var id in ids)
        {
            var rhinoObj = _doc.Objects.Find(id);
            if (rhinoObj is { Geometry: { } g })
                bbox.Union(g.GetBoundingBox(true));
        }
        if (!bbox.IsValid) return;

        var vp = _doc.Views.ActiveView?.ActiveViewport;
        if (vp is null) return;

        double diag = bbox.Diagonal.Length;
        // Pads each side by a quarter of the diagonal plus one unit: a diagonal of 100 inflates by
        // 26. The extra unit gives a single point or a flat box a usable size.
        bbox.Inflate(diag * 0.25 + 1.0);
        vp.ZoomBoundingBox(bbox);
        _doc.Views.Redraw();
    }

    // -------------------------------------------------------------------
    // Undo + refresh helper
    // -------------------------------------------------------------------

    private void RunUndo(string name, Action work)
    {
        // Groups every change made by the action into one undo step. The finally block closes the
        // record even if the work throws.
        uint sn = _doc.BeginUndoRecord(name);
        try { work(); }
        finally { _doc.EndUndoRecord(sn); }
        _doc.Views.Redraw();
        // Rescans right away, so checkbox availability reflects deleted or hidden objects without
        // waiting for the monitor.
        RefreshRows();
        // Ask the monitor for a fresh scan so it reflects the new document state right away.
        ZInspectorMonitor.RequestRescan();
    }

    /// <summary>
    /// Closes with Rhino; Closed then runs OnDone and clears the singleton slot.
    /// </summary>
    private void OnRhinoClosing(object? sender, EventArgs e) => Close();

    // The form holds one document: it closes with it.
    private void OnDocClosed(object? sender, DocumentEventArgs e) => Close();

    /// <summary>
    /// Detaches every static subscription made in the constructor, so a closed form is no longer
    /// called or kept alive by those events.
    /// </summary>
    private void OnDone()
    {
        ZInspectorMonitor.Scanned -= OnMonitorScanned;
        RhinoApp.Closing -= OnRhinoClosing;
        RhinoDoc.CloseDocument -= OnDocClosed;
        RhinoDoc.NewDocument -= OnDocClosed;
    }
}
