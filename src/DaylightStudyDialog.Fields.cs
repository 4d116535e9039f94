using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using ClosedXML.Excel;
using Rhino.FileIO;
using Rhino.Input;
using Rhino.UI.Controls;
using Rhino.UI.Forms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
namespace BrabeVik
{
    public partial class DaylightStudyDialog : Eto.Forms.Form
    {
        // ---- Layout constants ----
        private const int CtrlW    = 165;  // Narrow controls (sliders) for tight cells.
        private const int LabelW   = 90;   // Shared field-label width.
        /// <summary>
        /// Worked number: CtrlW + LabelW = 165 + 90 = 255, which leaves 40 for padding inside the
        /// 295 cell.
        /// </summary>
        private const int ColW     = 295;  // Two-column cell width (full Ctrl + Label + padding).

        // ---- Document keys ----
        private const string KeyPrefix        = "zAnalyzeDaylight";
        /// <summary>
        /// Plane keys get "_Origin", "_X" and "_Y" appended. Block-member targets also insert
        /// "_{memberId}", as in "zAnalyzeDaylight_GridPlane_{memberId}_Origin".
        /// </summary>
        private const string PlaneDictKey     = KeyPrefix + "_GridPlane";
        /// <summary>
        /// Section in the document strings whose "Targets" entry holds comma-separated "instanceId"
        /// or "instanceId|memberId" items, read back by RestoreSessionOnOpen.
        /// </summary>
        private const string SessionDictSection = KeyPrefix + "_Session";
        /// <summary>
        /// Targets/per-target JSON entry: grid assignment, colors, sorting, and result outcome.
        /// </summary>
        private const string SessionTargetsKey = "Targets";

        // ---- Targets / multi-select state ----
        private readonly Rhino.RhinoDoc _doc;
        private Eto.Forms.StackLayout _targetList;
        private Eto.Forms.Scrollable _targetsScrollable;

        /// <summary>Dragged object row; drop highlight is the hairline below a row (before any future merge on whole-row hover).</summary>
        private Guid? _dragTargetId;
        private readonly Dictionary<Guid, Eto.Forms.Control> _targetRowControls = new Dictionary<Guid, Eto.Forms.Control>();
        /// <summary>
        /// One <see cref="Eto.Forms.Panel"/> per object row in <see cref="_targetList"/> stack order (sibling to each row).
        /// Used only to tint the 2px divider below a row when a drag is in progress — same visual idea as Rhino layer
        /// reorder without changing home colors.
        /// </summary>
        private readonly Dictionary<Guid, Eto.Forms.Panel> _targetBoundaryHairlines = new Dictionary<Guid, Eto.Forms.Panel>();
        private Guid? _dragOverTargetBoundaryKey;
        private bool _dragOverTargetBoundarySet;
        private const int ObjectColW    = 150;
        private const int StatusColW    = 110;
        private const int RowIconBtnSize = 24;
        private const int RowIconGlyphSize = 16;
        private const int TargetListMaxRows = 5;
        private const int TargetListMaxHeight = 125;
        private const int TargetDragBoundaryHeight = 3;
        private Eto.Forms.Panel _targetColumnHeaderSlot;
        private bool _targetSortDescending;
        /// <summary>When the last row rename was committed (a double-click right after it is ignored).</summary>
        private DateTime _lastRenameCommit;

        /// <summary>
        /// Range grid density slider value `[0,1]`.
        /// Backing function maps it on a log scale so each `0.25` step is another power of ten.
        /// </summary>
        private readonly ZNumberField _globalDensity;

        private Eto.Forms.Panel _globalComputeSlot;
        private Eto.Forms.Control _globalComputeIdleIcon;
        private Eto.Forms.Control _globalComputeBusyIcon;

        /// <summary>
        /// Maps the density slider to grid points per unit area on a log scale, so equal slider
        /// steps multiply the density by equal factors.
        /// </summary>
        private static double GridDensityToPointsPerUnitArea(double slider01)
        {
            // Slider low end: 0.002 pts per unit area. High end: 20 pts per unit area.
            slider01 = Math.Clamp(slider01, 0d, 1d);
            // 10000^0.25 = 10, so each quarter step is ten times denser. Worked numbers: 0 gives
            // 0.002, 0.25 gives 0.02, 0.5 gives 0.2, and 1 gives 20. Out-of-range input is clamped
            // to the ends first.
            return 0.002 * Math.Pow(10000d, slider01);
        }

