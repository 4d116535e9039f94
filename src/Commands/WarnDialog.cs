/*
 * Builds a modal warning whose result is true only when Proceed closes it. The static Show helper
 * constructs the dialog, waits on ShowModal, then reads the checkbox, so callers get both the
 * choice and the opt-out flag in one tuple.
 */
namespace BrabeVik.Commands;

using Eto.Drawing;
using Eto.Forms;

/// <summary>Modal warning that lets the user opt out for the rest of the session.</summary>
public class WarnDialog : Dialog<bool>
{
    private const int ModalWidth = 340;
    readonly ZCheckBox _dont = new ZCheckBox { Text = "Don't show again (this session)" };

    /// <summary>
    /// Checked is nullable, so an unset or indeterminate box counts as false.
    /// </summary>
    public bool DontShow => _dont.Checked == true;

    public WarnDialog(string title, string message)
    {
        Title     = title;
        Padding   = new Padding(12);
        Resizable = false;

        var proceed = ZDialog.Btn("Proceed");
        var cancel  = ZDialog.Btn("Cancel");
        proceed.Click += (s, e) => Close(true);
        cancel.Click  += (s, e) => Close(false);
        DefaultButton = proceed;
        AbortButton   = cancel;

        // The leading expanding item pushes Proceed and Cancel to the right edge.
        var buttons = new StackLayout
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Items = { new StackLayoutItem(null, true), proceed, cancel }
        };
        var body = new DynamicLayout { Spacing = new Size(8, 12) };
        body.Add(new Label { Text = message, Wrap = WrapMode.Word });
        body.Add(_dont);
        body.Add(buttons);
        Content = body;
        Width   = ModalWidth;
        MinimumSize = new Size(ModalWidth, 150);

        // Re-apply theme after the show cycle so paints are locked against any late handler resets.
        ZTheme.Apply(this);
        Shown += (s, e) => ZTheme.Apply(this);
    }

    public static (bool Proceed, bool DontShow) Show(Control parent, string title, string message)
    {
        var dlg = new WarnDialog(title, message);
        bool proceed = dlg.ShowModal(parent);
        // DontShow is read after the dialog closes, so it reports the box even when the user
        // cancelled.
        return (proceed, dlg.DontShow);
    }
}
