/*
 * Handles the target rows of the shadow study dialog: their right-click menu, mouse selection,
 * double-click rename, per-row grid density and plane reset, and the per-target compute spinner
 * and cancel. It also fills and clears the history list in which each computed result can be
 * restored. Most handlers change target or selection state first, then drop cached results, then
 * rebuild the row list and update the preview in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace BrabeVik
{
    public partial class ShadowStudyDialog : Form
    {
        void ShowTargetContextMenu(ShadowTarget target)
        {
            // Rename runs at once; the other actions are queued with AsyncInvoke, so they run
            // after the current mouse event has been handled. Items with a null icon are drawn
            // without a glyph.
            new ZTextMenuPopup(new List<(string, Action, Action<Graphics, RectangleF, Color>)>
            {
                ("Rename", () => DoRenameTarget(target), ZIcons.DrawRename),
                ("Delete", () => Application.Instance.AsyncInvoke(() => DeleteSelectedTargets(target)), ZIcons.DrawTrash),
                ZTextMenuPopup.Separator,
                ("Select", () => Application.Instance.AsyncInvoke(() => SelectInRhino(target, false)), ZIcons.DrawSelect),
                ("Zoom to Objects", () => Application.Instance.AsyncInvoke(() => SelectInRhino(target, true)), ZIcons.DrawSelectZoom),
                ZTextMenuPopup.Separator,
                ("Select All", () => Application.Instance.AsyncInvoke(() =>
                {
                    // Select All puts every target in the multi-selection, then redraws the rows.
                    _multiSel.Clear();
                    foreach (var t in _targets) _multiSel.Add(t);
                    RebuildTargetList();
                }), ZIcons.DrawSelect),
                ("Invert Selection", () => Application.Instance.AsyncInvoke(() =>
                {
                    // The inverse is built before the set is cleared; clearing first would leave
                    // no selected targets to exclude, and every target would end up selected.
                    var inverted = _targets.Where(t => !_multiSel.Contains(t)).ToList();
                    _multiSel.Clear();
                    foreach (var t in inverted) _multiSel.Add(t);
                    RebuildTargetList();
                }), null),
                ZTextMenuPopup.Separator,
                ("Clear All", () => Application.Instance.AsyncInvoke(DoClearAllTargets), null),
            }, Mouse.Position).Show();
        }

        // Right click opens the context menu, selecting the row first when it is not part of
        // the current selection; any other click goes through the regular click selection.
        void OnTargetRowMouseDown(ShadowTarget target, MouseEventArgs e)
        {
            // Marked handled for every button, so the row's mouse-down goes no further.
            e.Handled = true;
            if (e.Buttons == MouseButtons.Alternate)
            {
                // A right click on a row already in the selection leaves the multi-selection as it
                // is; otherwise the selection is reset to this row alone, and it becomes the
                // anchor.
                if (!_multiSel.Contains(target))
                {
                    _multiSel.Clear();
                    _anchorTarget = target;
                    _selectedTarget = null;
                    SelectTarget(target);
                }
                ShowTargetContextMenu(target);
                return;
            }
            // Left and other clicks pass the current modifier keys, so the click selection can
            // tell plain, Shift and Ctrl clicks apart.
            ClickSelectTarget(target, ZTextMenuPopup.CurrentMods());
        }

        void OnTargetRowDoubleClick(ShadowTarget target, MouseEventArgs e)
        {
            DoRenameTarget(target);
            e.Handled = true;
        }

        void OnTargetDensityChanged(ShadowTarget target, ZNumberField densityField)
        {
            // A new density makes the cached samples and results for this target stale, so they
            // are dropped before the preview is updated.
            target.GridDensity = densityField.Value;
            InvalidateTarget(target);
            UpdatePreview();
        }

        void ResetTargetPlane(ShadowTarget target)
        {
            // Switches the target back to its automatic plane; ManualPlane keeps its value but is
            // no longer used.
            target.UseManualPlane = false;
            InvalidateTarget(target);
            RebuildTargetList();
            UpdatePreview();
        }

        /// <summary>
        /// Queued, so the plane pick starts after the current event has finished.
        /// </summary>
        void PickGridPlaneLater(ShadowTarget target) =>
            Application.Instance.AsyncInvoke(() => PickGridPlane(target));

        static void DrawTargetSpinner(ShadowTarget target, Graphics g, RectangleF r, Color ink) =>
            DrawSpinnerIcon(g, r, ink, target.ProgressPercent);

        /// <summary>
        /// Does nothing when the target holds no token source.
        /// </summary>
        static void CancelTargetCompute(ShadowTarget target) => target.Cts?.Cancel();

        // Fills the history list with one clickable line per computed result; clicking a line
        // restores that result and closes the dialog.
        void RebuildHistoryList(StackLayout list, ShadowTarget target, Color inkColor, Dialog dialog)
        {
            // Cleared first, so repeated calls, such as from ClearTargetHistory, never add the
            // entries twice.
            list.Items.Clear();
            // An empty history shows one hint label instead of entries.
            if (target.History.Count == 0)
            {
                list.Items.Add(new Label
                {
                    Text = "(no computed results yet)",
                    TextColor = ZTokens.HintColor,
                    Font = ZTokens.HintFont,
                });
                return;
            }
            foreach (var entry in target.History)
            {
                var label = new Label
                {
                    Text = entry.Summary,
                    TextColor = inkColor,
                    Font = new Font(FontFamilies.Sans, 8f, FontStyle.None, FontDecoration.Underline),
                    Wrap = WrapMode.Word,
                    Width = 320,
                    Cursor = Cursors.Pointer,
                };
                // Each handler captures its own entry, since a foreach variable is new on every
                // pass.
                label.MouseUp += (_, _) =>
                {
                    RestoreHistoryEntry(target, entry);
                    dialog.Close();
                };
                list.Items.Add(label);
            }
        }

        void ClearTargetHistory(StackLayout list, ShadowTarget target, Color inkColor, Dialog dialog)
        {
            // The history is emptied, saved to the document, and then both lists are redrawn, so
            // the row list shows the history as empty.
            target.History.Clear();
            SaveHistoryToDoc(target);
            RebuildHistoryList(list, target, inkColor, dialog);
            RebuildTargetList();
        }
    }
}