        // ---- "Other Objects" mode ----
        private readonly ZSegment _occluderMode;
        /// <summary>
        /// Read only when the occluder mode index is 1. SelectOccluders replaces the whole list,
        /// and it never holds Guid.Empty.
        /// </summary>
        private readonly List<Guid> _manualOccluderIds;
        private readonly Eto.Forms.Label _occluderCountLabel;

        // ---- Environment (per-analysis EPW + occupied hours + gradient shared across all objects) ----
        private ZEpwFile _epw;
        private string _epwPath = null;
        private readonly Eto.Forms.Label _epwLabel;
        private readonly Eto.Forms.Button _btnBrowseEpw;

        // Occupied-hours range slider.
        private readonly ZRangeSlider _hourRange;

        private readonly ZNumberField _occupiedPct;

        /// <summary>Final gradient: lowest → highest lit %, with optional unlit floor stop (`minPct = 0`).</summary>
        private readonly List<ZElevationEngine.Stop> _stops;
        private GradientBar _gradientBar;
        /// <summary>
        /// Set true once the user has manually edited the gradient (add/move/remove swatch or change the floor).
        /// Auto-rebuild from grid results stops firing while this is set, so the user's custom stops are
        /// preserved across grid re-runs.
        /// </summary>
        private bool _gradientUserModified = false;

        // ---- Display tab state ----
        private readonly ZNumberField _illumThreshold;
        private readonly ZCheckBox _chkShowGrid;
        private readonly ZCheckBox _chkBlurGradient;
        /// <summary>
        /// Per-grid-point numeric labels rendered above each colored point. Defaults off — opt-in only.
        /// </summary>
        private readonly ZCheckBox _chkShowPointValues;
        /// <summary>Sensor-area passing threshold for SDA mode `[0,100]%`</summary>
        private readonly ZNumberField _sdaPassPct;
        /// <summary>Area-share passing threshold for ASE mode `[0,100]%`</summary>
        private readonly ZNumberField _asePassPct;
        /// <summary>`≥ Low_Target% TARGET RANGE` passing threshold for UDI mode.</summary>
        private readonly ZNumberField _udiAutoTargetPct;
        /// <summary>Show the semicircular compliance gauge (HUD).</summary>
        private readonly ZCheckBox _chkShowVerdictGauge;
        /// <summary>Show the per-sensor distribution histogram (HUD).</summary>
        private readonly ZCheckBox _chkShowBinHistogram;
        private readonly ZCheckBox _chkShowBuildingSda;

        /// <summary>Container row that hides OCCUPIED HOURS fields when non-lit metric modes are picked; SDA remains.</summary>
        private Eto.Forms.Control _occupiedHoursRow;

        // ---- Metric fields per direct-illuminance lit metric ----
        private readonly ZSegment _metricMode;
        private bool _restoringHistoryEntry;
        private readonly ZNumberField _aseThreshold;
        private readonly ZNumberField _aseMaxHours;
        private readonly ZNumberField _udiLowerThreshold;
        private readonly ZNumberField _udiUpperThreshold;
        // Swap container: one row visible per metric. Other rows hidden via setter callback.
        private Eto.Forms.Control _sdaFieldsRow;
        private Eto.Forms.Control _aseFieldsRow;
        private Eto.Forms.Control _udiFieldsRow;
        private Eto.Forms.Panel _metricFieldsSlot;
        /// <summary>Remembers whose fields are currently displayed so re-runs don't silently mix.</summary>
        private zAnalyzeDaylightMetricKind _lastComputedMetric = zAnalyzeDaylightMetricKind.Sda;

        // ---- Reflectance fields ----
        private readonly ZNumberField _reflCeiling;
        private readonly ZNumberField _reflWall;
        private readonly ZNumberField _reflFloor;
        private readonly ZNumberField _reflOther;
        private readonly ZSegment _reflMode;          // Per-Category / Equal for All
        private readonly ZNumberField _reflUniform;   // used when _reflMode = Equal for All
        private Eto.Forms.Control _reflCategoryRows;  // container for the four category rows (hidden in Equal mode)

