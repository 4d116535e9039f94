/*
 * Turns the picked targets into one merged analysis mesh, paints it by elevation, slope or aspect
 * or cuts it into contours, and fills the HUD and color-bar conduits with matching stops, ticks,
 * stats and warnings. Recompute is the single entry point: it clears the overlays and re-reads
 * vanished targets, then EnsureMesh and EnsureSplit rebuild the cached meshes only when their
 * string keys change, and each Build method caches its paint under a key of split key plus the
 * settings it depends on. Probes are plain points in _probes, sampled afresh from the raw breps
 * and meshes whenever the table, the viewport labels or the bake needs them. The selection, hidden
 * and hover indices all refer to positions in that list. Bake writes the current result and the
 * probes inside one undo record and one group, and ExportPng captures the active view.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    // The analysis itself (meshing, elevation/slope/aspect paint, contours,
    // HUD), the surface probes and their table, the bake and the PNG export.
    partial class ZTerrainDialog
    {
        // ---------------- Formatting ----------------

        string FormatZ(double v)
        {
            // A SelectedIndex of -1 (nothing chosen) falls back to the first unit entry. The
            // tuple's second and third items pass straight to ZUnits.FormatLength along with the
            // decimal count, so every length in the HUD, the table and the labels follows the same
            // unit and precision.
            var unit = ZUnits.LengthUnitItems[Math.Max(0, _ddUnit.SelectedIndex)];
            return ZUnits.FormatLength(v, _doc, unit.Item2, unit.Item3, (int)_decimals.Value);
        }

        /// <summary>
        /// Turns a user-facing slope value back into an angle. Percent 8.33 gives atan(0.0833),
        /// about 4.76°. Ratio N means 1:N, so the angle is atan(1/N); ratio 12 also gives about
        /// 4.76°. N is floored at 1e-9 so a zero ratio cannot divide by zero. Any other format is
        /// read as degrees.
        /// </summary>
        static double ValueToRadians(double val, SlopeFmt fmt) => fmt switch
        {
            SlopeFmt.Percent => Math.Atan(val / 100),
            SlopeFmt.Ratio   => Math.Atan(1 / Math.Max(1e-9, val)),
            _                => RhinoMath.ToRadians(val),
        };

        /// <summary>
        /// Inverse of ValueToRadians. For Ratio it returns the run per unit rise, 1/tan. A slope
        /// whose tangent is at most 1e-9 reports 1e6 rather than dividing by almost nothing, so
        /// flat ground prints as 1:1000000 instead of infinity.
        /// </summary>
        static double RadiansToValue(double rad, SlopeFmt fmt) => fmt switch
        {
            SlopeFmt.Percent => ZElevationEngine.SlopeRadiansToPercent(rad),
            SlopeFmt.Ratio   => Math.Tan(rad) > 1e-9 ? 1 / Math.Tan(rad) : 1e6,
            _                => RhinoMath.ToDegrees(rad),
        };

        string FormatSlope(double rad)
        {
            // Falls back to the first format when no format is selected, as FormatZ does for
            // units.
            var fmt = SlopeFormatItems[Math.Max(0, _ddSlopeFmt.SelectedIndex)].Item2;
            int dec = (int)_decimals.Value;
            // Worked case: 0.1 rad with one decimal gives "5.7°" in Degrees. In Ratio, tan(0.1) ≈
            // 0.1003 and its inverse ≈ 9.97, so it prints "1:10.0".
            double v = RadiansToValue(rad, fmt);
            return fmt switch
            {
                SlopeFmt.Percent => v.ToString("F" + dec) + "%",
                SlopeFmt.Ratio   => "1:" + v.ToString("F" + dec),
                _                => v.ToString("F" + dec) + "°",
            };
        }

        // Flag-over threshold as a slope angle, or null when Off.
        double? LimitRadians()
        {
            // Index 0 of FlagItems is Off, so zero or no selection means there is no limit.
            int sel = _ddFlag.SelectedIndex;
            if (sel <= 0) return null;
            // The last entry is Custom. Its threshold is read from _flagValue in whatever slope
            // unit is currently chosen, so it must be checked before the fixed entries are read.
            if (sel == FlagItems.Length - 1)
                return ValueToRadians(_flagValue.Value, SlopeFormatItems[Math.Max(0, _ddSlopeFmt.SelectedIndex)].Item2);
            // Fixed entries store rise over run, so atan gives the angle. The 1:12 entry, for
            // example, becomes about 0.0831 rad.
            return Math.Atan(FlagItems[sel].Item2!.Value);
        }

        // ---------------- Analysis ----------------

        MeshingParameters MeshingParams => _detail.SelectedIndex switch
        {
            0 => MeshingParameters.FastRenderMesh,
            2 => FineMeshingParams(),
            _ => MeshingParameters.QualityRenderMesh,
        };

        /// <summary>
        /// Used by the third detail level. It starts from the quality render settings, raises the
        /// minimum grid count to at least 32 and the amplification to at least 2, caps the grid
        /// angle at 10°, and sets the aspect ratio to 0. A grid angle of 0 is first replaced by π,
        /// so the cap still leaves 10° rather than 0.
        /// </summary>
        static MeshingParameters FineMeshingParams()
        {
            var mp = MeshingParameters.QualityRenderMesh;
            mp.GridMinCount = Math.Max(mp.GridMinCount, 32);
            mp.GridAmplification = Math.Max(mp.GridAmplification, 2);
            mp.GridAngle = Math.Min(mp.GridAngle > 0 ? mp.GridAngle : Math.PI, RhinoMath.ToRadians(10));
            mp.GridAspectRatio = 0;
            return mp;
        }

        /// <summary>
        /// Runs after nearly every control change, target change and probe edit. Each pass repaints
        /// only what the metric needs and reuses the cached meshes when their keys still match.
        /// </summary>
        void Recompute()
        {
            // _suspend is true while the constructor and LoadSettings set the controls, so those
            // setter events don't start half-configured rebuilds.
            if (_suspend) return;
            try
            {
                // Clearing first means an early return or an exception leaves no paint, contours
                // or labels from the previous pass on screen.
                ClearOverlays();
                RefreshGeosIfDeleted();
                // Each of the three early exits shows a HUD tip, rebuilds the table and redraws
                // before returning, because they skip the shared tail after the try block.
                if (_geos.Count == 0)
                {
                    SetHudMessage("Pick objects to analyze.");
                    UpdateProbeList();
                    _doc.Views.Redraw();
                    return;
                }
                var mesh = EnsureMesh();
                if (mesh is null)
                {
                    SetHudMessage("The picked objects could not be meshed.");
                    UpdateProbeList();
                    _doc.Views.Redraw();
                    return;
                }
                EnsureSplit(mesh);
                if (_analysisMesh is null)
                {
                    SetHudMessage("Area does not overlap the target.");
                    UpdateProbeList();
                    _doc.Views.Redraw();
                    return;
                }
                // The default branch covers Contour. Probe visuals are refreshed after the metric
                // build because probe colors read _slopeMin and _slopeMax, which BuildSlope has
                // just set.
                switch (Metric)
                {
                    case TerrainMetric.Elevation: BuildElevation(); break;
                    case TerrainMetric.Slope:     BuildSlope();     break;
                    case TerrainMetric.Aspect:    BuildAspect();    break;
                    default:                      BuildContour();   break;
                }
                UpdateProbeVisuals();
            }
            catch (Exception ex)
            {
                // A failure is only reported on the command line. The table rebuild and redraw
                // below still run, so the dialog stays usable with whatever overlays were set
                // before the throw.
                RhinoApp.WriteLine("BrabeVik: zAnalyzeTerrain failed: " + ex.Message);
            }
            UpdateProbeList();
            _doc.Views.Redraw();
        }

        // Re-reads the targets when any picked object has gone from the document.
        void RefreshGeosIfDeleted()
        {
            // FindId returning null for any id in any set means an object has left the document.
            // RefreshGeos moves such ids into _deletedIds, and clearing _merged forces EnsureMesh
            // to remesh even if the key matches.
            if (_sets.Any(x => x.Ids.Any(id => _doc.Objects.FindId(id) == null)))
            {
                RefreshGeos();
                _merged = null;
            }
        }

        /// <summary>
        /// Empties all five overlay conduits by giving them fresh empty lists or nulls, so nothing
        /// from the previous metric is drawn.
        /// </summary>
        void ClearOverlays()
        {
            _paint.Painted = null;
            _paint.LineSource = null;
            _thick.Lines = new List<(Curve, System.Drawing.Color)>();
            _lines.Lines = new List<(Line[], System.Drawing.Color)>();
            _contourLabels.Items = new List<TerrainProbeConduit.Item>();
        }

        // The merged analysis mesh, rebuilt when the targets or the detail change.
        Mesh? EnsureMesh()
        {
            // The key joins the target version, which RefreshGeos bumps, and the detail index, for
            // example "3|1". Both a new target version and a new detail level therefore force a
            // rebuild, and setting _merged to null does too.
            string key = _targetVer + "|" + _detail.SelectedIndex;
            if (_merged != null && _mergedKey == key) return _merged;
            var meshes = ZElevationEngine.ToMergedMeshes(_geos, MeshingParams);
            // Only the first merged mesh is used. An empty result leaves _merged null, and
            // Recompute then reports that nothing could be meshed.
            _merged = meshes.Count > 0 ? meshes[0] : null;
            _mergedKey = key;
            // A rebuilt mesh invalidates everything derived from it. Clearing _splitKey makes
            // EnsureSplit run again, and the elevation and slope paint and the contour levels are
            // dropped so their Build methods recompute them.
            _splitKey = null;
            _elevPaint = _slopePaint = null;
            _levels = null;
            return _merged;
        }

        void EnsureSplit(Mesh m)
        {
            // _splitKey is set to the merge key, so it changes exactly when EnsureMesh has
            // rebuilt. A null merge key is compared as "".
            string key = _mergedKey ?? "";
            if (_splitKey == key) return;
            // The analysis mesh is the merged mesh itself. Build methods therefore color
            // duplicates so this mesh stays uncolored.
            _analysisMesh = m;
            _splitKey = key;
            _elevPaint = _slopePaint = null;
            _levels = null;
            // This z range drives the elevation colors, the contour levels, the elevation HUD and
            // the probe colors until the next split.
            ZElevationEngine.ZRange(new[] { m }, out _zmin, out _zmax);
        }

        void SetHudMessage(string msg)
        {
            // The HUD gets its own copy of the stops rather than _stops itself, and the color bar
            // shares that same copy. Clearing the labels, values and ticks leaves only the tip
            // visible.
            _stats.Stops = new List<ZElevationEngine.Stop>(_stops);
            _colorBar.Stops = _stats.Stops;
            _stats.Labels = Array.Empty<string>();
            _stats.Values = Array.Empty<string>();
            _stats.BarTicks = Array.Empty<string>();
            _colorBar.BarTicks = _stats.BarTicks;
            _stats.Warnings = new List<ZWarning> { ZWarning.Tip(msg) };
        }

        void SetElevationHud(double zmin, double zmax, string title)
        {
            // Zero at shifts only the printed numbers, never the color mapping. With zmin 10, zmax
            // 30 and zero 10, the ticks read 20, 15, 10, 5, 0 from top to bottom, and the range
            // reads 20.
            double zero = _zeroAt.Value;
            double lo = zmin - zero, hi = zmax - zero;
            _stats.Stops = new List<ZElevationEngine.Stop>(_stops);
            _colorBar.Stops = _stats.Stops;
            // The range is compared against the model tolerance, so geometry that is flat to
            // within tolerance shows a tip instead of a meaningless scale.
            _stats.Warnings = zmax - zmin < Tol
                ? new List<ZWarning> { ZWarning.Tip("Geometry is flat: no elevation range to show.") }
                : new List<ZWarning>();
            _stats.BarTicks = new[] { FormatZ(hi), FormatZ(lo + (hi - lo) * 0.75), FormatZ(lo + (hi - lo) * 0.5), FormatZ(lo + (hi - lo) * 0.25), FormatZ(lo) };
            _colorBar.BarTicks = _stats.BarTicks;
            _stats.Labels = new[] { "Max:", "Min:", "Range:" };
            _stats.Values = new[] { FormatZ(hi), FormatZ(lo), FormatZ(hi - lo) };
            _colorBar.Title = title;
        }

        void BuildElevation()
        {
            bool smooth = _chkSmooth.Checked == true;
            // The key covers everything the colors depend on: the split, the gradient text and the
            // blur flag. Changing the unit, the decimals or Zero at therefore reuses the cached
            // mesh and only reformats the HUD.
            string key = "E|" + _splitKey + "|" + SerializeGradient() + "|" + smooth;
            if (_elevPaint == null || _elevPaint.Key != key)
            {
                // Coloring a duplicate keeps _analysisMesh clean for the other metrics. The
                // colored mesh serves both as the viewport paint and as the mesh Bake copies.
                var colored = ZElevationEngine.ColorByZ(_analysisMesh!.DuplicateMesh(), _stops, _zmin, _zmax, smooth);
                _elevPaint = new PaintEntry { Key = key, Colored = colored, Painted = colored, Min = _zmin, Max = _zmax };
            }
            ApplyPaint(_elevPaint);
            SetElevationHud(_zmin, _zmax, "Elevation");
        }

        void BuildAspect()
        {
            // Aspect uses fixed colors, so only the split matters; the gradient and the blur
            // toggle are left out of the key.
            string key = "A|" + _splitKey;
            if (_aspectPaint == null || _aspectPaint.Key != key)
            {
                // Faces under 1% slope count as flat.
                var colored = ZElevationEngine.ColorByAspect(_analysisMesh!.DuplicateMesh(), ZHudPanel.NorthDirection(_doc), Math.Atan(0.01), _analysisMesh,
                    out double[] sectors, out double flat);
                // The sector fractions and the flat share are cached with the paint because the
                // HUD below reads them on every pass, including passes that reuse the cache.
                _aspectPaint = new PaintEntry { Key = key, Colored = colored, Painted = colored };
                _aspectSector = sectors;
                _aspectFlat = flat;
            }
            ApplyPaint(_aspectPaint);
            _stats.Stops = ZElevationEngine.AspectStops();
            _colorBar.Stops = _stats.Stops;
            _stats.Warnings = new List<ZWarning>();
            _stats.BarTicks = new[] { "N", "W", "S", "E", "N" };
            _colorBar.BarTicks = _stats.BarTicks;
            // Picks the largest of the eight compass sectors. The strict comparison keeps the
            // earliest index on ties, so equal north and east shares report N. If sector 2 holds
            // 0.4 and is the largest, the line reads "E (40%)". When all sectors are zero it shows
            // "-".
            int top = 0;
            for (int i = 1; i < 8; i++)
                if (_aspectSector[i] > _aspectSector[top]) top = i;
            _stats.Labels = new[] { "Facing:", "Flat:" };
            _stats.Values = new[]
            {
                _aspectSector[top] > 0 ? $"{Compass8[top]} ({_aspectSector[top] * 100:F0}%)" : "-",
                $"{_aspectFlat * 100:F0}% of area",
            };
            _colorBar.Title = "Aspect";
        }

        void BuildSlope()
        {
            bool smooth = _chkSmooth.Checked == true;
            double? limit = LimitRadians();
            // The stats are recomputed on every pass, even when the paint is cached, because the
            // limit and the over-fraction can change without the mesh changing.
            ZElevationEngine.SlopeStats(new List<Mesh> { _analysisMesh! }, limit, out double min, out double max, out double avg, out double over);
            // The color scale tops out at the 98th percentile so a few steep
            // faces don't wash out the rest.
            double top = ZElevationEngine.SlopeRobustMax(new List<Mesh> { _analysisMesh! }, 0.98);
            // Falls back to the true maximum when the percentile is not above the minimum or
            // overshoots the maximum. Both cases would otherwise give an empty or inverted color
            // range.
            if (top <= min + 1e-6 || top > max) top = max;
            // Example: min 0, max 1.2 rad and a robust top of 0.6. The scale runs 0 to 0.6,
            // clipped is true, the top tick gets "≥ ", and a tip explains the clipping.
            bool clipped = max - top > 1e-6;
            // These two values are kept so ProbeColor can place a probe on the same scale the
            // paint uses.
            _slopeMin = min;
            _slopeMax = top;

            // The limit is written with the round-trip "R" format, or "-" when Off, so any change
            // in the threshold angle produces a new key.
            string key = "S|" + _splitKey + "|" + SerializeGradient() + "|" + smooth + "|" + (limit?.ToString("R") ?? "-");
            if (_slopePaint == null || _slopePaint.Key != key)
            {
                var colored = ZElevationEngine.ColorBySlope(_analysisMesh!.DuplicateMesh(), _stops, min, top, limit, OverLimitColor, smooth, _analysisMesh);
                _slopePaint = new PaintEntry { Key = key, Colored = colored, Painted = colored, Min = min, Max = top, Avg = avg, Over = over, HasLimit = limit.HasValue };
            }
            ApplyPaint(_slopePaint);
            _stats.Stops = new List<ZElevationEngine.Stop>(_stops);
            _colorBar.Stops = _stats.Stops;

            var warnings = new List<ZWarning>();
            // Exceeding the limit is reported only for non-flat geometry. More than a quarter of
            // the area over the limit raises an error-level warning instead of a tip, and the text
            // is wrapped to 204 px.
            if (max - min < 1e-6)
                warnings.Add(ZWarning.Tip("Geometry is flat: no slope range to show."));
            else if (limit.HasValue && over > 0)
            {
                string msg = $"{over * 100:F0}% of area exceeds the limit.";
                ZHudPanel.Wrap(over > 0.25 ? new ZWarning(msg, ZWarning.Level.Error) : ZWarning.Tip(msg), 204, ZHudPanel.FontH, warnings);
            }
            if (clipped)
                warnings.Add(ZWarning.Tip("Colors stop at " + FormatSlope(top) + "; steeper faces share the top color."));
            _stats.Warnings = warnings;

            // Ticks run from the top of the color range down to the minimum in quarters, so they
            // match the clipped scale rather than the true maximum printed in the stats.
            _stats.BarTicks = new[]
            {
                (clipped ? "≥ " : "") + FormatSlope(top),
                FormatSlope(min + (top - min) * 0.75),
                FormatSlope(min + (top - min) * 0.5),
                FormatSlope(min + (top - min) * 0.25),
                FormatSlope(min),
            };
            _colorBar.BarTicks = _stats.BarTicks;

            // Max and Min here are the true extremes, even when the color bar is clipped.
            var labels = new List<string> { "Max:", "Min:", "Avg:" };
            var values = new List<string> { FormatSlope(max), FormatSlope(min), FormatSlope(avg) };
            if (limit.HasValue)
            {
                labels.Add("Over:");
                values.Add($"{over * 100:F0}% of area");
            }
            // The three cut-offs are 5%, 1:12 (about 8.3%) and 20% as angles, and the four names
            // below label the share below, between and above them.
            var bands = ZElevationEngine.SlopeBandFractions(new List<Mesh> { _analysisMesh! },
                new[] { Math.Atan(0.05), Math.Atan(1.0 / 12), Math.Atan(0.2) });
            var bandNames = new[] { "0-5%:", "5-8.3%:", "8.3-20%:", ">20%:" };
            for (int i = 0; i < bands.Length; i++)
            {
                labels.Add(bandNames[i]);
                values.Add($"{bands[i] * 100:F0}% of area");
            }
            _stats.Labels = labels.ToArray();
            _stats.Values = values.ToArray();
            _colorBar.Title = "Slope";
        }

        void ApplyPaint(PaintEntry pe)
        {
            // With Show Colors off, the paint conduit gets no mesh and the originals draw
            // normally.
            if (_chkColors.Checked != true)
            {
                _paint.Painted = null;
                return;
            }
            _paint.Painted = pe.Painted;
            // The division lines come from the merged mesh. The Grid Divisions toggle decides
            // whether they are shown over the fill.
            _paint.LineSource = _merged;
            _paint.ShowLines = _chkLines.Checked == true;
        }

        void BuildContour()
        {
            double iv = _interval.Value;
            // Contour levels depend only on the split and the interval. Changing the bold count,
            // the text size, the gradient or Zero at rebuilds just the drawing lists below, not
            // the contours.
            string key = "C|" + _splitKey + "|" + iv.ToString("R");
            if (_levels == null || _levelsKey != key)
            {
                _levels = ZTerrainEngine.Contours(_analysisMesh!, _zmin, _zmax, iv, Tol);
                _levelsKey = key;
            }
            // A bold count of 0 turns bold lines and labels off. With 5, levels whose K is 0, 5,
            // 10 and so on go bold and are labeled, and every other level goes to the thin list.
            int bold = (int)_boldEvery.Value;
            // The range is floored at 1e-9 so flat geometry cannot divide by zero. With zmin 0 and
            // zmax 20, a level at 10 takes the gradient color at 0.5.
            double range = Math.Max(1e-9, _zmax - _zmin);
            double zero = _zeroAt.Value;
            var thick = new List<(Curve, System.Drawing.Color)>();
            var thin = new List<(Line[], System.Drawing.Color)>();
            var labels = new List<TerrainProbeConduit.Item>();
            foreach (var level in _levels)
            {
                var col = ZElevationEngine.Sample(_stops, (level.Z - _zmin) / range);
                if (bold > 0 && level.K % bold == 0)
                {
                    foreach (var crv in level.Curves) thick.Add((crv, col));
                    // Labels subtract Zero at, but the colors above do not, so moving the zero
                    // never recolors the contours.
                    string text = FormatZ(level.Z - zero);
                    foreach (var pt in ZTerrainEngine.LabelPoints(level, 10))
                        labels.Add(new TerrainProbeConduit.Item(pt, pt, text, col));
                    continue;
                }
                thin.Add((level.Lines, col));
            }
            _thick.Lines = thick;
            _lines.Lines = thin;
            // Text height is floored at 4, matching the probe labels and the baked dots.
            _contourLabels.TextHeight = Math.Max(4, (int)_textSize.Value);
            _contourLabels.Items = labels;
            SetElevationHud(_zmin, _zmax, "Contour");
        }

        // -------------------------------------------------------------------
        // Surface probes: click a point on the surface, get its value there
        // -------------------------------------------------------------------
        ProbeInfo InfoOf(Point3d p)
        {
            // Aspect stays NaN (flat) when no slope can be read at the point.
            var info = new ProbeInfo { P = p, Z = p.Z, AspectDeg = double.NaN };
            // Slope and aspect are read from the raw picked breps and meshes rather than from the
            // analysis mesh. When the read fails, SlopeRad keeps its default 0 and AspectDeg stays
            // NaN.
            if (ZElevationEngine.SlopeAndAspectAtPoint(_rawBreps, _rawMeshes, p,
                    ZHudPanel.NorthDirection(_doc), out double slope, out double aspect))
            {
                info.SlopeRad = slope;
                info.AspectDeg = aspect;
            }
            return info;
        }

        string ProbeText(ProbeInfo i)
        {
            double zero = _zeroAt.Value;
            switch (Metric)
            {
                // The compass index is round(aspect/45) mod 8, so 350° gives round(7.78) = 8 and
                // wraps to 0 (N), and 100° gives 2 (E). A NaN aspect drops the compass suffix.
                case TerrainMetric.Slope: return FormatSlope(i.SlopeRad) + (double.IsNaN(i.AspectDeg) ? "" : " " + Compass8[((int)Math.Round(i.AspectDeg / 45)) % 8]);
                case TerrainMetric.Aspect: return double.IsNaN(i.AspectDeg) ? "flat" : Compass8[((int)Math.Round(i.AspectDeg / 45)) % 8] + " " + i.AspectDeg.ToString("F0") + "°";
                // Elevation and Contour both print the height relative to Zero at.
                default:  return FormatZ(i.Z - zero);
            }
        }

        // Snaps a z to the contour grid anchored at the range bottom, so a
        // probe gets the color of its contour.
        double NearestLevel(double z)
        {
            // Example: zmin 3.4 and interval 1 give a grid base of 3. A probe at 5.6 lies 2.6
            // intervals up, rounds to 3, and snaps to 6. The interval is floored at 1e-9 to avoid
            // dividing by zero.
            double iv = Math.Max(1e-9, _interval.Value);
            double lo = Math.Floor(_zmin / iv) * iv;
            return Math.Round((z - lo) / iv) * iv + lo;
        }

        System.Drawing.Color ProbeColor(ProbeInfo i)
        {
            double range = Math.Max(1e-9, _zmax - _zmin);
            switch (Metric)
            {
                case TerrainMetric.Slope:
                    // Over the limit wins over the gradient, matching the fixed warning color the
                    // slope paint uses.
                    var limit = LimitRadians();
                    if (limit.HasValue && i.SlopeRad > limit.Value) return OverLimitColor;
                    // The slope is normalized on the stored min..top range. A probe steeper than a
                    // clipped top gives a fraction above 1, which is passed to Sample as is.
                    return ZElevationEngine.Sample(_stops, (i.SlopeRad - _slopeMin) / Math.Max(1e-9, _slopeMax - _slopeMin));
                case TerrainMetric.Contour: return ZElevationEngine.Sample(_stops, (NearestLevel(i.Z) - _zmin) / range);
                case TerrainMetric.Aspect: return double.IsNaN(i.AspectDeg) ? ZElevationEngine.AspectFlatColor : ZElevationEngine.AspectColor(i.AspectDeg);
                default:  return ZElevationEngine.Sample(_stops, (i.Z - _zmin) / range);
            }
        }

        // ---------------- Point bookkeeping ----------------

        // Viewport labels for the probes, lifted by the label height.
        void UpdateProbeVisuals()
        {
            var items = new List<TerrainProbeConduit.Item>();
            // Labels are raised only when the label height exceeds the model tolerance. Otherwise
            // they sit on the point.
            double lift = _labelHeight.Value;
            for (int i = 0; i < _probes.Count; i++)
            {
                var p = _probes[i];
                var info = InfoOf(p);
                var at = lift > Tol ? new Point3d(p.X, p.Y, p.Z + lift) : p;
                // The numbering is the 1-based list position, so the names shift down whenever an
                // earlier probe is removed.
                items.Add(new TerrainProbeConduit.Item(p, at, "P" + (i + 1) + " " + ProbeText(info), ProbeColor(info)));
            }
            _probeDraw.TextHeight = Math.Max(4, (int)_textSize.Value);
            // Only the selection is marked hot here. RefreshProbeHot adds the hovered row
            // afterwards.
            _probeDraw.Hot = new HashSet<int>(_ptSel);
            _probeDraw.Hidden = new HashSet<int>(_ptHidden);
            _probeDraw.Items = items;
        }

        // Viewport pick loop: click adds a probe, Shift+click removes the
        // nearest one, Enter finishes.
        void PickProbes()
        {
            // There is nothing to snap to until objects are picked, so the pick loop would never
            // add a probe.
            if (_rawBreps.Count == 0 && _rawMeshes.Count == 0)
            {
                RhinoApp.WriteLine("zAnalyzeTerrain: pick objects first.");
                return;
            }
            // The dialog is hidden for the viewport pick and shown again only after the loop ends.
            Visible = false;
            var gp = new Rhino.Input.Custom.GetPoint();
            gp.SetCommandPrompt("Left click: probe point.  Shift+Left click: remove nearest probe.  Enter: done.");
            // Accepting no input lets Enter end the loop cleanly. Any result other than a point,
            // including Escape, also ends it.
            gp.AcceptNothing(true);
            gp.DynamicDraw += (_, e) => {
                var snap = ClosestOnAny(_rawBreps, _rawMeshes, e.CurrentPoint);
                if (snap.HasValue) e.Display.DrawPoint(snap.Value, System.Drawing.Color.White);
            };
            // Each accepted click snaps to the nearest surface point. A click that snaps to
            // nothing is ignored.
            while (gp.Get() == Rhino.Input.GetResult.Point)
            {
                var hit = ClosestOnAny(_rawBreps, _rawMeshes, gp.Point());
                if (!hit.HasValue) continue;
                // Shift is read from the keyboard state when the point is accepted, not from the
                // GetPoint result.
                if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0)
                {
                    if (_probes.Count == 0) continue;
                    // Removal takes the probe nearest the snapped point in full 3D distance. The
                    // first one found wins a tie.
                    int nearest = 0;
                    double bestD = double.MaxValue;
                    for (int i = 0; i < _probes.Count; i++)
                    {
                        double d = _probes[i].DistanceTo(hit.Value);
                        if (d < bestD) { bestD = d; nearest = i; }
                    }
                    // RemoveProbes does not touch the selection. The Recompute after the loop
                    // prunes out-of-range selection indices when it rebuilds the table.
                    RemoveProbes(new List<int> { nearest });
                }
                else
                {
                    _probes.Add(hit.Value);
                }
                // Labels refresh after every click, but the full Recompute waits until the loop
                // ends.
                UpdateProbeVisuals();
                _doc.Views.Redraw();
            }
            Visible = true;
            Recompute();
        }

        // ---------------- Point table ----------------

        static Label PtCell(string text, int w, bool hint = false) => new Label
        {
            Text = text,
            Width = w,
            VerticalAlignment = VerticalAlignment.Center,
            Font = hint ? ZTokens.HintFont : SystemFonts.Default(9),
            TextColor = hint ? ZTokens.HintColor : ZTheme.TextOff,
        };

        /// <summary>
        /// One-pixel divider placed between table rows.
        /// </summary>
        static Panel Hairline() => new Panel { Height = 1, BackgroundColor = ZTheme.TableLineColor };

        // Small icon button drawn on a Drawable; hover shows a rounded backdrop.
        static Control RowBtn(Action<Graphics, RectangleF, Color> glyph, string tip, Action act, bool active = false)
        {
            // The hover state lives in the closure, so each button tracks its own backdrop without
            // a field.
            var btn = new Drawable { Width = PtBtnSize, Height = PtBtnSize, ToolTip = tip };
            bool hover = false;
            btn.Paint += (_, e) => {
                if (active || hover)
                {
                    using var path = ZIcons.RoundedRectPath(new RectangleF(1, 1, btn.Width - 2, btn.Height - 2), 1);
                    e.Graphics.FillPath(active ? ZTheme.ActiveBg : ZTheme.HoverBg, path);
                }
                float inset = (PtBtnSize - PtGlyphSize) / 2f;
                glyph(e.Graphics, new RectangleF(inset, inset, PtGlyphSize, PtGlyphSize), ZTheme.TextOff);
            };
            btn.MouseEnter += (_, _) => { hover = true; btn.Invalidate(); };
            btn.MouseLeave += (_, _) => { hover = false; btn.Invalidate(); };
            // The press is marked handled so the row behind the button does not treat it as a row
            // click and change the selection.
            btn.MouseDown += (_, e) => e.Handled = true;
            btn.MouseUp += (_, e) => {
                // Only a primary-button release fires the action. It is deferred with AsyncInvoke
                // so an action that replaces the whole table, and this button with it, runs after
                // this handler has finished.
                if (e.Buttons == MouseButtons.Primary) Application.Instance.AsyncInvoke(act);
            };
            return btn;
        }

        // Centers an icon button in a column of the given width.
        static Control IconCol(Control icon, int colW) => new Panel
        {
            Width = colW,
            Padding = new Padding((colW - PtBtnSize) / 2, 0),
            Content = icon,
        };

        Control SwatchCell(System.Drawing.Color c)
        {
            // The alpha is dropped and the swatch is drawn fully opaque.
            var col = Color.FromArgb(c.R, c.G, c.B, 255);
            var swatch = new Drawable { Width = PtSwatchW, Height = PtArrowW };
            swatch.Paint += (_, e) => {
                using var brush = new SolidBrush(col);
                // A 10 px disc at (1,4) gets a hint-colored outline so light colors stay visible
                // against the row background.
                e.Graphics.FillEllipse(brush, 1, 4, 10, 10);
                using var pen = new Pen(ZTokens.HintColor, 1);
                e.Graphics.DrawEllipse(pen, 1, 4, 10, 10);
            };
            return swatch;
        }

        // Arrow pointing downslope; a flat dash when there is no aspect.
        Control AspectCell(double aspectDeg)
        {
            var cell = new Drawable
            {
                Width = PtArrowW,
                Height = PtArrowW,
                ToolTip = double.IsNaN(aspectDeg) ? "Flat" : "Downslope direction",
            };
            cell.Paint += (_, e) => {
                using var pen = new Pen(ZTheme.TextOff, 1.5f);
                var g = e.Graphics;
                if (double.IsNaN(aspectDeg))
                {
                    // A horizontal dash stands for flat ground.
                    g.DrawLine(pen, 4, 9, 14, 9);
                    return;
                }
                // The origin moves to the center of the 18 px cell. An arrow drawn pointing up is
                // then rotated by the aspect angle in degrees, so 0° points up.
                g.TranslateTransform(9, 9);
                g.RotateTransform((float)aspectDeg);
                g.DrawLine(pen, 0, 6, 0, -6);
                g.DrawLine(pen, 0, -6, -3.5f, -2.5f);
                g.DrawLine(pen, 0, -6, 3.5f, -2.5f);
            };
            return cell;
        }

        internal static Label HeaderCell(string text, int w, bool center = false) => new Label
        {
            Text = text,
            Font = ZTokens.TableHeaderFont,
            TextColor = ZTokens.HintColor,
            Width = w,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = center ? TextAlignment.Center : TextAlignment.Left,
        };

        // Column headers; the last column carries the add buttons.
        Control ProbeHeader()
        {
            // The column widths and the 6 px spacing mirror the row layout in UpdateProbeList, so
            // headers line up with their cells.
            var header = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Padding(4, 0, 0, 0),
            };
            // An empty panel keeps the swatch column's width so the POINT header starts over the
            // names.
            header.Items.Add(new Panel { Width = PtSwatchW });
            header.Items.Add(HeaderCell("POINT", PtNameW));
            header.Items.Add(HeaderCell("ELEVATION", PtElevW));
            // Spans the slope text, the gap and the aspect arrow.
            header.Items.Add(HeaderCell("SLOPE", PtSlopeW + 6 + PtArrowW));
            // This stretch item pushes the button headers to the right edge, like the stretch item
            // in each row.
            header.Items.Add(new StackLayoutItem(null, true));
            header.Items.Add(HeaderCell("VISIBILITY", PtVisW, true));
            header.Items.Add(HeaderCell("ZOOM", PtZoomW, true));
            header.Items.Add(new Panel
            {
                Width = PtDelW,
                Content = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 0,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items =
                    {
                        RowBtn(ZIcons.DrawSparkle, "Add High / Low Points: the highest and\nlowest points of the analysed surface", () => AddHighLowPoints()),
                        RowBtn(ZIcons.DrawPlus, "Add Point: click points on the model\nShift+click removes the nearest point", () => PickProbes()),
                    }
                }
            });
            return header;
        }

        // Rebuilds the point table from the probe list.
        void UpdateProbeList()
        {
            // Deletions can leave selection indices or the anchor past the end of the list. These
            // are pruned before any row or summary reads them.
            _ptSel.RemoveWhere(i => i >= _probes.Count);
            if (_ptAnchor >= _probes.Count) _ptAnchor = -1;
            UpdatePointSummary();

            // An empty list gets a hint in place of the table. The summary has already been
            // updated.
            if (_probes.Count == 0)
            {
                _probeHost.Content = new Label { Text = "No points yet. Click + at the top right to add some.",
                    Font = ZTokens.HintFont, TextColor = ZTokens.HintColor, VerticalAlignment = VerticalAlignment.Center };
                return;
            }

            var list = new StackLayout { Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            for (int n = 0; n < _probes.Count; n++)
            {
                // A per-iteration copy for the closures below. Lambdas capturing the loop variable
                // n would all see its final value.
                int idx = n;
                bool selected = _ptSel.Contains(n);
                var info = InfoOf(_probes[n]);
                string slope = FormatSlope(info.SlopeRad) + (double.IsNaN(info.AspectDeg) ? "" : " " + Compass8[(int)Math.Round(info.AspectDeg / 45) % 8]);
                var name = PtCell("P" + (n + 1), PtNameW);
                // Selected rows show a bold name as well as the row background.
                if (selected) name.Font = SystemFonts.Bold(9);
                bool hidden = _ptHidden.Contains(idx);

                var eye = RowBtn(hidden ? (Action<Graphics, RectangleF, Color>)ZIcons.DrawEyeOff : ZIcons.DrawEye,
                    hidden ? "Show the label in the viewport" : "Hide the label in the viewport (still baked)",
                    () => {
                        // Remove returns false when the index was not hidden, so a single call
                        // toggles the state. Hidden labels only leave the viewport and are still
                        // baked.
                        if (!_ptHidden.Remove(idx)) _ptHidden.Add(idx);
                        UpdateProbeList();
                        UpdateProbeVisuals();
                        _doc.Views.Redraw();
                    });

                var cells = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Padding = new Padding(4, 1, 0, 1),
                    Items =
                    {
                        SwatchCell(ProbeColor(info)),
                        name,
                        PtCell(FormatZ(info.Z - _zeroAt.Value), PtElevW),
                        PtCell(slope, PtSlopeW),
                        AspectCell(info.AspectDeg),
                        new StackLayoutItem(null, true),
                        IconCol(eye, PtVisW),
                        IconCol(RowBtn(ZIcons.DrawSelectZoom, "Zoom to this point", () => ZoomToPoints(new[] { idx })), PtZoomW),
                        IconCol(RowBtn(ZIcons.DrawTrash, "Remove this point", () => DeletePoints(new[] { idx })), PtDelW),
                    }
                };

                var rowPanel = new Panel { Content = cells, BackgroundColor = selected ? ZTheme.RowSelBg : Colors.Transparent };
                // Right-click opens the context menu. Only the primary button selects, with the
                // modifiers captured now because they may change before the deferred call runs.
                rowPanel.MouseDown += (_, e) => {
                    e.Handled = true;
                    if (e.Buttons == MouseButtons.Alternate)
                    {
                        Application.Instance.AsyncInvoke(() => ShowPointMenu(idx));
                        return;
                    }
                    if (e.Buttons != MouseButtons.Primary) return;
                    var mods = e.Modifiers;
                    Application.Instance.AsyncInvoke(() => ClickSelectPoint(idx, mods));
                };
                // Hovering a row highlights its probe in the viewport. Leaving clears the hover
                // only if no other row has already claimed it.
                rowPanel.MouseEnter += (_, _) => { _ptHover = idx; RefreshProbeHot(); };
                rowPanel.MouseLeave += (_, _) => { if (_ptHover == idx) _ptHover = -1; RefreshProbeHot(); };

                // Dividers go between rows, never above the first.
                if (n > 0) list.Items.Add(new StackLayoutItem(Hairline(), HorizontalAlignment.Stretch));
                list.Items.Add(new StackLayoutItem(rowPanel, HorizontalAlignment.Stretch));
            }

            _probeHost.Content = new Scrollable
            {
                Content = list,
                Border = BorderType.None,
                Padding = Padding.Empty,
                ExpandContentWidth = true,
            };
            // The theme refresh only applies once the dialog sits in a window, so it is skipped
            // during construction.
            if (ParentWindow != null) ZTheme.RefreshLate(this);
        }

        // Shift extends from the anchor, Ctrl toggles, a plain click selects one.
        void ClickSelectPoint(int idx, Keys mods)
        {
            // Shift with an anchor selects the inclusive range and leaves the anchor in place:
            // anchor 1 and click 4 give {1,2,3,4}. Shift without an anchor falls through to the
            // Ctrl and plain-click cases.
            if (mods.HasFlag(Keys.Shift) && _ptAnchor >= 0)
            {
                _ptSel.Clear();
                for (int k = Math.Min(_ptAnchor, idx); k <= Math.Max(_ptAnchor, idx); k++) _ptSel.Add(k);
            }
            else if (mods.HasFlag(Keys.Control))
            {
                // Ctrl toggles one row and moves the anchor there, so the next Shift-click ranges
                // from it.
                if (!_ptSel.Remove(idx)) _ptSel.Add(idx);
                _ptAnchor = idx;
            }
            else
            {
                _ptAnchor = idx;
                _ptSel.Clear();
                _ptSel.Add(idx);
            }
            // The table is about to be rebuilt under the cursor, so a stale hover index is dropped
            // first.
            _ptHover = -1;
            UpdateProbeList();
            RefreshProbeHot();
        }

        private void ClearPointSelection()
        {
            if (_ptSel.Count == 0) return;
            _ptSel.Clear();
            UpdateProbeList();
            RefreshProbeHot();
        }

        // Status strip under the table: with two points selected, their
        // plan distance, rise and average slope; the viewport links them.
        private void UpdatePointSummary()
        {
            // Comparing needs exactly two selected points. The prompt text appears only when at
            // least two probes exist, and the viewport link is removed.
            if (_ptSel.Count != 2)
            {
                _ptSummary.Text = _probes.Count >= 2 ? "Select two points to compare them." : "";
                _probeDraw.Link = null;
                return;
            }
            // Sorting by index makes the direction fixed: the rise is always measured from the
            // lower-numbered point to the higher.
            var idx = _ptSel.OrderBy(i => i).ToList();
            var a = _probes[idx[0]]; var b = _probes[idx[1]];
            // Worked case: a at (0,0,0) and b at (3,4,1) give a plan distance of 5, a rise of +1,
            // and atan2(1, 5) ≈ 11.3° (20%) average slope. The plan distance is floored at 1e-9 so
            // stacked points don't divide by zero.
            double plan = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            double rise = b.Z - a.Z;
            string planS = FormatZ(plan);
            string riseS = (rise >= 0 ? "+" : "-") + FormatZ(Math.Abs(rise));
            _ptSummary.Text = $"P{idx[0] + 1} to P{idx[1] + 1}:  {planS} apart,  {riseS},  "
                + $"{FormatSlope(Math.Atan2(Math.Abs(rise), Math.Max(plan, 1e-9)))} average slope";
            _probeDraw.Link = (a, b, planS);
        }

        // Redraws only when the hot set actually changed (cheap enough for
        // per-hover).
        void RefreshProbeHot()
        {
            UpdatePointSummary();
            var hot = new HashSet<int>(_ptSel);
            // The hot set is the selection plus the hovered row, if any.
            if (_ptHover >= 0) hot.Add(_ptHover);
            // Hover events arrive often, so the viewport is redrawn only when the set really
            // differs.
            if (_probeDraw.Hot.SetEquals(hot)) return;
            _probeDraw.Hot = hot;
            _doc.Views.Redraw();
        }

        // Drops the given indices from both the point list and the set of
        // eye-hidden indices, shifting the latter down to stay on the same
        // points. `descending` must be in descending order.
        void RemoveProbes(List<int> descending)
        {
            // Removing from the highest index down keeps the lower indices valid while the list
            // shrinks.
            foreach (int i in descending) _probes.RemoveAt(i);
            var removed = descending.OrderBy(i => i).ToList();
            // Hidden indices are remapped: removed ones are dropped, and the rest move down by the
            // number of removed indices below them. Removing {1,3} from hidden {0,2,4} leaves
            // {0,1,2}.
            var shifted = _ptHidden.Where(h => !removed.Contains(h)).Select(h => h - removed.Count(r => r < h)).ToList();
            _ptHidden.Clear(); foreach (int h in shifted) _ptHidden.Add(h);
        }

        void DeletePoints(IEnumerable<int> indices)
        {
            // Out-of-range and duplicate indices are discarded, and the rest are sorted high to
            // low as RemoveProbes requires.
            var desc = indices.Where(i => i >= 0 && i < _probes.Count).Distinct().OrderByDescending(i => i).ToList();
            if (desc.Count == 0) return;
            RemoveProbes(desc);
            // Indices no longer point at the same probes after a removal, so the selection, the
            // anchor and the hover are reset rather than shifted.
            _ptSel.Clear(); _ptAnchor = -1; _ptHover = -1;
            Recompute();
        }

        // Adds the target's lowest and highest points as probes, skipping
        // any that already sit within a small tolerance of an existing one.
        void AddHighLowPoints()
        {
            // Needs a computed analysis mesh and a successful extreme search. Otherwise it only
            // prints a message.
            if (_analysisMesh is null || !ZElevationEngine.FindExtremes(_analysisMesh, out var lo, out var hi))
            {
                RhinoApp.WriteLine("zAnalyzeTerrain: nothing to measure yet.");
                return;
            }
            var bb = _analysisMesh.GetBoundingBox(accurate: true);
            // The duplicate tolerance is 0.1% of the mesh's diagonal, floored at 1e-6. A 500-unit
            // diagonal gives 0.5.
            double tol = Math.Max(bb.Diagonal.Length * 1e-3, 1e-6);
            int added = 0;
            // High comes before low. Because the check also sees a high point added a moment
            // earlier, a low point that coincides with it is skipped on flat ground.
            foreach (var pt in new[] { hi, lo })
            {
                if (_probes.Any(q => q.DistanceTo(pt) < tol)) continue;
                _probes.Add(pt); added++;
            }
            // When both points are already present, the method returns without a Recompute.
            if (added == 0)
            {
                RhinoApp.WriteLine("zAnalyzeTerrain: the high and low points are already in the list.");
                return;
            }
            Recompute();
        }

        // Zooms the viewport to frame the given point(s), padded by half the
        // region's diagonal so close points still read as zoomed in.
        void ZoomToPoints(IEnumerable<int> indices)
        {
            // Invalid indices are dropped. With no points or no active view it does nothing.
            var pts = indices.Where(i => i >= 0 && i < _probes.Count).Select(i => _probes[i]).ToList();
            var view = _doc.Views.ActiveView;
            if (pts.Count == 0 || view is null) return;
            var bb = new BoundingBox(pts);
            // Never less than 10 feet's worth of model units.
            double pad = Math.Max(bb.Diagonal.Length * 0.5, 10 * RhinoMath.UnitScale(UnitSystem.Feet, _doc.ModelUnitSystem));
            bb.Inflate(pad);
            view.ActiveViewport.ZoomBoundingBox(bb);
            _doc.Views.Redraw();
        }

        // Right-click menu on a row. A row outside the selection becomes the
        // selection first; the commands act on the whole selection.
        void ShowPointMenu(int idx)
        {
            // Right-clicking an unselected row replaces the selection first, so the commands never
            // act on rows the user did not click.
            if (!_ptSel.Contains(idx)) { _ptSel.Clear(); _ptSel.Add(idx); _ptAnchor = idx; UpdateProbeList(); RefreshProbeHot(); }

            // Every command is deferred with AsyncInvoke so it runs after the popup has closed.
            new ZTextMenuPopup(new List<(string, Action, Action<Graphics, RectangleF, Color>)>
            {
                ("Delete", () => Application.Instance.AsyncInvoke(() => DeletePoints(SortedSelection())), ZIcons.DrawTrash),
                ZTextMenuPopup.Separator,
                ("Zoom to Point", () => Application.Instance.AsyncInvoke(() => ZoomToPoints(SortedSelection())), ZIcons.DrawSelectZoom),
                ZTextMenuPopup.Separator,
                ("Select All", () => Application.Instance.AsyncInvoke(() => { _ptSel.Clear(); for (int i = 0; i < _probes.Count; i++) _ptSel.Add(i); UpdateProbeList(); RefreshProbeHot(); }), ZIcons.DrawSelect),
                ("Invert Selection", () => Application.Instance.AsyncInvoke(() => { var inv = Enumerable.Range(0, _probes.Count).Where(i => !_ptSel.Contains(i)).ToList(); _ptSel.Clear(); foreach (var i in inv) _ptSel.Add(i); UpdateProbeList(); RefreshProbeHot(); }), null),
                ZTextMenuPopup.Separator,
                ("Clear All", () => Application.Instance.AsyncInvoke(() => {
                    // The count in the prompt is read when the command runs. Any answer other than
                    // Yes leaves the list untouched.
                    if (MessageBox.Show(this, $"Remove all {_probes.Count} point{(_probes.Count == 1 ? "" : "s")} from the list?", "Analyze Terrain", MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default) != DialogResult.Yes) return;
                    DeletePoints(Enumerable.Range(0, _probes.Count));
                }), null),
            }, Mouse.Position).Show();
        }

        /// <summary>
        /// Selection indices ascending, as the menu commands pass them on.
        /// </summary>
        List<int> SortedSelection() => _ptSel.OrderBy(i => i).ToList();

        // ---------------- Bake ----------------

        // Tool layer with a visible sub-layer for the given metric.
        int ToolLayer(string sub)
        {
            // Ensures the tool's parent layer and a sub-layer named after the metric, e.g.
            // Elevation.
            int parent = ZLayers.EnsureToolLayer(_doc, Key, null, false);
            int child = ZLayers.EnsureSubLayer(_doc, parent, sub, System.Drawing.Color.FromArgb(128, 0, 0));
            // A hidden parent or child layer would hide the baked objects, so both are switched on
            // and saved back with Modify.
            foreach (int li in new[] { parent, child })
            {
                Layer layer = _doc.Layers[li];
                if (!layer.IsVisible)
                {
                    layer.IsVisible = true;
                    _doc.Layers.Modify(layer, li, true);
                }
            }
            return child;
        }

        /// <summary>
        /// Baking needs a computed analysis mesh and at least one target.
        /// </summary>
        void Bake()
        {
            if (_analysisMesh is null || _geos.Count == 0)
            {
                RhinoApp.WriteLine("zAnalyzeTerrain: nothing to bake.");
                return;
            }
            var ids = new List<Guid>();
            // Everything below is one undo step. The finally block closes the record even if a
            // bake step throws.
            uint undo = _doc.BeginUndoRecord("zAnalyzeTerrain " + Metric);
            try
            {
                int layer = ToolLayer(Metric.ToString());
                switch (Metric)
                {
                    // Each metric bakes its own cached paint. A metric whose paint has not been
                    // computed yet bakes no mesh, but its probes still bake.
                    case TerrainMetric.Elevation: BakeMesh(_elevPaint, layer, ids); break;
                    case TerrainMetric.Slope:     BakeMesh(_slopePaint, layer, ids); break;
                    case TerrainMetric.Aspect:    BakeMesh(_aspectPaint, layer, ids); break;
                    default:                      BakeContours(layer, ids); break;
                }
                BakeProbes(layer, ids);
                // Grouping comes last so every id collected by the steps above is included.
                GroupAll(ids);
            }
            finally
            {
                _doc.EndUndoRecord(undo);
            }
            _doc.Views.Redraw();
            RhinoApp.WriteLine($"zAnalyzeTerrain: baked {ids.Count} object(s) on layer {Key}::{Metric}.");
        }

        void BakeMesh(PaintEntry? pe, int layer, List<Guid> ids)
        {
            // A missing paint entry means nothing to bake for this metric.
            if (pe == null) return;
            var attrs = new ObjectAttributes { LayerIndex = layer, ColorSource = ObjectColorSource.ColorFromObject };
            // A duplicate is added so the cached mesh stays with the cache and can be baked again.
            // A failed add returns Guid.Empty and is not recorded.
            var id = _doc.Objects.AddMesh(pe.Colored!.DuplicateMesh(), attrs);
            if (id != Guid.Empty) ids.Add(id);
        }

        void BakeContours(int layer, List<Guid> ids)
        {
            if (_levels == null) return;
            int bold = (int)_boldEvery.Value;
            double range = Math.Max(1e-9, _zmax - _zmin);
            double zero = _zeroAt.Value;
            int textH = Math.Max(4, (int)_textSize.Value);
            var thick = new List<(Guid, System.Drawing.Color)>();
            foreach (var level in _levels)
            {
                var col = ZElevationEngine.Sample(_stops, (level.Z - _zmin) / range);
                // The same bold rule as the viewport: a bold count of 0 makes no level bold.
                bool isBold = bold > 0 && level.K % bold == 0;
                var attrs = new ObjectAttributes
                {
                    LayerIndex = layer,
                    ColorSource = ObjectColorSource.ColorFromObject,
                    ObjectColor = col,
                    PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject,
                    PlotWeight = isBold ? 10 : 0,
                };
                foreach (var crv in level.Curves)
                {
                    var id = _doc.Objects.AddCurve(crv, attrs);
                    if (id == Guid.Empty) continue;
                    ids.Add(id);
                    if (isBold) thick.Add((id, col));
                }
                if (isBold)
                {
                    var dotAttrs = new ObjectAttributes { LayerIndex = layer, ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = col };
                    string text = FormatZ(level.Z - zero);
                    foreach (var pt in ZTerrainEngine.LabelPoints(level, 10))
                        ids.Add(_doc.Objects.AddTextDot(new TextDot(text, pt) { FontHeight = textH }, dotAttrs));
                }
            }
            // Only the ids of bold curves, with their colors, are handed on.
            TerrainPersistentThick.Add(_doc, thick);
        }

        // Each probe bakes as a point, a leader up to its label when the
        // label height is above tolerance, and a text dot.
        void BakeProbes(int layer, List<Guid> ids)
        {
            // Probes bake in the same layer as the metric result, whatever the metric.
            if (_probes.Count == 0) return;
            double lift = _labelHeight.Value;
            int textH = Math.Max(4, (int)_textSize.Value);
            var attrs = new ObjectAttributes { LayerIndex = layer, ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = ZTokens.GuideColor };
            for (int i = 0; i < _probes.Count; i++)
            {
                var p = _probes[i];
                var info = InfoOf(p);
                var pid = _doc.Objects.AddPoint(p, attrs);
                if (pid != Guid.Empty) ids.Add(pid);
                var at = lift > Tol ? new Point3d(p.X, p.Y, p.Z + lift) : p;
                // The leader runs from the raised label down to the probe and exists only when the
                // lift exceeds the tolerance, the same rule the viewport labels use.
                if (lift > Tol) ids.Add(_doc.Objects.AddCurve(new LineCurve(at, p), attrs));
                var dotAttrs = new ObjectAttributes { LayerIndex = layer, ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = ProbeColor(info) };
                // The dot uses the same text and color as the viewport label, with the height
                // floored at 4.
                ids.Add(_doc.Objects.AddTextDot(new TextDot("P" + (i + 1) + " " + ProbeText(info), at) { FontHeight = textH }, dotAttrs));
            }
        }

        void GroupAll(List<Guid> ids)
        {
            // Drops failed adds and ids that no longer resolve, so the group only ever references
            // live objects.
            var live = ids.Where(id => id != Guid.Empty && _doc.Objects.FindId(id) != null).ToList();
            if (live.Count == 0) return;
            // The name carries the metric and a time-of-day stamp so repeated bakes give distinct
            // names. A negative index means the group was not created, and nothing is grouped.
            int group = _doc.Groups.Add($"zAnalyzeTerrain {Metric} {DateTime.Now:HHmmss}");
            if (group < 0) return;
            foreach (var id in live)
            {
                var obj = _doc.Objects.FindId(id);
                if (obj == null) continue;
                // Attributes are changed on a duplicate and written back through ModifyAttributes.
                var attrs = obj.Attributes.Duplicate();
                attrs.AddToGroup(group);
                _doc.Objects.ModifyAttributes(obj, attrs, true);
            }
        }

        // ---------------- Export ----------------

        void ExportPng()
        {
            // Needs an active view; the user is never asked for a path without one.
            var view = _doc.Views.ActiveView;
            if (view is null) return;
            using var dlg = new SaveFileDialog
            {
                Title = "Export Terrain Analysis Image",
                FileName = "Terrain_" + Metric,
            };
            dlg.Filters.Add(new FileFilter("PNG Image", "*.png"));
            if (dlg.ShowDialog(this) != DialogResult.Ok) return;
            string path = dlg.FileName;
            // The extension is added if the user typed a name without it.
            if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) path += ".png";

            var vp = view.ActiveViewport.Size;
            // The size index is clamped so a stray selection still picks a valid entry.
            int px = ImageSizes[Math.Clamp(_ddImageSize.SelectedIndex, 0, ImageSizes.Length - 1)].Item2;
            // A size of 0 means twice the viewport. Otherwise the width is fixed and the height
            // keeps the viewport's shape: a 1200×800 viewport at 1600 px gives 1600×1067. The
            // height is at least 1, and the width divisor is floored at 1.
            var size = px == 0
                ? new System.Drawing.Size(vp.Width * 2, vp.Height * 2)
                : new System.Drawing.Size(px, Math.Max(1, (int)Math.Round((double)px * vp.Height / Math.Max(1, vp.Width))));

            // Redraws and waits so the analysis conduits are painted into the view before it is
            // captured.
            _doc.Views.Redraw();
            RhinoApp.Wait();
            using var bmp = view.CaptureToBitmap(size, true, false, true);
            // A failed capture writes no file.
            if (bmp == null) return;
            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
    }
}
