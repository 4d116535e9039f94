/*
 * Rhino command that collects picked surfaces, meshes and block members for a daylight study, then
 * opens one modeless study dialog per session. The command warns when a pick selected a whole
 * block instance, and asks for confirmation above 20 picks. Two display conduits draw the results.
 * The first replaces listed mesh objects with their false-color vertex colors, and can add grid
 * wires and per-point percentage labels. The second draws a single preview mesh. AnalysisTarget
 * carries each picked object's settings, computed results, metric summaries, run state and
 * compute-row controls.
 */
using System.Drawing;
using DotSpatial.Projections;
using DuckDB.NET.Data;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TextBox = Eto.Forms.TextBox;

namespace BrabeVik
{
    public class zAnalyzeDaylight : Rhino.Commands.Command
    {
        /// <summary>
        /// Holds the open dialog so a second run focuses it instead of opening another. It is
        /// cleared by the Closed handler or when opening fails.
        /// </summary>
        static DaylightStudyDialog _active;

        public override string EnglishName => "zAnalyzeDaylight";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // While a dialog is open, the command only brings it forward and returns Cancel, so no
            // new selection starts.
            if (_active != null)
            {
                _active.BringToFront();
                return Result.Cancel;
            }

            var go = new GetObject();
            go.SetCommandPrompt("Select surfaces / meshes to analyze for daylight autonomy (Ctrl+Shift+click to pick inside a block) - Enter when done");
            // Instance references are allowed so faces inside blocks can be reached through
            // sub-object picks.
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.InstanceReference | ObjectType.SubD | ObjectType.Extrusion;
            go.SubObjectSelect = true;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);

            // At least one object is required and there is no upper limit. Only Cancel aborts;
            // other results fall through to use whatever was picked.
            if (go.GetMultiple(1, 0) == GetResult.Cancel)
                return Result.Cancel;

            var objRefs = go.Objects();

            // A pick on an instance with no definition part means the whole block was taken rather
            // than a face inside it. This is only informational, and the command continues with
            // the picks.
            if (objRefs.Any(p => p.Object() is InstanceObject && p.InstanceDefinitionPart() == null))
            {
                MessageBox.Show(RhinoEtoApp.MainWindow,
                    "One or more picks selected a whole block instance.\n\nUse Ctrl+Shift+click to pick a specific face inside a block instead.",
                    "Analyze Daylight",
                    MessageBoxButtons.OK,
                    MessageBoxType.Information);
            }

            // Above 20 picks the user must confirm. No is the default, and any answer other than
            // Yes cancels.
            if (objRefs.Length > 20)
            {
                var proceed = MessageBox.Show(
                    $"{objRefs.Length} objects selected. Analyzing this many at once can be slow. Continue?",
                    "Analyze Daylight",
                    MessageBoxButtons.YesNo,
                    MessageBoxType.Question,
                    MessageBoxDefaultButton.No);

                if (proceed != DialogResult.Yes)
                    return Result.Cancel;
            }

            try
            {
                _active = new DaylightStudyDialog(doc, objRefs);
                // The handler is attached before Show, so closing the dialog always frees the slot
                // for the next run.
                _active.Closed += (_, _) => _active = null;
                _active.Owner = RhinoEtoApp.MainWindow;
                ZWindowMemory.Attach(_active, "zAnalyzeDaylight");
                _active.Show();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("zAnalyzeDaylight failed to open: " + ex);
                // Reset so a dialog that failed to open does not block later runs behind the guard
                // above.
                _active = null;
                return Result.Failure;
            }