        // ---- Classification preview conduit (owned by the dialog, attached while Display tab open) ----
        private readonly ZCheckBox _chkPreviewClass;
        private readonly ClassificationPreviewConduit _classPreview;
        private Eto.Forms.Control _classLegendRow;          // wraps floor / wall / ceiling / other swatch rows
        private Eto.Forms.StackLayout _displayContent;      // Display-tab root; preview toggles off its Visible state

        // ---- Exported Image fields ----
        private readonly Eto.Forms.DropDown _size;
        /// <summary>
        /// Worked number: two half fields take 2 × 78 = 156, which leaves 9 of the 165 CtrlW width
        /// as a gap.
        /// </summary>
        private const  int    HalfCtrlW = 78;          // Width × and Height inputs sit side-by-side within CtrlW
        private readonly ZNumberField _customW;
        private readonly ZNumberField _customH;
        private readonly ZCheckBox _chkNorthArrow;
        private readonly ZCheckBox _chkLabel;
        private readonly ZCheckBox _chkGradient;

        // ---- Viewport image-aspect crop preview ----
        private readonly ZCheckBox _chkImagePreview;
        private Rhino.Display.RhinoView _imagePreviewView;
        private double _imagePreviewAspectRatio;

        /// <summary>Sizing hints: safe-frame conduit + last known viewport pixel size (drag overlap fallback).</summary>
        private System.Drawing.Size _imagePreviewLastKnownSize;
        private bool _imagePreviewSuppressModified;
        private readonly SafeFrameConduit _safeFrameConduit;
        private Eto.Forms.Control _customSizeRow;            // hidden unless _size selection is "Custom"
        private Eto.Forms.StackLayout _exportContent;        // Export-tab root; toggles Image preview with panel off
        private Eto.Forms.Control _imageSizeRow;

        // ---- Action buttons ----
        private readonly Eto.Forms.Button _btnBake;
        private readonly Eto.Forms.Button _btnExportPng;
        private readonly Eto.Forms.Button _btnExportExcel;
        private readonly Eto.Forms.Button _btnReset;
        private readonly Eto.Forms.Button _btnClose;

        /// <summary>
        /// On reopen this becomes the first restored target that has a loaded result. It stays null
        /// when none has one.
        /// </summary>
        private AnalysisTarget _selectedTarget;

        // ---- Conduits ----
        private readonly StatsConduit _stats;
        private readonly ColorBarConduit _colorBar;
        private readonly GaugeConduit _gaugeHud;
        private readonly HistogramConduit _histHud;

        // ---- Summary panel state ----
        private readonly Dictionary<string, ZWarning> _statWarnings;
        private string _statusMsg;

        // ---- Result document keys ----
        private const string ResultDictKey = KeyPrefix + "_Result";

        /// <summary>
        /// Its Ids collect the preview mesh id of every target restored with a result.
        /// </summary>
        private readonly DaylightWireHideConduit _wireHide;

        private readonly HashSet<AnalysisTarget> _multiSel;
        private AnalysisTarget _anchorTarget;
        private bool _occluderRefreshPending;
        /// <summary>
        /// Session grid view: last evaluated grid mesh per target id string.
        /// </summary>
        private readonly Dictionary<string, Rhino.Geometry.Mesh> _gridPreviewByTarget;

        /// <summary>
        /// Builds a new list on every read, so callers get a snapshot that later target changes do
        /// not alter.
        /// </summary>
        private System.Collections.Generic.List<System.Guid> AllTargetIds =>
            _targets.Select(t => t.Id).ToList();

        /// <summary>
        /// The clamp turns a missing selection (-1) into the first kind and any index above 2 into
        /// the third, so the cast never yields a value outside 0..2.
        /// </summary>
        private zAnalyzeDaylightMetricKind CurrentMetric =>
            (zAnalyzeDaylightMetricKind)System.Math.Clamp(_metricMode.SelectedIndex, 0, 2);

        // ---- Default gradient builders ----
        private const string DefaultGradientSda = "0,440154;0.5,00FFFF;0.6,5EC962;1,FDE725";
        private const string DefaultGradientAse = "0,1E3CAA;0.5,F5F5F5;1,BE1E1E";
        private const string DefaultGradientUdi = "0,BE1E1E;0.5,F5F5F5;1,1E9E4A";
    }
}
