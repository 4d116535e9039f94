using Eto.Forms;

namespace BrabeVik
{
    /// <summary>
    /// Themed check box. <see cref="VisualDim"/> greys the caption without disabling the box,
    /// for options whose value is kept while the feature they belong to is switched off.
    /// </summary>
    public class ZCheckBox : CheckBox
    {
        bool _visualDim;

        public ZCheckBox()
        {
            TextColor = ZTheme.TextOff;
        }

        /// <summary>Renders the check box in its dimmed variant without disabling it.</summary>
        public bool VisualDim
        {
            get => _visualDim;
            set
            {
                _visualDim = value;
                TextColor = value ? ZTheme.TextDisabled : ZTheme.TextOff;
            }
        }
    }
}
