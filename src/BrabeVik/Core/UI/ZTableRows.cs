using System;
using Eto.Drawing;
using Eto.Forms;

namespace BrabeVik
{
    /// <summary>
    /// Standard non-data rows for the list tables (TableLayout): header spacer, 1-px dividers,
    /// the empty-state message and the bottom filler. Each row has <c>columns</c> cells and
    /// the cell at <c>scaleColumn</c> takes the spare width, as in the data rows.
    /// </summary>
    public static class ZTableRows
    {
        static TableRow Row(int columns, int scaleColumn, Func<int, Control> cell)
        {
            var row = new TableRow();
            for (int i = 0; i < columns; i++)
                row.Cells.Add(new TableCell(cell(i), i == scaleColumn));
            return row;
        }

        /// <summary>Empty gap of <paramref name="height"/> px under a header.</summary>
        public static TableRow HeaderSpacerRow(int columns, int scaleColumn, int height) =>
            Row(columns, scaleColumn, _ => new Panel { Height = height });

        /// <summary>1-px line in <paramref name="color"/> across every column.</summary>
        public static TableRow DividerRow(int columns, int scaleColumn, Color color) =>
            Row(columns, scaleColumn, _ => new Panel { Height = 1, BackgroundColor = color });

        /// <summary>Hint-coloured message in <paramref name="textColumn"/> when a table has no rows.</summary>
        public static TableRow EmptyStateRow(int columns, int scaleColumn, int textColumn, string text) =>
            Row(columns, scaleColumn, i => i != textColumn
                ? new Panel()
                : new Panel
                {
                    Padding = new Padding(4, 10),
                    Content = new Label
                    {
                        Text = text,
                        TextColor = ZTokens.HintColor,
                        Font = ZTokens.HintFont,
                        Wrap = WrapMode.Word,
                    },
                });

        /// <summary>Row that takes the table's spare height; a click on it runs <paramref name="onClick"/>.</summary>
        public static TableRow FillerRow(int columns, int scaleColumn, Action onClick = null)
        {
            var row = Row(columns, scaleColumn, _ =>
            {
                var p = new Panel();
                if (onClick != null)
                    p.MouseDown += (s, e) => { e.Handled = true; onClick(); };
                return p;
            });
            row.ScaleHeight = true;
            return row;
        }
    }
}
