/*
 * Shows a table of view-quality results for each sample face, plus an optional pooled row, in a
 * resizable form owned by the analysis dialog, and exports the same rows as CSV. RefreshTable and
 * ExportCsv each call the owner's CollectResults, so the table and the file reflect the owner's
 * state at the moment of the call. Each refresh rebuilds every row from scratch. The verdict label
 * also serves as the status line for export messages, which replace the pass/fail text until the
 * next refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Eto.Drawing;
using Eto.Forms;

namespace BrabeVik
{
    internal class ZViewResultsWindow : Form
    {
        private readonly ViewAnalysisDialog _owner;
        private readonly StackLayout _table;
        private readonly Label _verdict, _note;

        /// <summary>
        /// The pooled AreaPassPct is compared unrounded, so 74.6 fails even though Pct displays it
        /// as "75%".
        /// </summary>
        private const double TargetPct = 75;
        private const int WindowW = 740;
        /// <summary>
        /// Header and data rows share these pixel widths, so columns line up even though each row
        /// is its own horizontal StackLayout. The eight cells sum to 652, and with seven 6-pixel
        /// gaps to 694, which fits inside WindowW less the 12-pixel padding on each side (716).
        /// </summary>
        private const int NameW = 170, PointsW = 58, NumW = 60, ColW = 74, PassW = 96;

        public ZViewResultsWindow(ViewAnalysisDialog owner)
        {
            _owner = owner;
            Title = "Quality Results";
            Resizable = true;
            AutoSize = false;
            Padding = new Padding(12);
            ClientSize = new Size(WindowW, 300);
            MinimumSize = new Size(WindowW, 200);
            Owner = owner;

            _table = new StackLayout { Spacing = 0, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            _verdict = new Label { VerticalAlignment = VerticalAlignment.Center };
            // A fixed width lets word wrap break the long explanatory text instead of widening the
            // form.
            _note = new Label { TextColor = ZTokens.HintColor, Font = ZTokens.HintFont, Wrap = WrapMode.Word, Width = WindowW - 44 };

            var exportBtn = ZDialog.Btn("Export CSV...");
            exportBtn.Width = 110;
            exportBtn.ToolTip = "Save this table as a CSV file (summary only).";
            exportBtn.Click += (_, __) => ExportCsv();

            var head = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { new StackLayoutItem(_verdict, expand: true), exportBtn }
            };

            var content = new DynamicLayout { Spacing = new Size(0, 6) };
            content.Add(new Scrollable { Content = _table, Border = BorderType.Bezel, ExpandContentWidth = true }, yscale: true);
            content.Add(_note);
            content.Add(head);
            Content = content;

            // The table is filled before the first theme pass, and the theme is applied again once
            // the form is shown.
            RefreshTable();
            ZTheme.Apply(this);
            Shown += (_, __) => { ZTheme.Apply(this); ZTheme.LockHorizontalResize(this); };
        }

        private static string Pct(double v) => $"{v:F0}%";

        /// <summary>
        /// Null values show "-" rather than "0%", so a missing measurement is not read as zero.
        /// </summary>
        private static string Pct(double? v) => v.HasValue ? $"{v.Value:F0}%" : "-";

        /// <summary>
        /// The header font takes precedence over bold. Cells are right-aligned unless told
        /// otherwise, which suits numbers, and no-wrap keeps text on the row's single fixed-height
        /// line.
        /// </summary>
        private Control Cell(string text, int width, bool header = false, bool right = true, bool bold = false) => new Label
        {
            Text = text,
            Width = width,
            TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
            Font = header ? ZTokens.TableHeaderFont : bold ? SystemFonts.Bold(9f) : SystemFonts.Default(9f),
            TextColor = ZTheme.TextOff,
            VerticalAlignment = VerticalAlignment.Center,
            Wrap = WrapMode.None
        };

        /// <summary>
        /// Every row has the same fixed height (22 by default) so the stacked rows form an even
        /// grid.
        /// </summary>
        private Control RowOf(IEnumerable<Control> cells, int height = 22)
        {
            var row = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
                Height = height
            };
            foreach (var c in cells)
                row.Items.Add(c);

            return row;
        }

        public void RefreshTable()
        {
            var (result, pooled) = _owner.CollectResults();
            var thr = _owner.ResultsThreshold;

            // The layout is rebuilt in order: header, separator line, one row per face, an
            // empty-state hint, then a separator and the bold pooled row when one exists.
            _table.Items.Clear();
            _table.Items.Add(RowOf(new Control[]
            {
                Cell("Sample face", NameW, header: true, right: false),
                Cell("Points", PointsW, header: true),
                Cell("Quality", NumW, header: true),
                Cell("Min", NumW, header: true),
                Cell("Max", NumW, header: true),
                Cell("Sky", ColW, header: true),
                Cell("Scored", ColW, header: true),
                Cell($"Area ≥ {thr:F0}", PassW, header: true)
            }));
            _table.Items.Add(new Panel { Height = 1, BackgroundColor = ZTheme.TableLineColor });

            foreach (var r in result)
                _table.Items.Add(DataRow(r, false));

            // With no face results the hint appears under the header, keeping the column titles
            // visible.
            if (result.Count == 0)
                _table.Items.Add(new Label
                {
                    Text = "No results yet. Compute at least one sample face.",
                    TextColor = ZTokens.HintColor,
                    Font = ZTokens.HintFont
                });

            if (pooled != null)
            {
                _table.Items.Add(new Panel { Height = 1, BackgroundColor = ZTheme.TableLineColor });
                _table.Items.Add(DataRow(pooled, bold: true));
            }

            if (pooled == null)
            {
                // Clearing only the text leaves any earlier colour and font in place, which is
                // harmless while the label is empty.
                _verdict.Text = "";
            }
            else
            {
                // The verdict is judged on the pooled row only, never on individual faces.
                bool pass = pooled.AreaPassPct >= TargetPct;
                _verdict.Text = $"Pooled area with Quality ≥ {thr:F0}%: {pooled.AreaPassPct:F0}%   target {TargetPct:F0}%   {(pass ? "Pass" : "Fail")}";
                _verdict.TextColor = ZTheme.TextOff;
                _verdict.Font = SystemFonts.Bold(9f);
            }

            _note.Text = "Quality: average normalized score (Min and Max are the lowest and highest sample point). Sky and Scored: average share of the view that is sky / hits a scored object (solid-angle weighted, every ray counted). Area: share of sample points whose Quality reaches the Threshold in SETUP. Sky and Scored show - for results restored from history. The pooled row treats all sample faces as one area.";
        }

        private Control DataRow(ViewResultRow r, bool bold) => RowOf(new Control[]
        {
            Cell(r.Name, NameW, right: false, bold: bold),
            Cell(r.Points.ToString(), PointsW, bold: bold),
            Cell(Pct(r.QualityAvg), NumW, bold: bold),
            Cell(Pct(r.QualityMin), NumW, bold: bold),
            Cell(Pct(r.QualityMax), NumW, bold: bold),
            Cell(Pct(r.SkyPct), ColW, bold: bold),
            Cell(Pct(r.ScoredPct), ColW, bold: bold),
            Cell(Pct(r.AreaPassPct), PassW, bold: bold)
        });

        /// <summary>
        /// Fields containing a comma, quote or newline are quoted with inner quotes doubled, so a"b
        /// becomes "a""b", while A1 passes through unchanged.
        /// </summary>
        private static string Csv(string s) => s.IndexOfAny(new[] { ',', '"', '\n' }) < 0
            ? s
            : "\"" + s.Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// Invariant culture keeps a dot as the decimal mark, so values never collide with the
        /// comma separator. Up to two decimals are kept, so 74.567 becomes 74.57 and 75 stays 75.
        /// </summary>
        private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// A null value becomes an empty CSV field, the counterpart of "-" in the table.
        /// </summary>
        private static string N(double? v) => v.HasValue ? N(v.Value) : "";

        private void ExportCsv()
        {
            var (result, pooled) = _owner.CollectResults();
            // Without any face rows the export stops here and reports the reason on the verdict
            // label instead of opening a dialog.
            if (result.Count == 0)
            {
                _verdict.Text = "Nothing to export yet.";
                return;
            }

            var dlg = new SaveFileDialog { FileName = _owner.ResultsDocName + "_view_quality_summary.csv" };
            dlg.Filters.Add(new FileFilter("CSV", ".csv"));
            if (dlg.ShowDialog(this) != DialogResult.Ok)
                return;

            var thr = _owner.ResultsThreshold;
            var sb = new StringBuilder();
            sb.AppendLine($"Sample face,Points,Quality avg %,Quality min %,Quality max %,Sky %,Scored %,Area >= {N(thr)} %");
            // The pooled row, when present, is appended last, after the per-face rows, in the same
            // column layout.
            foreach (var r in result.Concat(pooled is not null ? new[] { pooled } : Array.Empty<ViewResultRow>()))
                sb.AppendLine(string.Join(",", Csv(r.Name), r.Points, N(r.QualityAvg), N(r.QualityMin), N(r.QualityMax), N(r.SkyPct), N(r.ScoredPct), N(r.AreaPassPct)));

            // Seven commas put the target under the final Area column, lining it up with the
            // pooled row's value.
            if (pooled != null)
                sb.AppendLine($"Target,,,,,,,{N(TargetPct)}");

            try
            {
                // The encoding writes a UTF-8 byte-order mark, so readers can detect the encoding
                // of face names.
                File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
                _verdict.Text = "Saved " + Path.GetFileName(dlg.FileName);
            }
            catch (Exception e)
            {
                _verdict.Text = "Could not save: " + e.Message;
            }
        }
    }
}
