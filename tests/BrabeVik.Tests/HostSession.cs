// Test fixture: types lines at the host's command line, as a user would, and returns what was printed.
using System.Text;
using Rhino;
using Rhino.Runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrabeVik.Tests;

/// <summary>
/// Tests share one host and its static state, so none may run in parallel.
/// </summary>
[CollectionDefinition("Host", DisableParallelization = true)]
public sealed class HostCollection { }

/// <summary>One per test: loads the plug-in once per process (keeping what the load and its first pump printed; its settings
/// start empty, from a new folder),
/// then starts a new document for the test. <see cref="Type"/> feeds lines (prompts read on into the following ones)
/// and returns what the command line printed meanwhile.</summary>
public sealed class HostSession
{
    static readonly StringBuilder Printed = new StringBuilder();
    static readonly Queue<string> Pending = new Queue<string>();
    /// <summary>
    /// Lazy, so the plug-in loads once per process however many sessions are made.
    /// </summary>
    static readonly Lazy<string> Load = new Lazy<string>(() =>
    {
        HostCommandLine.Out = new StringWriter(Printed);
        // Returning null on an empty queue ends a prompt that has no typed line left.
        HostCommandLine.ReadLine = () => Pending.Count > 0 ? Pending.Dequeue() : null;
        HostCommandLine.SettingsFolder = Path.Combine(Path.GetTempPath(), "brabevik-tests-" + Guid.NewGuid());   // no settings file of an earlier run
        HostCommandLine.Start();
        HostCommandLine.LoadPlugIn(typeof(BrabeVikPlugIn).Assembly);
        HostCommandLine.Pump();
        return Take();
    });

    /// <summary>What loading the plug-in and the first pump after it printed.</summary>
    public static string LoadTranscript => Load.Value;

    public RhinoDoc Doc { get; }

    public HostSession()
    {
        _ = Load.Value;
        for (int i = 0; i < 50 && Eto.Forms.EtoHost.TopWindow != null; i++) Eto.Forms.EtoHost.CloseTop();   // windows a previous test left open
        Doc = HostCommandLine.Start();
        HostCommandLine.Pump();
        Take();
    }

    /// <summary>Types the lines one after another and returns everything printed meanwhile.</summary>
    public string Type(params string[] lines)
    {
        // All lines are queued first, so a prompt in one command reads on into the following
        // lines; only lines it leaves unread run as commands.
        foreach (var l in lines) Pending.Enqueue(l);
        while (Pending.Count > 0) HostCommandLine.RunLine(Pending.Dequeue());
        return Take();
    }

    static string Take()
    {
        lock (HostCommandLine.Out)   // the command line's writer serializes on itself
        {
            string s = Printed.ToString();
            // Cleared so that the next call returns only its own output.
            Printed.Clear();
            return s;
        }
    }

    public static string[] Lines(string printed) =>
        printed.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
}
