using System;
using Eto.Forms;

namespace BrabeVik
{
    /// <summary>The kinds of list content a rename applies to.</summary>
    public static class ContentReferences
    {
        public enum Families { Targets }
    }

    /// <summary>
    /// Renames a list row's name: asks for the new text through <see cref="ZDialog.PromptRename"/> and hands
    /// a confirmed text to the caller's commit (a cancelled prompt commits nothing).
    /// </summary>
    public static class ContentInlineEdit
    {
        public static void StartRename(Control parent, Label label, ContentReferences.Families family, string key,
            string text, Action<string> commit, int maxWidth)
        {
            var result = ZDialog.PromptRename(parent.ParentWindow, "Rename Object", text);
            if (result != null) commit(result);
        }
    }
}
