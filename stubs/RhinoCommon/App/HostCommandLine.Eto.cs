// Stand-in for Rhino's command line: the host engine's side of the Eto stand-in (windows, dialogs, queued calls, timers).
namespace Rhino.Runtime
{
    public static partial class HostCommandLine
    {
        static void EnsureHooks()
        {
            if (_hooked) return;
            _hooked = true;
        }

        static bool RunEtoPending() => false;
        static double EtoNow() => 0;
        static bool FireTimer(double horizon) => false;

        static string ClickTop(string text) => throw new NotImplementedException("needs Eto.Forms.EtoHost.Click (eto)");
        static string SetTop(string label, string value) => throw new NotImplementedException("needs Eto.Forms.EtoHost.Set (eto)");
        static void PrintTopWindow() => throw new NotImplementedException("needs Eto.Forms.EtoHost.TopWindow/Describe (eto)");
        static void CloseTopWindow() => throw new NotImplementedException("needs Eto.Forms.EtoHost.CloseTop (eto)");
    }
}
