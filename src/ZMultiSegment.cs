/*
 * Splits a list of options over several ZSegment rows stacked vertically and presents them as one
 * selector with a single global index. Each row's change handler turns its local index into the
 * global one by adding the row's start offset, then sets SelectedIndex. The setter clamps and
 * stores the value and calls SyncRows, which moves the highlight to the one row holding the
 * selection. While SyncRows runs, _syncing stops the rows' own handlers from feeding back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;

namespace BrabeVik
{
    /// <summary>
    /// Multi-row segmented selector: one ZSegment per row, but synthesizes ONE
    /// SelectedIndex/SelectedIndexChanged across them (same API as ZSegment, so the panel just
    /// reads .SelectedIndex). When all options fit in one row it's a single row — the plain segment look.
    /// </summary>
    public class ZMultiSegment : StackLayout
    {
        public ZMultiSegment(int rowWidth, params string[] options) : this(rowWidth, 3, options) { }

        public ZMultiSegment(int rowWidth, int perRow, params string[] options)
            : this(rowWidth, UniformRowSizes(options.Length, perRow), options) { }

        /// <summary>
        /// Fills rows of perRow and leaves the remainder in the last one: 7 options at 3 per row
        /// give sizes 3, 3, 1.
        /// </summary>
        static int[] UniformRowSizes(int total, int perRow)
        {
            var sizes = new List<int>();
            for (int left = total; left > 0; left -= perRow)
                sizes.Add(Math.Min(perRow, left));
            return sizes.ToArray();
        }

        readonly List<string> _options = new List<string>();
        readonly List<ZSegment> _rows = new List<ZSegment>();
        readonly List<int> _rowStart = new List<int>();   // index of the row's first global option
        readonly List<int> _rowCount = new List<int>();
        int _selected;
        bool _syncing;
        bool _enabled = true;

        public ZMultiSegment(int rowWidth, int[] rowSizes, params string[] options)
        {
            _options.AddRange(options);
            Orientation = Eto.Forms.Orientation.Vertical;
            Spacing = 4;                                   // same 4 px inter-line gap as ZSlider
            HorizontalContentAlignment = HorizontalAlignment.Left;

            int start = 0;
            foreach (var count in rowSizes)
            {
                var slice = _options.Skip(start).Take(count).ToArray();
                // Row sizes that run past the option count produce empty slices, which are skipped
                // rather than becoming empty rows.
                if (slice.Length == 0) continue;
                var row = new ZSegment(slice) { Width = rowWidth, ShowSelection = false };
                // A per-row copy is needed because the lambda would otherwise read start after the
                // loop has advanced it.
                int capturedStart = start;
                row.SelectedIndexChanged += (s, e) =>
                {
                    if (_syncing) return;
                    SelectedIndex = capturedStart + row.SelectedIndex;
                };
                _rows.Add(row);
                _rowStart.Add(start);
                _rowCount.Add(slice.Length);
                Items.Add(row);
                start += slice.Length;
            }
            // Rows start with no highlight, and this turns it on for the row containing the
            // initial selection.
            SyncRows();
        }

        public int SelectedIndex
        {
            get => _selected;
            set
            {
                // Clamps to the option range, so 9 with 7 options becomes 6, and with no options
                // the index is 0. Rows are resynced even when the value is unchanged, but the
                // event fires only on a real change.
                int clamped = Math.Clamp(value, 0, Math.Max(0, _options.Count - 1));
                bool changed = clamped != _selected;
                _selected = clamped;
                SyncRows();
                if (changed) SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string SelectedText => _options.Count > 0 ? _options[_selected] : "";

        /// <summary>Show the selection highlight only in the row that contains it.</summary>
        void SyncRows()
        {
            _syncing = true;
            for (int i = 0; i < _rows.Count; i++)
            {
                bool has = _selected >= _rowStart[i] && _selected < _rowStart[i] + _rowCount[i];
                _rows[i].ShowSelection = has;
                if (has) _rows[i].SelectedIndex = _selected - _rowStart[i];
            }
            _syncing = false;
        }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                // Forwards the state to every row, while the stored flag only backs the getter.
                foreach (var r in _rows) r.Enabled = value;
            }
        }

        public event EventHandler<EventArgs> SelectedIndexChanged;

        /// <summary>
        /// An index that falls outside every row is ignored.
        /// </summary>
        public void SetOptionTip(int index, string tip)
        {
            for (int i = 0; i < _rows.Count; i++)
                if (index >= _rowStart[i] && index < _rowStart[i] + _rowCount[i])
                {
                    _rows[i].SetOptionTip(index - _rowStart[i], tip);
                    return;
                }
        }
    }
}
