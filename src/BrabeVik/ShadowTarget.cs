using System;
using System.Collections.Generic;
using System.Threading;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace BrabeVik;

// ─── Shadow analysis target ────────────────────────────────────────────

public class ShadowTarget
{
    /// <summary>
    /// Each instance gets its own id, so two targets built from the same curve stay distinct.
    /// </summary>
    public readonly Guid Id = Guid.NewGuid();
    // Grid point density (1 = per m²; 0.5 = one point per 2 m²)
    public double GridDensity = 0.5;
    public string? CustomName;
    public readonly List<ShadowStudyDialog.ComputeHistoryEntry> History = new();  // 计算历史
    /// <summary>
    /// Index is zero-based, so index 0 shows as "Boundary 1"; a non-null CustomName replaces it.
    /// </summary>
    public string Name => CustomName ?? $"Boundary {Index + 1}";
    public int Index;
    public Curve BoundaryCurve;          // valid boundary 3D curve
    public Guid? SourceObjectId;         // Original object you selected
    public Guid? BakedMeshId;            // legacy field kept for object compatibility
    public bool UseManualPlane;          // explicit selection of plane object mode
    public Plane? ManualPlane;           // manually selected plane
    internal (Plane plane, Mesh mesh, List<ShadowStudyDialog.OccluderMesh> occluders)? SamplesCache;

    internal Mesh? PreviewMesh;                   // preview window display, not participating in computation

    public double? ResultAvgShadowHours;   // average shadow hours
    public double? ResultMeetsThresholdPct;   // % of grid points meeting the shadow hours threshold
    // 阴影小时直方图数据与范围跨度
    public double[]? ResultPointHours;       // ≥ 0 valid point hours, each element separately participates in histogram
    /// <summary>
    /// Both ends count, so hours ranging from 2 to 5 give a span of 4.
    /// </summary>
    public double ResultHourRangeSpan;  // maxHour - minHour + 1

    // ─── Compute state ──────────────────────────────────────────────
    public bool Computing;
    public CancellationTokenSource? Cts;
    public int ProgressPercent;
    public Panel? ComputeSlot;         // stable host for idle/busy rows
    public Control? ComputeIdleRow;    // "Compute" button row
    public Control? ComputeBusyRow;    // HStack with spinner + "Stop"
    public Drawable? SpinnerDrawable; // used to update angle progress

    /// <summary>
    /// Index only feeds the default Name, so changing it later renames targets that have no
    /// CustomName.
    /// </summary>
    public ShadowTarget(Curve boundaryCurve, Guid? sourceObjectId, int index)
    {
        BoundaryCurve = boundaryCurve;
        SourceObjectId = sourceObjectId;
        Index = index;
    }
}
