using Eto.Drawing;
using Eto.Forms;

namespace BrabeVik
{
    /// <summary>
    /// The dialogs' button. <see cref="PillStyle"/> gives the flat track-coloured pill look
    /// (ZDialog.Btn and ButtonRow turn it on); <see cref="LeftIcon"/> is a glyph shown before the text.
    /// </summary>
    public class ZButton : Button
    {
        bool _pill;

        /// <summary>Flat pill look: track background and theme text (ZTheme.Apply refreshes it).</summary>
        public bool PillStyle
        {
            get => _pill;
            set { _pill = value; Restyle(); }
        }

        /// <summary>Icon drawn at the left of the caption (rendered by ZIcons.RenderIcon).</summary>
        public Bitmap LeftIcon { get; set; }

        void Restyle()
        {
            if (!_pill) return;
            BackgroundColor = ZTheme.TrackBg;
            TextColor = Enabled ? ZTheme.TextOff : ZTheme.TextDisabled;
        }
    }
}
