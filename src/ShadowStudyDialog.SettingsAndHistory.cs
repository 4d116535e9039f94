/*
 * Persists and restores a shadow-study form's state across three stores: a document string lists
 * the boundary targets, each computation is kept as a history record that serializes to one
 * pipe-delimited line, and plug-in settings hold the form's options. LoadSettings fills the
 * controls from settings or factory defaults and decides whether location comes from the file's
 * earth anchor point or a manual entry; SaveSettings writes the same keys back. Restoring a
 * history entry copies its parameters into the controls and its result onto the target, then
 * rebuilds the list and preview. The remaining handlers pass control changes to the heatmap
 * conduit, HUDs and preview, and the closing handler unhooks Rhino events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    public partial class ShadowStudyDialog : Eto.Forms.Form
    {
        /// <summary>
        /// Immutable record of one computation: its inputs (date, hour range, frequency index, grid
        /// density, minimum sun hours), its results (average shadow hours and percentage meeting
        /// the threshold) and the time it was recorded.
        /// </summary>
        public readonly struct ComputeHistoryEntry
        {
            public readonly DateTime Date;
            public readonly double HourLo, HourHi;
            public readonly int FrequencyIndex;
            public readonly double GridDensity;
            public readonly double MinSunHours;
            public readonly double AvgShadowHours;
            public readonly double MeetsThresholdPct;
            /// <summary>
            /// Recording time. The public constructor always stamps DateTime.Now, so a time read
            /// back from storage has to be applied through the private copy constructor via
            /// WithWhen.
            /// </summary>
            public readonly DateTime When;

            public ComputeHistoryEntry(DateTime date,
                double hourLo, double hourHi, int frequencyIndex,
                double gridDensity, double minSunHours,
                double avgShadowHours, double meetsThresholdPct)
            {
                Date = date; HourLo = hourLo; HourHi = hourHi;
                FrequencyIndex = frequencyIndex;
                GridDensity = gridDensity; MinSunHours = minSunHours;
                AvgShadowHours = avgShadowHours; MeetsThresholdPct = meetsThresholdPct;
                When = DateTime.Now;
            }

            /// <summary>
            /// Example under an English culture: When 14:05, AvgShadowHours 3.24, MeetsThresholdPct
            /// 82.4, Date June 21 and hours 8 to 18 give "14:05  3.2h avg / 82%  ·  Jun 21
            /// 8.0-18.0h". It uses the current culture, so month names follow the user's locale.
            /// </summary>
            public string Summary =>
                $"{When:HH:mm}  {AvgShadowHours:F1}h avg / {MeetsThresholdPct:F0}%  ·  {Date:MMM d} {HourLo:F1}-{HourHi:F1}h";

            /// <summary>
            /// Invariant culture for every persisted number and date, so a line written under a
            /// decimal-comma locale still parses back under any other locale.
            /// </summary>
            private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

            /// <summary>
            /// Copies every field from copy except When, which takes the given value.
            /// </summary>
            private ComputeHistoryEntry(ComputeHistoryEntry copy, DateTime when)
            {
                Date = copy.Date; HourLo = copy.HourLo; HourHi = copy.HourHi;
                FrequencyIndex = copy.FrequencyIndex;
                GridDensity = copy.GridDensity; MinSunHours = copy.MinSunHours;
                AvgShadowHours = copy.AvgShadowHours; MeetsThresholdPct = copy.MeetsThresholdPct;
                When = when;
            }

            /// <summary>
            /// Writes nine fields in a fixed order that matches indices 0 to 8 in FromPersistLine.
            /// Dates use the round-trip "o" format, which keeps their Kind. Adding, removing or
            /// reordering fields makes existing stored lines unreadable, because the parser demands
            /// exactly nine parts.
            /// </summary>
            public string ToPersistLine() => string.Join("|",
                Date.ToString("o", Inv),
                HourLo.ToString(Inv), HourHi.ToString(Inv),
                FrequencyIndex.ToString(Inv),
                GridDensity.ToString(Inv), MinSunHours.ToString(Inv),
                AvgShadowHours.ToString(Inv), MeetsThresholdPct.ToString(Inv),
                When.ToString("o", Inv));

            /// <summary>
            /// Returns null instead of throwing. Any line without exactly nine '|' parts is
            /// rejected, for example an eight-field line, and so is any field that fails to parse,
            /// which the catch absorbs. Callers must skip null results.
            /// </summary>
            public static ComputeHistoryEntry? FromPersistLine(string line)
            {
                var p = line.Split('|');
                if (p.Length != 9) return null;
                try
                {
                    return new ComputeHistoryEntry(
                        DateTime.Parse(p[0], Inv, DateTimeStyles.RoundtripKind),
                        double.Parse(p[1], Inv), double.Parse(p[2], Inv),
                        int.Parse(p[3], Inv), double.Parse(p[4], Inv),
                        double.Parse(p[5], Inv), double.Parse(p[6], Inv),
                        double.Parse(p[7], Inv))
                        .WithWhen(DateTime.Parse(p[8], Inv, DateTimeStyles.RoundtripKind));
                }
                catch { return null; }
            }

            /// <summary>
            /// Used only by the parser, to replace the fresh DateTime.Now stamp with the stored
            /// recording time.
            /// </summary>
            private ComputeHistoryEntry WithWhen(DateTime when) => new ComputeHistoryEntry(this, when);
        }

        /// <summary>
        /// Rebuilds the target list from a document string of comma-separated "guid|name" entries.
        /// Entries with a bad GUID or the wrong part count are skipped. Entries are also skipped
        /// when the object is gone or is not a valid, closed, planar curve, so restoring never
        /// throws on a changed document.
        /// </summary>
        private void RestoreBoundarySession()
        {
            var raw = _doc.Strings.GetValue(SessionDictSection, SessionTargetsKey);
            if (string.IsNullOrEmpty(raw)) return;
            foreach (var line in raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split('|');
                if (parts.Length != 2 || !Guid.TryParse(parts[0], out var g)) continue;
                var obj = _doc.Objects.FindId(g);
                if (obj?.Geometry is not Curve c || !c.IsValid || !c.IsClosed || !c.IsPlanar()) continue;
                // The target gets its own duplicate of the curve, the object's id, an index equal
                // to the current count and the current global density, so restored targets start
                // on the shared density value.
                var t = new ShadowTarget(c.DuplicateCurve(), g, _targets.Count)
                {
                    GridDensity = _globalDensity.Value
                };
                // The name is stored in percent-escaped form and unescaped here; an empty result
                // keeps the target's default name.
                var customName = Uri.UnescapeDataString(parts[1]);
                if (!string.IsNullOrEmpty(customName)) t.CustomName = customName;
                LoadHistoryFromDoc(t);   // restores per-target live-state (avg etc.) — grid stays dirty
                _targets.Add(t);
            }
            // The first restored target becomes selected. If nothing was restored, the existing
            // selection is left alone.
            if (_targets.Count > 0) _selectedTarget = _targets[0];
        }

        /// <summary>
        /// Puts a past computation back on screen: its date, hours, frequency and minimum sun hours
        /// go into the form controls, its density and verdict go onto the target, and the target
        /// becomes selected before the list and preview rebuild.
        /// </summary>
        private void RestoreHistoryEntry(ShadowTarget target, ComputeHistoryEntry e)
        {
            _date.Value = e.Date;
            _hourRange.SetRange(e.HourLo, e.HourHi, false);
            // Clamped so an out-of-range stored index maps to the nearest valid item, for example
            // 7 becomes 3 with four frequency items.
            _frequency.SelectedIndex = Math.Clamp(e.FrequencyIndex, 0, FrequencyItems.Length - 1);
            // Density is written to the target itself, not to the global density control, so other
            // targets keep their own values.
            target.GridDensity = e.GridDensity;
            _minSunHours.Value = e.MinSunHours;
            // Restore the SELECTED row's own verdict fields — the HUD/gauge query
            // these properties (no conduit swap, no nav-arrow shift: viewing a past
            // computation never destroys the next one).
            target.ResultAvgShadowHours = e.AvgShadowHours;
            target.ResultMeetsThresholdPct = e.MeetsThresholdPct;
            _selectedTarget = target;
            RebuildTargetList();
            UpdatePreview();
        }

        /// <summary>
        /// Shows a modal dialog listing the target's history. Clicking a row restores that entry
        /// and closes the dialog; Clear History empties and persists the list.
        /// </summary>
        private void ShowHistoryDialog(ShadowTarget target)
        {
            var dialog = new Dialog
            {
                Title = target.Name + " - History",
                Padding = new Padding(12),
                Resizable = false,
            };
            System.Drawing.Color c = ZTokens.Ink;
            // Converts the System.Drawing colour to an Eto colour from its 0-255 channels, with
            // alpha forced to 255 so text is fully opaque.
            var inkColor = Color.FromArgb(c.R, c.G, c.B, 255);   // 0-255 ints
            var list = new StackLayout { Spacing = 6, HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Center };
            list.Width = 320;

            // Clears and refills the list from target.History, so the same function serves first
            // build, the refresh after clearing and the refresh on Shown.
            void Rebuild()
            {
                list.Items.Clear();
                list.Items.Add(new StackLayoutItem(Line("Click a row to restore its parameters and result.",
                    color: ZTokens.HintColor, font: ZTokens.HintFont)));
                if (target.History.Count == 0)
                {
                    list.Items.Add(new StackLayoutItem(Line("No computations yet — click Calculate to record one.",
                        color: ZTokens.HintColor, font: ZTokens.HintFont)));
                    return;
                }
                foreach (var past in target.History)
                {
                    // A local copy gives each row's click handler its own entry to restore.
                    var entry = past;
                    var lbl = new Label { Text = entry.Summary, TextColor = inkColor, Font = ZTokens.BodyFont, Cursor = Cursors.Pointer, Wrap = WrapMode.Word };
                    lbl.Width = 320;
                    // A click restores the entry and closes the dialog. It does not remove the
                    // entry from history.
                    lbl.MouseDown += (_, _) =>
                    {
                        RestoreHistoryEntry(target, entry);
                        dialog.Close();
                    };
                    list.Items.Add(new StackLayoutItem(lbl));
                }
            }
            Rebuild();

            var clearBtn = ZDialog.Btn("Clear History");
            // Empties the history in memory, saves the empty state to the document, then refreshes
            // both this dialog and the main target list so they stay in step.
            clearBtn.Click += (_, _) =>
            {
                target.History.Clear();
                SaveHistoryToDoc(target);
                Rebuild();
                RebuildTargetList();
            };
            var closeBtn = ZDialog.Btn("Close");
            closeBtn.Click += (_, _) => dialog.Close();
            dialog.DefaultButton = closeBtn;
            dialog.AbortButton = closeBtn;
            dialog.Content = ZDialog.ModalLayout(
                new Control[] { new Label { Text = "Click a row to restore its parameters and result.",
                    TextColor = ZTokens.HintColor, Font = ZTokens.HintFont, Wrap = WrapMode.Word, Width = 320 },
                list, ZDialog.ButtonRow(clearBtn, closeBtn) });
            ZTheme.Apply(dialog);   // dark form chrome + Darcula controls
            // Sizing and centring wait for Shown, once the layout has real sizes. Example: a form
            // at (100,100) sized 800x600 with a 344x300 dialog puts the dialog at (328,250).
            dialog.Shown += (_, _) =>
            {
                Rebuild();
                ZDialog.SizeToContent(dialog);
                dialog.Location = this.Location + new Size((this.Width - dialog.Width) / 2,
                                                            (this.Height - dialog.Height) / 2);
            };
            ZDialog.AttachTestShot(dialog, "history_shadow");
            dialog.ShowModal(this);
        }

        // One wrapped text line of the history list.
        private static Label Line(string text, Color color, Eto.Drawing.Font font) =>
            new Label { Text = text, TextColor = color, Font = font, Wrap = WrapMode.Word, Width = 320 };

        /// <summary>
        /// Parses "pos,RRGGBB" stops separated by ';'. A segment is skipped when it has the wrong
        /// part count, an unparsable position or non-hex colour text, where Convert throws and the
        /// catch absorbs it. "0,FF0000;0.5,00FF00;bad" gives two stops, and empty input gives an
        /// empty list. Colours come out opaque.
        /// </summary>
        private static List<ZElevationEngine.Stop> ParseGradient(string grad)
        {
            var stops = new List<ZElevationEngine.Stop>();
            foreach (var segment in grad.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = segment.Split(',');
                if (pair.Length != 2 || !double.TryParse(pair[0],
                    System.Globalization.CultureInfo.InvariantCulture, out double pos)) continue;
                try
                {
                    // The hex value is split by shifts: 0x00FF00 gives R 0, G 255, B 0.
                    int v = Convert.ToInt32(pair[1], 16);
                    stops.Add(new ZElevationEngine.Stop(pos,
                        System.Drawing.Color.FromArgb((v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF)));
                }
                catch { }
            }
            return stops;
        }

        /// <summary>
        /// Inverse of ParseGradient: invariant position, then two upper-case hex digits per
        /// channel, with alpha dropped. A stop at 0.5 with R 255, G 128, B 0 becomes "0.5,FF8000".
        /// </summary>
        private static string SerializeGradient(IEnumerable<ZElevationEngine.Stop> stops) =>
            string.Join(";", stops.Select(st => $"{st.Pos.ToString(System.Globalization.CultureInfo.InvariantCulture)}," +
                $"{st.Col.R:X2}{st.Col.G:X2}{st.Col.B:X2}"));

        /// <summary>
        /// Fills every control either from plug-in settings, with clamps and fallbacks, or from
        /// hard-coded factory values when defaultsOnly is set. Location is settled by comparing the
        /// file's save time with the last manual location edit.
        /// </summary>
        private void LoadSettings(bool defaultsOnly = false)
        {
            // defaultsOnly: used by "Default Settings" button — apply factory defaults without
            // touching the user's saved settings (so other settings are not permanently overridden).
            var s = BrabeVikPlugIn.Instance.Settings;
            double from = defaultsOnly ? 8.0 : s.GetDouble("zAnalyzeShadow_from", 8.0);
            double to = defaultsOnly ? 18.0 : s.GetDouble("zAnalyzeShadow_to", 18.0);
            _hourRange.SetRange(from, to, false);
            // The preview hour starts at the beginning of the loaded range.
            _previewHour.Value = from;
            // Stored indices are clamped to the item arrays, so a stale or corrupt setting cannot
            // select a missing item.
            _frequency.SelectedIndex = defaultsOnly ? 2 : Math.Clamp(s.GetInteger("zAnalyzeShadow_freq", 2), 0, FrequencyItems.Length - 1);
            _size.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger("zAnalyzeShadow_size", 0), 0, SizeItems.Length - 1);
            _dateMode.SelectedIndex = defaultsOnly ? 0 : Math.Clamp(s.GetInteger("zAnalyzeShadow_dateMode", 0), 0, 2);
            _yearlyHour.Value = defaultsOnly ? 9 : s.GetDouble("zAnalyzeShadow_yearlyHour", 9.0);
            // Set around the latitude and longitude writes so OnLocationChanged treats them as
            // programmatic and does not mark the location as manually edited.
            _loadingSettings = true;

            // Location defaults to the Rhino file's EarthAnchorPoint (set in Rhino's own
            // Location tab). Persisted custom coords still win — BUT only if the .3dm was
            // last saved strictly before the last manual edit; otherwise the anchor wins.
            var eapRead = _doc.EarthAnchorPoint;
            // An anchor point whose latitude and longitude are both exactly 0 counts as unset.
            bool eapValid = eapRead != null && (eapRead.EarthBasepointLatitude != 0
                                                || eapRead.EarthBasepointLongitude != 0);
            bool manual = !defaultsOnly
                && (_locationManuallySet
                    || s.GetBool("zAnalyzeShadow_locManual", false));   // survives dialog reopen
            if (defaultsOnly)
            {
                _locationManuallySet = false;    // defaults = file state, fresh session
                _locationManualEditUtc = default;
            }
            // Uses the in-memory edit time first. Otherwise, when the location is manual, it uses
            // the persisted round-trip timestamp. Failing both it uses default
            // (DateTime.MinValue), which any file time equals or exceeds, so the anchor point
            // wins.
            var manualEditUtc = _locationManualEditUtc != default
                ? _locationManualEditUtc
                : (manual && DateTime.TryParse(s.GetString("zAnalyzeShadow_locManualUtc", ""),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var parsedUtc)
                    ? parsedUtc : default);
            DateTime? docTimeUtc = null;
            if (!string.IsNullOrEmpty(_doc.Path) && File.Exists(_doc.Path))
                docTimeUtc = File.GetLastWriteTimeUtc(_doc.Path);
            // Example: with a manual edit at 11:00 UTC, a file last saved at 10:00 gives false, so
            // the stored coordinates load; a file saved at 12:00 gives true, so the anchor point
            // loads. A document that was never saved or has no file always gives true.
            bool fileNewerThanEdit = !manual || !docTimeUtc.HasValue || docTimeUtc.Value >= manualEditUtc;
            if (eapValid && fileNewerThanEdit)   // EAP, unless the file is strictly older than a manual edit
            {
                _latitude.Value = eapRead.EarthBasepointLatitude;
                _longitude.Value = eapRead.EarthBasepointLongitude;
            }
            else if (manual)
            {
                _latitude.Value = s.GetDouble("zAnalyzeShadow_lat", 0);
                _longitude.Value = s.GetDouble("zAnalyzeShadow_lon", 0);
            }
            else
            {
                _latitude.Value = defaultsOnly ? 0 : s.GetDouble("zAnalyzeShadow_lat", 0);
                _longitude.Value = defaultsOnly ? 0 : s.GetDouble("zAnalyzeShadow_lon", 0);
            }
            _loadingSettings = false;
            // The date is reset to today only for defaults or when no date is set, so a date
            // already picked survives a reload.
            if (defaultsOnly || !_date.Value.HasValue)
                _date.Value = DateTime.Today;
            _shadowSharpness.SelectedIndex = defaultsOnly ? 2 : Math.Clamp(
                s.GetInteger("zAnalyzeShadow_sharpness", 2), 0, SharpnessValues.Length - 1);
            _shadowIntensity.Value = defaultsOnly ? 65 : s.GetInteger("zAnalyzeShadow_shadowIntensity", 65);
            int defaultShadowColor = Colors.Black.ToArgb();
            // Shadow colour is stored as an ARGB integer and defaults to black.
            int shadowColor = defaultsOnly ? defaultShadowColor : s.GetInteger("zAnalyzeShadow_shadowColor", defaultShadowColor);
            _shadowColor.Value = Color.FromArgb(shadowColor);
            _customW.Value = defaultsOnly ? 1920 : s.GetInteger("zAnalyzeShadow_customW", 1920);
            _customH.Value = defaultsOnly ? 1080 : s.GetInteger("zAnalyzeShadow_customH", 1080);
            // With defaultsOnly the || short-circuits to true without reading settings; otherwise
            // the stored value is used, defaulting to true.
            _chkNorthArrow.Checked = defaultsOnly || s.GetBool("zAnalyzeShadow_northArrow", true);
            _chkDateLabel.Checked = defaultsOnly || s.GetBool("zAnalyzeShadow_dateLabel", true);
            _chkGradient.Checked = defaultsOnly || s.GetBool("zAnalyzeShadow_gradient", true);
            _gifDelayMs.Value = defaultsOnly ? 200 : s.GetInteger("zAnalyzeShadow_gifDelay", 200);
            _minSunHours.Value = defaultsOnly ? 3.0 : s.GetDouble("zAnalyzeShadow_minSunHours", 3.0);

            // Display toggles (session-only bake state; persisted for sticky UX). Default ON.
            // Blur Gradient defaults OFF — the crisp per-cell gradient is the reference look.
            _chkShowGrid.Checked = defaultsOnly ? true : s.GetBool("zAnalyzeShadow_showGrid", true);
            _chkShowMapResult.Checked = defaultsOnly ? true : s.GetBool("zAnalyzeShadow_showMapResult", true);
            _chkBlurGradient.Checked = defaultsOnly ? false : s.GetBool("zAnalyzeShadow_blurGradient", false);
            // Highlight Map defaults OFF.
            _chkHighlightPassing.Checked = defaultsOnly ? false : s.GetBool("zAnalyzeShadow_highlightPassing", false);
            // Verdict Gauge defaults ON (the HUD is its companion default).
            _chkShowVerdictGauge.Checked = defaultsOnly ? true : s.GetBool("zAnalyzeShadow_showVerdictGauge", true);
            // Judging threshold (default 80%).
            _avgShadowPassPct.Value = defaultsOnly ? 80 : s.GetInteger("zAnalyzeShadow_avgShadowPassPct", 80);
            // Editable gradient stops (persisted as "pos,RRGGBB;" stops).
            var stops = ParseGradient(defaultsOnly ? DefaultGradient
                : s.GetString("zAnalyzeShadow_gradientStops", DefaultGradient));
            // Falls back to the default gradient when the stored string yields no stops, so the
            // stop list is never left empty.
            if (stops.Count == 0) stops = ParseGradient(DefaultGradient);
            _stops.Clear(); _stops.AddRange(stops);
            // The gradient bar may still be null here, so it is repainted only when it exists.
            _gradientBar?.Invalidate();
        }

        /// <summary>
        /// Writes back the same keys LoadSettings reads. Numeric control values are cast to int,
        /// which drops any fraction. The manual-edit timestamp is written only when one is set, so
        /// otherwise the previously stored timestamp stays.
        /// </summary>
        private void SaveSettings()
        {
            var s = BrabeVikPlugIn.Instance.Settings;
            s.SetDouble("zAnalyzeShadow_from", _hourRange.LoValue);
            s.SetDouble("zAnalyzeShadow_to", _hourRange.HiValue);
            s.SetInteger("zAnalyzeShadow_freq", _frequency.SelectedIndex);
            s.SetInteger("zAnalyzeShadow_size", _size.SelectedIndex);
            s.SetDouble("zAnalyzeShadow_lat", _latitude.Value);
            s.SetDouble("zAnalyzeShadow_lon", _longitude.Value);
            s.SetBool("zAnalyzeShadow_locManual", _locationManuallySet);
            if (_locationManualEditUtc != default)
                s.SetString("zAnalyzeShadow_locManualUtc",
                    _locationManualEditUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
            s.SetInteger("zAnalyzeShadow_sharpness", _shadowSharpness.SelectedIndex);
            s.SetInteger("zAnalyzeShadow_shadowIntensity", (int)_shadowIntensity.Value);
            s.SetInteger("zAnalyzeShadow_shadowColor", _shadowColor.Value.ToArgb());
            s.SetInteger("zAnalyzeShadow_customW", (int)_customW.Value);
            s.SetInteger("zAnalyzeShadow_customH", (int)_customH.Value);
            s.SetBool("zAnalyzeShadow_northArrow", _chkNorthArrow.Checked.GetValueOrDefault());
            s.SetBool("zAnalyzeShadow_dateLabel", _chkDateLabel.Checked.GetValueOrDefault());
            s.SetBool("zAnalyzeShadow_gradient", _chkGradient.Checked.GetValueOrDefault());
            s.SetInteger("zAnalyzeShadow_gifDelay", (int)_gifDelayMs.Value);
            s.SetInteger("zAnalyzeShadow_dateMode", _dateMode.SelectedIndex);
            s.SetDouble("zAnalyzeShadow_yearlyHour", _yearlyHour.Value);
            s.SetDouble("zAnalyzeShadow_minSunHours", _minSunHours.Value);
            s.SetBool("zAnalyzeShadow_showGrid", _chkShowGrid.Checked.GetValueOrDefault());
            s.SetBool("zAnalyzeShadow_showMapResult", _chkShowMapResult.Checked.GetValueOrDefault());
            s.SetBool("zAnalyzeShadow_blurGradient", _chkBlurGradient.Checked.GetValueOrDefault());
            s.SetBool("zAnalyzeShadow_highlightPassing", _chkHighlightPassing.Checked.GetValueOrDefault());
            s.SetBool("zAnalyzeShadow_showVerdictGauge", _chkShowVerdictGauge.Checked.GetValueOrDefault());
            s.SetInteger("zAnalyzeShadow_avgShadowPassPct", (int)_avgShadowPassPct.Value);
            s.SetString("zAnalyzeShadow_gradientStops", SerializeGradient(_stops));
        }

        /// <summary>
        /// Pairs an occluder mesh with its accurate bounding box, computed once at construction.
        /// </summary>
        internal readonly struct OccluderMesh
        {
            public readonly Mesh Mesh;
            public readonly BoundingBox BBox;

            public OccluderMesh(Mesh mesh)
            {
                Mesh = mesh;
                BBox = mesh.GetBoundingBox(true);
            }
        }

        /// <summary>
        /// Frequency choices as labels and sampling steps in hours. The selected index is what
        /// settings and history store, and default index 2 means one hour.
        /// </summary>
        private static readonly (string label, double hours)[] FrequencyItems =
        {
            ("Every 15 min", 0.25),
            ("Every 30 min", 0.50),
            ("Every hour",   1.0),
            ("Every 2 hours",2.0),
        };
        /// <summary>
        /// Export sizes. The Custom row carries 0x0 rather than a fixed size.
        /// </summary>
        private static readonly (string label, int w, int h)[] SizeItems =
        {
            ("Medium (1600x1200)", 1600, 1200),
            ("Large (2048x1536)", 2048, 1536),
            ("Custom", 0, 0),
        };
        /// <summary>
        /// Indexed by the sharpness selector; the default index 2 selects 16384.
        /// </summary>
        private static readonly int[] SharpnessValues = { 2048, 8192, 16384 };
        /// <summary>
        /// Matches two signed decimals separated by a comma or whitespace, such as "59.91, 10.75".
        /// A leading '+' or an exponent fails to match, and "59,91" matches as 59 and 91.
        /// </summary>
        private static readonly Regex LatLonPattern =
            new(@"^\s*(-?\d+(?:\.\d+)?)\s*[,\s]\s*(-?\d+(?:\.\d+)?)\s*$");

        /// <summary>
        /// Built from the conduit's default stops in the same text format SerializeGradient writes,
        /// so ParseGradient reads it back unchanged.
        /// </summary>
        private static readonly string DefaultGradient = string.Join(";",
            ShadowHeatmapConduit.DefaultStops.Select(st =>
                $"{st.Pos.ToString(System.Globalization.CultureInfo.InvariantCulture)}," +
                $"{st.Col.R:X2}{st.Col.G:X2}{st.Col.B:X2}"));

        /// <summary>
        /// Posts the refresh to the UI thread with AsyncInvoke, so the work runs after the document
        /// event returns.
        /// </summary>
        private void OnDocumentChanged(object? sender, EventArgs e)
        {
            Application.Instance.AsyncInvoke(() =>
            {
                EnableShadowDisplay();
                UpdatePreview();
            });
        }

        /// <summary>
        /// Unhooks the static Rhino and view events this form subscribed to. Static events keep the
        /// form referenced and would go on calling it after close. The coverage idle handler is
        /// removed only if its flag says it is hooked, and the flag is then reset.
        /// </summary>
        private void OnFormClosing(object? sender, EventArgs e)
        {
            Rhino.RhinoDoc.AddRhinoObject -= OnDocObjectsChanged;
            Rhino.RhinoDoc.DeleteRhinoObject -= OnDocObjectsChanged;
            Rhino.RhinoDoc.ReplaceRhinoObject -= OnDocObjectsReplaced;
            Rhino.RhinoApp.Idle -= OnEapIdleCheck;
            Rhino.RhinoApp.Idle -= OnImagePreviewIdleCheck;
            if (_coverageIdleHooked) { Rhino.RhinoApp.Idle -= OnCoverageIdle; _coverageIdleHooked = false; }
            RhinoView.Modified -= OnImagePreviewViewModified;
            _imagePreviewView?.Close();
            _imagePreviewView = null;
            RestoreOriginalState();
        }

        private void OnLatLonPaste(object? sender, EventArgs e) => PasteLatLon();
        /// <summary>
        /// Only the conduit is refreshed and the preview updated; nothing is written to the
        /// document.
        /// </summary>
        private void OnGradientChanged()
        {
            // Session-only shade override — no document write, no bake (the conduit recolors).
            _heatmapConduit.Refresh();
            UpdatePreview();
        }

        // Empty-canvas click clears the checkbox multi-selection.
        private void OnTargetGridMouseDown(object? sender, MouseEventArgs e)
        {
            // Only acts, and rebuilds the list, when something is multi-selected.
            if (_multiSel.Count > 0) { _multiSel.Clear(); RebuildTargetList(); }
        }

        // Global density: one number applied to all bounded targets (each target owns its grid).
        private void OnGlobalDensityChanged(object? sender, EventArgs e)
        {
            // Every target takes the global value and is invalidated, so each one's grid is
            // recomputed at the new density.
            foreach (var t in _targets)
            {
                t.GridDensity = _globalDensity.Value;
                InvalidateTarget(t);
            }
            RebuildTargetList();
            UpdatePreview();
        }

        private void OnShowGridChanged(object? sender, EventArgs e) { _heatmapConduit.ShowGridDivisions = _chkShowGrid.Checked.GetValueOrDefault(); _heatmapConduit.Refresh(); }
        private void OnShowMapResultChanged(object? sender, EventArgs e) { _heatmapConduit.ShowMapResult = _chkShowMapResult.Checked.GetValueOrDefault(); _heatmapConduit.Refresh(); }
        private void OnBlurGradientChanged(object? sender, EventArgs e) { _heatmapConduit.BlurGradient = _chkBlurGradient.Checked.GetValueOrDefault(); _heatmapConduit.Refresh(); }
        private void OnHighlightPassingChanged(object? sender, EventArgs e) { _heatmapConduit.HighlightPassing = _chkHighlightPassing.Checked.GetValueOrDefault(); _heatmapConduit.Refresh(); }
        private void OnMinSunHoursChanged(object? sender, EventArgs e)
        {
            // The threshold is always passed to the conduit, but the conduit repaints only when
            // passing cells are highlighted, since only that mode shows the value.
            _heatmapConduit.MinSunHours = _minSunHours.Value;
            if (_chkHighlightPassing.Checked.GetValueOrDefault()) _heatmapConduit.Refresh();
        }
        private void OnShowVerdictGaugeChanged(object? sender, EventArgs e) { _gaugeHud.Enabled = _chkShowVerdictGauge.Checked.GetValueOrDefault(); UpdatePreview(); }

        private void OnTargetSelectionChanged(object? sender, EventArgs e) { UpdatePreview(); }
        private void OnCalculateClicked(object? sender, EventArgs e) => Bake();

        private void OnCloseClicked(object? sender, EventArgs e) => this.Close();

        private void OnDefaultSettingsClicked(object? sender, EventArgs e)
        {
            // Loads factory values without overwriting saved settings, then pushes the new
            // checkbox states to the date HUD, gauge and gradient before refreshing.
            LoadSettings(defaultsOnly: true);
            SetHudEnabled(_chkDateLabel.Checked.GetValueOrDefault());
            _gaugeHud.Enabled = _chkShowVerdictGauge.Checked.GetValueOrDefault();
            SetGradientEnabled(_chkGradient.Checked.GetValueOrDefault());
            UpdatePreview();
        }

        private void OnSourceChanged(object? s, EventArgs e) => ZTheme.LockHorizontalResize(this);

        private void OnTimeRangeChanged(object? sender, EventArgs e) => UpdatePreview();
        private void OnPreviewHourChanged(object? sender, EventArgs e) => ClampPreviewHour(); // also repaints
        private void OnFrequencyChanged(object? sender, EventArgs e) => UpdatePreview();

        private void OnLocationChanged(object? sender, EventArgs e)
        {
            // A location change counts as a manual edit only outside LoadSettings, which raises
            // _loadingSettings during its own writes.
            if (!_loadingSettings) MarkLocationManuallyEdited();   // user edit vs programmatic
            UpdatePreview();
        }
        private void OnOccluderToggle(object? sender, EventArgs e)
        {
            UpdatePreview();
        }

        private void OnRenderSettingChanged(object? sender, EventArgs e)
        {
            EnableShadowDisplay();
            UpdatePreview();
        }

        private void OnShadowDisplayOptionChanged(object? sender, EventArgs e)
        {
            EnableShadowDisplay();
            UpdatePreview();
        }

        private void OnSharpnessChanged(object? sender, EventArgs e)
        {
            EnableShadowDisplay();
            UpdatePreview();
        }

        private void OnSizeChanged(object? sender, EventArgs e)
        {
            // The size mode changes the capture aspect, so after the row visibility and preview,
            // the image preview window is resized too.
            UpdateSizeRowVisibility();
            UpdatePreview();
            ResizeImagePreviewView();   // mode switch changes the capture aspect too
        }

        private void OnCustomSizeChanged(object? sender, EventArgs e)
        {
            UpdatePreview();
            ResizeImagePreviewView();   // Custom W/H values change the capture aspect
        }

        private void OnDateChanged(object? sender, EventArgs e) => UpdatePreview();
        private void OnContentToggle(object? sender, EventArgs e) { UpdatePreview(); ResizeImagePreviewView(); }
        private void OnDateLabelToggle(object? sender, EventArgs e)
        {
            SetHudEnabled(_chkDateLabel.Checked.GetValueOrDefault());
            UpdatePreview();
        }
        private void OnGradientToggle(object? sender, EventArgs e)
        {
            SetGradientEnabled(_chkGradient.Checked.GetValueOrDefault());
            UpdatePreview();
        }

        // Opens or closes the live screenshot preview window.
        private void OnImagePreviewToggle(object? sender, EventArgs e)
        {
            // The image preview window follows the checkbox: checked opens it, unchecked closes
            // it.
            if (_chkImagePreview.Checked.GetValueOrDefault()) OpenImagePreviewView();
            else CloseImagePreviewView();
        }

        private void OnDateModeChanged(object? sender, EventArgs e)
        {
            // Visibility of the date-mode rows is updated before the preview.
            UpdateDateModeRowVisibility();
            UpdatePreview();
        }

        private void OnYearlyHourChanged(object? sender, EventArgs e) => UpdatePreview();
    }
}
