// Stand-in for RhinoCommon: Rhino.RhinoApp (command-line output, Idle, RunScript, the UI-thread queue).
using System.Collections.Concurrent;
using Rhino.Runtime;

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>Raised by HostCommandLine.Pump when the queues are empty.</summary>
        public static event EventHandler Idle;
        /// <summary>Raised when the host ends (end of input or the Exit command).</summary>
        public static event EventHandler Closing;

        static readonly ConcurrentQueue<Action> _uiQueue = new ConcurrentQueue<Action>();

        public static void WriteLine(string message) => HostCommandLine.Out.WriteLine(message);

        /// <summary>Runs the script through the host's command line at once; commands it doesn't know are printed and skipped.</summary>
        public static bool RunScript(string script, bool echo) => HostCommandLine.RunScript(script, echo);

        /// <summary>Rhino pumps its message queue here: the host runs the queued UI work and redraws, without Idle.</summary>
        public static void Wait() => HostCommandLine.Wait();

        /// <summary>Queues the call for the host's UI thread (run by Pump); from the UI thread itself it is queued too, as Rhino does.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (method == null) return;
            _uiQueue.Enqueue(() => method.DynamicInvoke(args));
        }

        internal static void Post(Action action) => _uiQueue.Enqueue(action);

        /// <summary>Runs the calls queued so far (those they queue wait for the next call); true if any ran.</summary>
        internal static bool RunUiQueue()
        {
            int n = _uiQueue.Count;
            bool any = false;
            for (int i = 0; i < n && _uiQueue.TryDequeue(out var a); i++)
            {
                any = true;
                HostCommandLine.Guard("InvokeOnUiThread", a);
            }
            return any;
        }

        internal static bool HasUiWork => !_uiQueue.IsEmpty;

        internal static Delegate[] IdleHandlers => Idle?.GetInvocationList() ?? Array.Empty<Delegate>();

        internal static void RaiseIdle()
        {
            foreach (var d in IdleHandlers)
                HostCommandLine.Guard("Idle", () => ((EventHandler)d)(null, EventArgs.Empty));
        }

        internal static void RaiseClosing() => HostCommandLine.Guard("Closing", () => Closing?.Invoke(null, EventArgs.Empty));
    }
}
