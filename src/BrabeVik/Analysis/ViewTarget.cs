/*
 * Holds the per-object state for view analysis and snapshots of completed runs. ViewTarget bundles
 * one selected object's geometry with its manual plane and boundary settings, its per-point result
 * arrays and summary statistics, its compute status and cancellation source, and the controls that
 * show that status. Each finished run can be kept as a ViewComputeHistoryEntry in the target's
 * History list. An entry can be turned into one pipe-delimited text line and read back, but the
 * result mesh is not written and comes back as null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.UI;

namespace BrabeVik
{
    public class ViewTarget
    {
        public readonly Guid  Id;
        /// <summary>
        /// Unlike Id, which the caller passes in, this is new for every ViewTarget, so it tells
        /// instances apart even when two share the same Id.
        /// </summary>
        public readonly Guid  Uid = Guid.NewGuid();
        public readonly GeometryBase Geo;
        public readonly Guid? MemberId;
        public string CustomName;
        public int    Index;
        public bool   UseManualPlane;
        public Plane? ManualPlane;

        public bool UseOwnBoundary;
        public Curve OwnBoundary;
        public Plane OwnBoundaryPlane;

        public Mesh   ResultMesh;
        public double[] ResultFraction;
        public double[] ResultSky;
        public double[] ResultScored;
        public double[] ResultArea;
        public Point3d[][] ResultIsovists;
        public bool[] ResultExcluded;

        public double AvgPct, MinPct, MaxPct;
        public double AvgArea, MinArea, MaxArea;

        public Guid? PreviewMeshId;
        public double GridDensity = 0.5;

        public string Status = "";
        public bool   Computing;
        public System.Threading.CancellationTokenSource Cts;
        public int    ProgressPercent;

        public Panel    ComputeSlot;
        public Control  ComputeIdleRow;
        public Control  ComputeBusyRow;
        public Drawable SpinnerDrawable;

        public readonly List<ViewComputeHistoryEntry> History = new List<ViewComputeHistoryEntry>();

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so a block member gets "_" plus
        /// those digits; a plain object gets an empty suffix.
        /// </summary>
        public string PersistSuffix => MemberId.HasValue ? "_" + MemberId.Value.ToString("N") : "";
        public bool IsBlockMember => MemberId.HasValue;

        /// <summary>
        /// Only null falls back to the default, which counts from 1: Index 0 gives "Object 1". An
        /// empty CustomName is shown as is.
        /// </summary>
        public string Name => CustomName ?? $"Object {Index + 1}";

        public ViewTarget(Guid id, GeometryBase geo, int index, Guid? memberId = null)
        {
            Id = id; Geo = geo; Index = index; MemberId = memberId;
        }
    }

    public readonly struct ViewComputeHistoryEntry
    {
        public readonly DateTime When;
        public readonly double AvgPct, MinPct, MaxPct;
        public readonly int    PointCount;
        public readonly double EyeHeight, MaxDistance, GridDensity;
        public readonly int    RayCount;
        public readonly double[] Fraction;
        public readonly Mesh   ResultMesh;

        public ViewComputeHistoryEntry(double avgPct, double minPct, double maxPct, int pointCount,
            double eyeHeight, double maxDistance, double gridDensity, int rayCount, double[] fraction, Mesh resultMesh)
        {
            // Stamped with local time at construction, so entries built while loading need the
            // private constructor below to keep their stored time.
            When = DateTime.Now;
            AvgPct = avgPct; MinPct = minPct; MaxPct = maxPct; PointCount = pointCount;
            EyeHeight = eyeHeight; MaxDistance = maxDistance; GridDensity = gridDensity;
            RayCount = rayCount; Fraction = fraction; ResultMesh = resultMesh;
        }

        /// <summary>
        /// Copies every field from source and then replaces only the timestamp.
        /// </summary>
        private ViewComputeHistoryEntry(DateTime when, ViewComputeHistoryEntry source)
        {
            this = source;
            When = when;
        }

        public string Summary => $"{When:HH:mm}  Avg {AvgPct:F0}%  ({PointCount} pts)  ·  Rays {RayCount}  ·  Density {GridDensity:F1}";

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Writes ten fields joined by "|". Invariant culture keeps the decimal point as "." in any
        /// locale, so "," can safely separate the fraction values. The timestamp is stored via
        /// ToBinary, and the result mesh is not written.
        /// </summary>
        public string ToPersistLine() => string.Join("|",
            When.ToBinary().ToString(Inv),
            AvgPct.ToString(Inv), MinPct.ToString(Inv), MaxPct.ToString(Inv),
            PointCount.ToString(Inv),
            EyeHeight.ToString(Inv), MaxDistance.ToString(Inv), GridDensity.ToString(Inv), RayCount.ToString(Inv),
            Fraction != null ? string.Join(",", Fraction.Select(f => f.ToString(Inv))) : ""
        );

        public static ViewComputeHistoryEntry? FromPersistLine(string line)
        {
            var parts = line.Split('|');
            // Nine fields is enough: a line with no tenth field, or an empty one, loads with a
            // null Fraction.
            if (parts.Length < 9) return null;
            try
            {
                double[] frac = parts.Length > 9 && !string.IsNullOrEmpty(parts[9])
                    ? parts[9].Split(',').Select(s => double.Parse(s, Inv)).ToArray()
                    : null;
                // The inner entry takes the parsed values but is stamped with the current time;
                // the outer call then restores the stored timestamp. The mesh is always null after
                // loading.
                return new ViewComputeHistoryEntry(DateTime.FromBinary(long.Parse(parts[0], Inv)), new ViewComputeHistoryEntry(
                    double.Parse(parts[1], Inv), double.Parse(parts[2], Inv), double.Parse(parts[3], Inv),
                    int.Parse(parts[4], Inv), double.Parse(parts[5], Inv), double.Parse(parts[6], Inv),
                    double.Parse(parts[7], Inv), int.Parse(parts[8], Inv), frac, null));
            }
            catch { return null; }
        }
    }
}
