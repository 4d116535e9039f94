// Stand-in for Rhino's command line: the host engine (Rhino.Runtime.HostCommandLine) that the host program and the tests type into.
using System.Globalization;
using System.Reflection;
using System.Text;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino.Runtime
{
    /// <summary>Stand-in only: Rhino's command line for the host program and the tests. A line is split into tokens
    /// (spaces; "double quotes" keep spaces); a command name (leading _ - ! ignored) runs the command, whose prompts
    /// take the next tokens, reading new lines when the line has run out. After each line the host pumps.</summary>
    public static partial class HostCommandLine
    {
        static TextWriter _out = Console.Out;
        static bool _outIsConsole = true;

        /// <summary>Where the command line prints (Console.Out by default); writes from other threads are serialized.</summary>
        public static TextWriter Out
        {
            get => _out;
            set { _outIsConsole = value == Console.Out; _out = value == null ? TextWriter.Null : TextWriter.Synchronized(value); }
        }
        public static Func<string> ReadLine { get; set; } = Console.ReadLine;

        /// <summary>The per-user folder that plug-in settings are kept in between starts (the user's application data, as Rhino's).</summary>
        public static string SettingsFolder { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);

        static readonly Dictionary<string, Command> _commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Action> _verbs = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);

        sealed class Source
        {
            public readonly List<string> Tokens = new List<string>();
            public int Pos;
            public bool More => Pos < Tokens.Count;
        }

        // the typed line at the bottom, RunScript macros above it; prompts take from the top-most source that has tokens
        static readonly List<Source> _sources = new List<Source>();
        static bool _eof, _exit, _hooked;
        static int _pumpDepth;

        static HostCommandLine()
        {
            RegisterHostCommands();
            _verbs["Click"] = () => Report(ClickTop(NextToken(null) ?? ""));
            _verbs["Set"] = () => { string label = NextToken(null) ?? "", value = NextToken(null) ?? ""; Report(SetTop(label, value)); };
            _verbs["RightClick"] = () => Report(OnTop(Eto.Forms.EtoHost.RightClick, NextToken(null) ?? ""));
            _verbs["DoubleClick"] = () => Report(OnTop(Eto.Forms.EtoHost.DoubleClick, NextToken(null) ?? ""));
            _verbs["Key"] = () => Report(OnTop(Eto.Forms.EtoHost.Key, NextToken(null) ?? ""));
            _verbs["Window"] = PrintTopWindow;
            _verbs["Close"] = CloseTopWindow;
        }

        static void Report(string error) { if (error != null) Out.WriteLine(error); }

        // ---------------------------------------------------------------- start and plug-in

        /// <summary>A new document (millimetres, tolerance 0.01) that becomes the active one; the previous one is closed.</summary>
        public static RhinoDoc Start()
        {
            EnsureHooks();
            _eof = false;
            _exit = false;
            return NewDocument();
        }

        /// <summary>Constructs the assembly's PlugIn subclass, registers every concrete Command class by its EnglishName
        /// (one instance each, as Rhino does), then runs OnLoad.</summary>
        public static PlugIn LoadPlugIn(Assembly assembly)
        {
            EnsureHooks();
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }

            var plugInType = types.FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            PlugIn plugIn = plugInType == null ? null : (PlugIn)Activator.CreateInstance(plugInType, nonPublic: true);

            foreach (var t in types.Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters)
                                   .OrderBy(t => t.FullName, StringComparer.Ordinal))
            {
                if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) == null) continue;
                Command cmd;
                try { cmd = (Command)Activator.CreateInstance(t, nonPublic: true); }
                catch (TargetInvocationException ex) { Out.WriteLine($"Command {t.FullName} could not be created: {ex.InnerException?.Message}"); continue; }
                cmd.PlugIn = plugIn;
                if (_commands.TryGetValue(cmd.EnglishName, out var other) && !(other.PlugIn == null && plugIn != null))
                    Out.WriteLine($"Command name {cmd.EnglishName} of {t.FullName} is taken by {other.GetType().FullName}; ignored.");
                else
                    _commands[cmd.EnglishName] = cmd;
            }

            if (plugIn != null)
            {
                string error = "";
                LoadReturnCode rc = LoadReturnCode.ErrorShowDialog;
                Guard("OnLoad", () => rc = plugIn.Load(SettingsFolder, ref error));
                if (rc != LoadReturnCode.Success)
                    Out.WriteLine($"Plug-in {plugInType.Name} failed to load: {error}");
            }
            return plugIn;
        }

        // ---------------------------------------------------------------- lines and tokens

        /// <summary>Reads lines until the input ends (or the Exit command), running each; then raises RhinoApp.Closing and writes the plug-ins' settings.</summary>
        public static void Run()
        {
            EnsureHooks();
            while (!_exit && !_eof)
            {
                string line = ReadLine?.Invoke();
                if (line == null) { _eof = true; break; }
                RunLine(line);
            }
            RhinoApp.RaiseClosing();
            Guard("Settings", PlugIn.WriteSettings);
        }

        /// <summary>Runs every token of the line (commands, window commands), then pumps until nothing is pending.</summary>
        public static void RunLine(string line)
        {
            EnsureHooks();
            var src = new Source();
            src.Tokens.AddRange(Tokenize(line));
            var oldContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(UiContext.Instance);
            bool outer = _sources.Count == 0;
            if (outer) { _eof = false; CaptureBackgroundBaseline(); }
            _sources.Add(src);
            try
            {
                do
                {
                    while (src.More && !_exit) Execute(src.Tokens[src.Pos++], src);
                    Pump();
                } while (src.More && !_exit);
            }
            finally
            {
                _sources.Remove(src);
                SynchronizationContext.SetSynchronizationContext(oldContext);
            }
        }

        /// <summary>RhinoApp.RunScript: the script's commands run at once through the same command line
        /// (prompts that the script leaves unanswered read on from the typed line). Returns false if a command was unknown.</summary>
        internal static bool RunScript(string script, bool echo)
        {
            var src = new Source();
            src.Tokens.AddRange(Tokenize(script));
            _sources.Add(src);
            bool ok = true;
            try
            {
                while (src.More && !_exit) ok &= Execute(src.Tokens[src.Pos++], src);
            }
            finally { _sources.Remove(src); }
            return ok;
        }

        /// <summary>The next token for a prompt: from the top-most source that has one, else from a new line
        /// (an empty line answers Enter; end of input answers null, which prompts take as Escape).</summary>
        internal static string NextToken(string prompt)
        {
            _lastFrom = null;
            for (int i = _sources.Count - 1; i >= 0; i--)
            {
                var s = _sources[i];
                if (!s.More) continue;
                string t = s.Tokens[s.Pos++];
                _lastFrom = s;
                Echo(prompt, t);
                return t;
            }
            if (_eof) return null;
            bool console = _outIsConsole && !Console.IsInputRedirected && prompt != null;
            if (console) Out.Write(prompt + ": ");
            string line = ReadLine?.Invoke();
            if (line == null) { _eof = true; if (console) Out.WriteLine(); return null; }
            var tokens = Tokenize(line);
            if (tokens.Count == 0) { if (!console) Echo(prompt, "Enter"); return "Enter"; }
            // the rest of the new line goes on after the prompt: onto the typed line's source
            if (_sources.Count > 0) _sources[0].Tokens.AddRange(tokens.Skip(1));
            if (!console) Echo(prompt, tokens[0]);
            return tokens[0];
        }

        /// <summary>The next token for a loop that runs commands (a modal dialog's): when every source has run out,
        /// the host pumps and reads a new line. Null at the end of the input.</summary>
        static (string token, Source src) TakeToken()
        {
            while (true)
            {
                for (int i = _sources.Count - 1; i >= 0; i--)
                    if (_sources[i].More) return (_sources[i].Tokens[_sources[i].Pos++], _sources[i]);
                Pump();
                if (_eof || _exit) return (null, null);
                string line = ReadLine?.Invoke();
                if (line == null) { _eof = true; return (null, null); }
                if (_sources.Count == 0) return (null, null);
                _sources[0].Tokens.AddRange(Tokenize(line));
            }
        }

        static Source _lastFrom;   // where the last prompt token came from (null: from a line read for it)

        /// <summary>A command name typed at a prompt cancels the prompt, as Escape does, and runs after it:
        /// the token is put back. False (nothing done) for any other token.</summary>
        internal static bool Interrupts(string token)
        {
            if (token == null || !IsCommandName(token)) return false;
            if (_lastFrom != null && _lastFrom.Pos > 0 && _lastFrom.Tokens[_lastFrom.Pos - 1] == token) _lastFrom.Pos--;
            else if (_sources.Count > 0) _sources[0].Tokens.Insert(_sources[0].Pos, token);
            Out.WriteLine($"({token} cancels the prompt)");
            return true;
        }

        static void Echo(string prompt, string token)
        {
            if (prompt == null) return;
            Out.WriteLine($"{prompt}: {Quote(token)}");
        }

        internal static bool IsEnter(string t) => t != null && t.Equals("Enter", StringComparison.OrdinalIgnoreCase);
        internal static bool IsEscape(string t) => t != null && (t.Equals("Escape", StringComparison.OrdinalIgnoreCase) || t.Equals("Esc", StringComparison.OrdinalIgnoreCase));

        /// <summary>Splits at white space; "double quotes" keep spaces (the quotes are dropped; "" is an empty token; \" is a quote mark).</summary>
        static List<string> Tokenize(string line)
        {
            var tokens = new List<string>();
            if (line == null) return tokens;
            var sb = new StringBuilder();
            bool inQuotes = false, any = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '\\' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); any = true; i++; continue; }
                if (c == '"') { inQuotes = !inQuotes; any = true; continue; }
                if (char.IsWhiteSpace(c) && !inQuotes)
                {
                    if (any) tokens.Add(sb.ToString());
                    sb.Clear(); any = false;
                    continue;
                }
                sb.Append(c); any = true;
            }
            if (any) tokens.Add(sb.ToString());
            return tokens;
        }

        static string Quote(string t) => t.Length == 0 || t.Any(char.IsWhiteSpace) ? "\"" + t.Replace("\"", "\\\"") + "\"" : t;

        static bool IsCommandName(string token)
        {
            string name = token.TrimStart('_', '-', '!');
            return name.Length > 0 && (_commands.ContainsKey(name) || _verbs.ContainsKey(name));
        }

        /// <summary>Runs one top-level token: a window command, a command, or a no-op (Enter, Escape, a lone !).
        /// An unknown command is printed with the tokens after it up to the next known command, and skipped.</summary>
        static bool Execute(string token, Source src)
        {
            if (IsEnter(token) || IsEscape(token)) return true;
            string name = token.TrimStart('_', '-', '!');
            if (name.Length == 0) return true;
            if (_verbs.TryGetValue(name, out var verb)) { Guard(name, verb); return true; }
            if (_commands.TryGetValue(name, out var cmd)) { RunCommand(cmd); return true; }
            var skipped = new List<string> { token };
            while (src.More && !IsCommandName(src.Tokens[src.Pos])) skipped.Add(src.Tokens[src.Pos++]);
            Out.WriteLine("Unknown command, skipped: " + string.Join(" ", skipped.Select(Quote)));
            return false;
        }

        /// <summary>Runs the command on the active document, prints "EnglishName: Result", then raises Command.EndCommand.</summary>
        static Result RunCommand(Command cmd)
        {
            var doc = RhinoDoc.ActiveDoc;
            Guard("BeginCommand", () => Command.RaiseBegin(cmd, doc));
            Result result;
            uint undo = doc?.BeginUndoRecord(cmd.EnglishName) ?? 0;   // as in Rhino, a command's changes are one undo step
            try { result = cmd.Run(doc, RunMode.Interactive); }
            catch (Exception ex)
            {
                Out.WriteLine($"{cmd.EnglishName}: exception {ex}");
                result = Result.Failure;
            }
            if (undo != 0) doc.EndUndoRecord(undo);
            Out.WriteLine($"{cmd.EnglishName}: {result}");
            Guard("EndCommand", () => Command.RaiseEnd(cmd, doc, result));
            return result;
        }

        /// <summary>Runs the action; an exception is printed (as Rhino reports an exception in an event handler) and the host goes on.</summary>
        internal static void Guard(string what, Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException { InnerException: { } inner }) ex = inner;
                Out.WriteLine($"Exception in {what}: {ex}");
            }
        }

        internal static void Exit() => _exit = true;

        // ---------------------------------------------------------------- pumping

        const double TimerHorizon = 5.0;          // virtual seconds of UITimer ticks per Pump
        const int MaxRounds = 2000, MaxIdleRaises = 50;
        static readonly TimeSpan BackgroundBound = TimeSpan.FromSeconds(30);
        static readonly TimeSpan TimerBound = TimeSpan.FromSeconds(2);
        static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(25);
        static int _busyBaseline;

        /// <summary>Runs what is pending until nothing is: queued AsyncInvoke and InvokeOnUiThread calls, redraws,
        /// RhinoApp.Idle, background work the code started (waited for, with a bound), and UITimer ticks due within
        /// 5 virtual seconds.</summary>
        public static void Pump()
        {
            // outside a line (the host's first pump, a test's wait), pump as an empty line does, so that
            // what a dialog opened meanwhile reads runs as typed lines
            if (_sources.Count == 0) { RunLine(""); return; }
            _pumpDepth++;
            var oldContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(UiContext.Instance);
            try
            {
                double horizon = EtoNow() + TimerHorizon;
                long timersAtStart = System.Threading.Timer.ActiveCount;
                var started = DateTime.UtcNow;
                int idleRaises = 0;
                for (int round = 0; round < MaxRounds && !_exit; round++)
                {
                    bool any = Drain();
                    any |= Redraw();
                    // Idle is raised by the outermost pump only (not inside a modal dialog's loop)
                    if (_pumpDepth == 1 && idleRaises < MaxIdleRaises && RhinoApp.IdleHandlers.Length > 0)
                    {
                        var before = RhinoApp.IdleHandlers;
                        RhinoApp.RaiseIdle();
                        idleRaises++;
                        any |= !before.SequenceEqual(RhinoApp.IdleHandlers) || RhinoApp.HasUiWork;
                    }
                    if (any) continue;
                    if (WaitForBackground(timersAtStart, started)) continue;
                    if (FireTimer(horizon - EtoNow())) continue;
                    break;
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(oldContext);
                _pumpDepth--;
            }
        }

        /// <summary>RhinoApp.Wait: the queued UI calls run and the views redraw (no Idle, no timers).</summary>
        internal static void Wait()
        {
            Drain();
            Redraw();
        }

        static bool Drain()
        {
            bool any = false;
            for (int i = 0; i < 1000; i++)
            {
                bool ran = RunEtoPending();
                ran |= RhinoApp.RunUiQueue();
                if (!ran) break;
                any = true;
            }
            return any;
        }

        static void CaptureBackgroundBaseline() => _busyBaseline = BusyThreads();

        static int BusyThreads()
        {
            ThreadPool.GetMaxThreads(out int max, out _);
            ThreadPool.GetAvailableThreads(out int available, out _);
            return max - available;
        }

        /// <summary>Waits while thread-pool work the code started is running or queued (and, briefly, while timers
        /// started during this pump are due); true as soon as it has posted UI work.</summary>
        static bool WaitForBackground(long timersAtStart, DateTime started)
        {
            var quietUntil = DateTime.UtcNow + Quiet;
            while (true)
            {
                if (RhinoApp.HasUiWork || RunEtoPending()) return true;
                var now = DateTime.UtcNow;
                bool pool = BusyThreads() > _busyBaseline || ThreadPool.PendingWorkItemCount > 0;
                bool timers = System.Threading.Timer.ActiveCount > timersAtStart && now - started < TimerBound;
                if ((pool || timers) && now - started < BackgroundBound) quietUntil = now + Quiet;
                else if (now >= quietUntil) return false;
                Thread.Sleep(2);
            }
        }

        /// <summary>The host thread's synchronization context: continuations posted to it run when the host pumps, as on Rhino's UI thread.</summary>
        sealed class UiContext : SynchronizationContext
        {
            public static readonly UiContext Instance = new UiContext();
            public override void Post(SendOrPostCallback d, object state) => RhinoApp.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;
        }

        // ---------------------------------------------------------------- numbers and points

        internal static bool TryParseNumber(string t, out double v) =>
            double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }
}
