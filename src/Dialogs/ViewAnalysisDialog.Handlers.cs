using Eto.Forms;

namespace BrabeVik;

public partial class ViewAnalysisDialog : Form
{
    void RootGridMouseDown(object? s, MouseEventArgs e)
    {
        // Clicking empty grid space clears the multi-selection. The list is rebuilt only when
        // something was actually selected.
        if (_multiSel.Count > 0) { _multiSel.Clear(); RebuildTargetList(); }
    }

    void OpenScoredClick(object? s, EventArgs e) => OpenScoredWindow();

    // ── Quality Rays button ──
    // Click starts the quality-ray pick on the UI loop; clear removes the current rays.

    void QualityRaysClick(object? s, EventArgs e) =>
        Application.Instance.AsyncInvoke(PickAndShowQualityRays);

    void QualityRaysClear(object? s, EventArgs e) => ClearQualityRays();

    /// <summary>Small color swatch followed by a hint-styled label.</summary>
    internal static Control SwatchedLabel(System.Drawing.Color c, string text)
    {
        var row = new StackLayout
        {
            Orientation = Orientation.Horizontal, Spacing = 8, VerticalContentAlignment = VerticalAlignment.Center,
            Items =
            {
                new Panel { Width = 26, Height = 3, BackgroundColor = Eto.Drawing.Color.FromArgb(c.R, c.G, c.B, 255) },
                new Label { Text = text, TextColor = ZTokens.HintColor, Font = ZTokens.HintFont, VerticalAlignment = VerticalAlignment.Center },
            },
        };
        return row;
    }

    /// <summary>Locks horizontal resizing once the dialog is shown.</summary>
    void DialogShown(object? s, EventArgs e) => ZTheme.LockHorizontalResize(this);
}
