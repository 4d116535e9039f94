// Stand-in for Rhino's command line: the host engine's side of the Eto stand-in (windows, dialogs, queued calls, timers).
using Eto.Forms;

namespace Rhino.Runtime
{
    public static partial class HostCommandLine
    {
        static void EnsureHooks()
        {
            if (_hooked) return;
            _hooked = true;
            EtoHost.WindowShown += w => Out.WriteLine(EtoHost.Describe(w).TrimEnd('\n', '\r'));
            EtoHost.WindowClosed += w => Out.WriteLine($"Window closed: {w.Title}");
            EtoHost.ModalRunner = RunModal;
            EtoHost.MessageBoxHandler = AnswerMessageBox;
            EtoHost.FileDialogHandler = AnswerFileDialog;
            EtoHost.ColorDialogHandler = AnswerColorDialog;
        }

        static bool RunEtoPending()
        {
            bool ran = false;
            Guard("AsyncInvoke", () => ran = EtoHost.RunPending());
            return ran;
        }

        static double EtoNow() => EtoHost.Now;

        static bool FireTimer(double horizon)
        {
            bool fired = false;
            Guard("UITimer", () => fired = EtoHost.FireNextTimer(horizon));
            return fired;
        }

        static string ClickTop(string text) => EtoHost.TopWindow == null ? "No window open." : EtoHost.Click(text);
        static string OnTop(Func<string, string> act, string arg) => EtoHost.TopWindow == null ? "No window open." : act(arg);
        static string SetTop(string label, string value) => EtoHost.TopWindow == null ? "No window open." : EtoHost.Set(label, value);

        static void PrintTopWindow()
        {
            var top = EtoHost.TopWindow;
            Out.WriteLine(top == null ? "No window open." : EtoHost.Describe(top).TrimEnd('\n', '\r'));
        }

        static void CloseTopWindow()
        {
            if (EtoHost.TopWindow == null) Out.WriteLine("No window open.");
            else EtoHost.CloseTop();
        }

        /// <summary>A modal dialog runs the same command line until it closes (pumping after each line); at the end of the input it is closed.</summary>
        static void RunModal(Window dialog)
        {
            while (EtoHost.OpenWindows.Contains(dialog))
            {
                var (token, src) = TakeToken();
                if (token == null)
                {
                    if (EtoHost.TopWindow == dialog) EtoHost.CloseTop();
                    break;
                }
                Execute(token, src);
            }
        }

        /// <summary>
        /// Eto shows a native message box and waits for a click, but here the text and buttons are
        /// printed and the answer is a typed token: Enter picks the first button, a button name
        /// picks that one, and Escape, end of input or a command name picks Cancel, else No, else
        /// OK.
        /// </summary>
        static DialogResult AnswerMessageBox(string text, string caption, MessageBoxButtons buttons)
        {
            var choices = buttons switch
            {
                MessageBoxButtons.OKCancel => new[] { DialogResult.Ok, DialogResult.Cancel },
                MessageBoxButtons.YesNo => new[] { DialogResult.Yes, DialogResult.No },
                MessageBoxButtons.YesNoCancel => new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel },
                _ => new[] { DialogResult.Ok },
            };
            string Name(DialogResult r) => r == DialogResult.Ok ? "OK" : r.ToString();
            Out.WriteLine($"Message box{(string.IsNullOrEmpty(caption) ? "" : " \"" + caption + "\"")}: {text}");
            Out.WriteLine("  [" + string.Join("] [", choices.Select(Name)) + "]");
            while (true)
            {
                string t = NextToken("Message box");
                if (t == null || IsEscape(t) || Interrupts(t))
                    return choices.Contains(DialogResult.Cancel) ? DialogResult.Cancel : choices.Contains(DialogResult.No) ? DialogResult.No : DialogResult.Ok;
                if (IsEnter(t)) return choices[0];
                foreach (var c in choices)
                    if (Name(c).Equals(t, StringComparison.OrdinalIgnoreCase)) return c;
                Out.WriteLine($"Not a button of this message box: {t}");
            }
        }

        static string AnswerFileDialog(string description)
        {
            Out.WriteLine(description);
            string t = NextToken("Path");
            return t == null || IsEscape(t) || IsEnter(t) || t.Equals("Cancel", StringComparison.OrdinalIgnoreCase) ? null : t;
        }

        /// <summary>
        /// Eto opens a native colour picker, but here the colour is typed as #RRGGBB, Enter keeps
        /// the current one, and Escape or Cancel gives null.
        /// </summary>
        static Eto.Drawing.Color? AnswerColorDialog(Eto.Drawing.Color current)
        {
            Out.WriteLine($"Colour dialog (current {current.Rb},{current.Gb},{current.Bb})");
            while (true)
            {
                string t = NextToken("Colour");
                if (t == null || IsEscape(t) || t.Equals("Cancel", StringComparison.OrdinalIgnoreCase) || Interrupts(t)) return null;
                if (IsEnter(t)) return current;
                if (Eto.Drawing.Color.TryParse(t, out var c)) return c;
                Out.WriteLine($"Not a colour: {t} (type #RRGGBB)");
            }
        }
    }
}