            return Result.Success;
        }
    }

    internal class DaylightWireHideConduit : DisplayConduit
    {
        public HashSet<Guid> Ids = new HashSet<Guid>();
        public bool ShowGrid;
        public bool ShowPointLabels;
        public List<Mesh> GridMeshes = new List<Mesh>();
        public List<(Point3d p, Vector3d offsetDir, Vector3d rightDir, double worldH, double pct)> PointLabels = new List<(Point3d, Vector3d, Vector3d, double, double)>();

        protected override void PreDrawObject(DrawObjectEventArgs e)
        {
            if (!Ids.Contains(e.RhinoObject.Id))
                return;

            // Listed objects that are not meshes fall back to normal drawing.
            if (e.RhinoObject.Geometry is not Mesh mesh)
                return;

            e.Display.DrawMeshFalseColors(mesh);
            // Suppresses the regular shaded and wire drawing, so only the false colors appear for
            // listed meshes.
            e.DrawObject = false;
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (ShowGrid)
            {
                foreach (var m in GridMeshes)
                    e.Display.DrawMeshWires(m, ZTokens.GuideColor, 1);
            }

            if (ShowPointLabels)
            {
                foreach (var (p, offsetDir, rightDir, worldH, pct) in PointLabels)
                {
                    var label = $"{pct:F0}";

                    // The label is pushed back along offsetDir by 0.30 of the text height per
                    // character, and centered by half a height along rightDir. For example, "85"
                    // with worldH 0.2 gives dist 0.12 and centerOffset 0.1.
                    var dist = label.Length * worldH * 0.30;
                    var centerOffset = worldH * 0.50;
                    var labelOrigin = p - offsetDir * dist - rightDir * centerOffset;
                    // The plane's X axis is offsetDir, so the text reads along that direction,
                    // with rightDir as its up axis.
                    var plane = new Plane(labelOrigin, offsetDir, rightDir);
                    var text = new Text3d(label, plane, worldH);
                    e.Display.Draw3dText(text, System.Drawing.Color.Black);
                }
            }
        }
    }

    internal class ClassificationPreviewConduit : DisplayConduit
    {
        public Mesh PreviewMesh;

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // With no preview mesh assigned, the conduit draws nothing.
            if (PreviewMesh == null)
                return;

            e.Display.DrawMeshFalseColors(PreviewMesh);
        }
    }

    /// <summary>The Metric segment's order: sDA, ASE, UDI.</summary>
    public enum zAnalyzeDaylightMetricKind { Sda = 0, Ase = 1, Udi = 2 }

    /// <summary>The Occluders segment's order: every visible object, or only the picked ones.</summary>
    public enum OccluderMode { All = 0, Custom = 1 }

    /// <summary>
    /// One picked object: its source id, an optional block member id and its geometry. It also
    /// holds per-object grid settings, the result mesh with per-vertex percentages, metric
    /// summaries, per-metric snapshots and history, and the compute state and row controls shown in
    /// the dialog.
    /// </summary>
    public class AnalysisTarget
    {
        public readonly Guid Id;
        public readonly Guid? MemberId;
        public readonly GeometryBase Geo;
        public string CustomName;
        public int Index;
        public double GridDensity = 0.5;
        public bool UseManualPlane;
        public Plane? ManualPlane;
        public Mesh ResultMesh;
        public double[] ResultVertexPct;

        public bool[] Excluded;

        public double MinPct;
        public double MaxPct;

        public double SdaPercent;

        public double? UdiFellPercent;
        public double? UdiSupplementPercent;
        public double? UdiAutonomousPercent;
        public double? UdiExceededPercent;

        public double? AseFailPercent;
        public int OccupiedHourCount;
        public readonly Dictionary<zAnalyzeDaylightMetricKind,
            DaylightStudyDialog.ComputeResultSnapshot> LastResultByMetric = new();
        public readonly List<DaylightStudyDialog.ComputeHistoryEntry> History = new();
        public zAnalyzeDaylightMetricKind? LastComputedMetric;

        public Guid? PreviewMeshId;

        public bool Computing;
        public string Status = "";
        public int ProgressPercent;
        public CancellationTokenSource Cts;

        public Panel ComputeSlot;
        public Control ComputeIdleRow;
        public Control ComputeBusyRow;
        public Drawable SpinnerDrawable;

        /// <summary>
        /// Falls back to a 1-based label, so Index 0 shows as "Object 1".
        /// </summary>
        public string Name => CustomName ?? $"Object {Index + 1}";
        /// <summary>
        /// A target counts as a block member exactly when a member id was given to the constructor.
        /// </summary>
        public bool IsBlockMember => MemberId.HasValue;

        public AnalysisTarget(Guid id, GeometryBase geo, int index, Guid? memberId = null)
        {
            Id = id;
            Geo = geo;
            Index = index;
            MemberId = memberId;
        }

        // Display-object key: '<source id>_<member id>' for a block
        // member, just the source id otherwise.
        public string Key => MemberId == null ? Id.ToString() : $"{Id}_{MemberId}";
    }
}
