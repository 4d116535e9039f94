using System.IO;
using Eto.Forms;

namespace BrabeVik
{
    /// <summary>
    /// Screenshot hook for tool windows (every ZWindowMemory.Attach): with BRABEVIK_DIALOG_SHOT_DIR (as ZDialog.AttachTestShot)
    /// set, the window is saved as "&lt;toolKey&gt;.png" there once it has laid out, then closed.
    /// With the hook unset nothing happens.
    /// </summary>
    public static class ZToolShot
    {
        const string DirKey = "BRABEVIK_DIALOG_SHOT_DIR";

        public static void Arm(Form form, string toolKey)
        {
            string dir = ZTestHooks.Get(DirKey);
            if (string.IsNullOrEmpty(dir) || form == null) return;
            form.Shown += (_, _) => Application.Instance.AsyncInvoke(() =>
                Application.Instance.AsyncInvoke(() =>
                {
                    ZBlockScanGuide.SaveWindowPng(form, Path.Combine(dir, toolKey + ".png"));
                    form.Close();
                }));
        }
    }
}
