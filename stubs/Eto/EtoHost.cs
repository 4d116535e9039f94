// Stand-in only (not Eto): the hooks through which the host program drives the Eto stand-in (queue, virtual clock, windows, text view, clicks, edits).
using System.Globalization;
using System.Reflection;
using System.Text;
using Eto.Drawing;

namespace Eto.Forms
{
    public static class EtoHost
    {
        static readonly List<Window> _open = new();
        static readonly List<UITimer> _timers = new();
        static long _seq;

        // ---- queue, clock, timers ----
        public static bool RunPending()
        {
            var q = Application.Instance.Queue;
            // Queued actions run only when the host calls this, unlike Eto's AsyncInvoke, which
            // the platform's message loop drains. Only the n actions queued before the call run
            // here, so an action queued by one of them waits for the next call.
            int n = q.Count;
            for (int i = 0; i < n && q.TryDequeue(out var a); i++) a();
            return n > 0;
        }
        public static double Now { get; private set; }
        /// <summary>
        /// Time here is virtual, unlike Eto's UITimer, which fires on the UI loop once real time
        /// has passed. The started timer with the earliest Due fires at once, ties going to the
        /// lowest Seq. Now jumps forward to that Due and never moves back. A timer due later than
        /// Now + horizon stays unfired, and the method returns false.
        /// </summary>
        public static bool FireNextTimer(double horizon)
        {
            var t = _timers.Where(x => x.Started).OrderBy(x => x.Due).ThenBy(x => x.Seq).FirstOrDefault();
            if (t == null || t.Due > Now + horizon) return false;
            Now = Math.Max(Now, t.Due);
            t.Fire();
            return true;
        }
        /// <summary>
        /// Restarting a timer that is already listed gives it a fresh Seq and keeps one entry.
        /// Among timers with the same Due, it then fires after those started before it.
        /// </summary>
        internal static void TimerStarted(UITimer t) { t.Seq = ++_seq; if (!_timers.Contains(t)) _timers.Add(t); }
        internal static void TimerStopped(UITimer t) => _timers.Remove(t);

        // ---- windows ----
        public static IReadOnlyList<Window> OpenWindows => _open.Where(w => w.Visible).ToList();
        public static Window TopWindow => OpenWindows.LastOrDefault();
        public static event Action<Window> WindowShown;
        public static event Action<Window> WindowClosed;
        public static Action<Window> ModalRunner;
        public static Func<string, string, MessageBoxButtons, DialogResult> MessageBoxHandler;
        public static Func<string, string> FileDialogHandler;
        public static Func<Color, Color?> ColorDialogHandler;
        internal static void Opened(Window w) { _open.Remove(w); _open.Add(w); }
        internal static void Raise(Window w) { if (_open.Remove(w)) _open.Add(w); }
        internal static void AfterShown(Window w) => WindowShown?.Invoke(w);
        internal static void Closed(Window w) { _open.Remove(w); WindowClosed?.Invoke(w); }
        public static void CloseTop() => TopWindow?.CloseCore();

        // ---- reflection on the project's own controls ----
        static PropertyInfo Prop(object o, string name)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p != null) return p;
            }
            return null;
        }
        static object Get(object o, string name) => Prop(o, name)?.GetValue(o);
        static List<string> Options(Control c)
        {
            if (c is ListControl lc) return lc.OptionTexts.ToList();
            for (var t = c.GetType(); t != null; t = t.BaseType)
                if (t.GetField("_options", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)?.GetValue(c) is List<string> l) return l;
            return null;
        }
        static void RaiseEvent(object o, string name)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
                if (t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)?.GetValue(o) is Delegate d) { d.DynamicInvoke(o, EventArgs.Empty); return; }
        }
        static bool Custom(Control c) => c.GetType().Assembly != typeof(Control).Assembly;
        static string Tip(Control c) => (Get(c, "ToolTip") as string)?.Split('\n')[0].Trim();
        static string TextOf(Control c) => c is TextControl tc ? tc.Text : Get(c, "Text") as string;
        static bool IsEditable(Control c) => c is TextBox || c is CheckBox || c is ListControl || c is Slider || c is NumericStepper
            || Custom(c) && (Prop(c, "Value") != null || Prop(c, "Checked") != null || Prop(c, "LoValue") != null || Options(c) != null);
        static bool IsLeaf(Control c) => c is TextControl || IsEditable(c) || c is Panel { Content: null } p && (p is Drawable || p.HasMouseDown)
            || Custom(c) && Prop(c, "Text")?.PropertyType == typeof(string) && !(c is Container k && k.Controls.Any());

        // ---- rows: the walk shared by Describe, Click and Set ----
        class Row { public List<Control> Items = new(); public List<int> Cols = new(); public string Header, Section; public List<string> Groups = new(); }
        static List<Row> Rows(Window w)
        {
            var rows = new List<Row>();
            Walk(w.Content, rows, new List<string>());
            string section = null;
            foreach (var r in rows)
            {
                if (r.Header == null && r.Items.Count > 0 && r.Items[0] is Label l && l.Font?.Bold == true) section = l.Text.Trim();
                r.Section = section;
            }
            return rows;
        }
        static void Walk(Control c, List<Row> rows, List<string> groups)
        {
            if (c == null || !c.Visible) return;
            if (IsLeaf(c)) { rows.Add(new Row { Items = { c }, Groups = groups }); return; }
            switch (c)
            {
                case GroupBox g:
                    var inner = groups.Append(g.Text ?? "").ToList();
                    if (!string.IsNullOrEmpty(g.Text)) rows.Add(new Row { Header = g.Text, Groups = inner });
                    Walk(g.Content, rows, inner); break;
                case StackLayout s when s.Orientation == Orientation.Horizontal: Line(s.Controls, rows, groups); break;
                case TableLayout t: foreach (var r in t.Rows) Line(r.Cells.Select(x => x?.Control), rows, groups); break;
                case DynamicLayout d: foreach (var r in d.Rows) Line(r, rows, groups); break;
                case Panel p: Walk(p.Content, rows, groups); break;
                case Container k: foreach (var x in k.Controls) Walk(x, rows, groups); break;
            }
        }
        // A horizontal run is one row, unless only one of its children shows anything (then that child keeps its own rows).
        static void Line(IEnumerable<Control> children, List<Row> rows, List<string> groups)
        {
            var parts = children.Select((x, col) => (x, col, leaves: Leaves(x).ToList())).Where(p => p.leaves.Count > 0).ToList();
            if (parts.Count == 1) Walk(parts[0].x, rows, groups);
            else if (parts.Count > 1) rows.Add(new Row { Items = parts.SelectMany(p => p.leaves).ToList(), Cols = parts.SelectMany(p => p.leaves.Select(_ => p.col)).ToList(), Groups = groups });
        }
        static IEnumerable<Control> Leaves(Control c)
        {
            if (c == null || !c.Visible) return Array.Empty<Control>();
            if (IsLeaf(c)) return new[] { c };
            return c is Container k ? k.Controls.SelectMany(Leaves) : Array.Empty<Control>();
        }

        // ---- text view ----
        static string Num(object v, Control c)
        {
            var dp = Get(c, "DecimalPlaces");
            return v is double d ? d.ToString(dp is int n ? "0." + new string('#', Math.Max(n, 0)) : "0.######", CultureInfo.InvariantCulture)
                : v is DateTime dt ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : v is Color col ? col.ToHex(col.Ab != 255) : Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        static string Show(Control c)
        {
            string text = TextOf(c)?.Replace("\r", "").Replace("\n", " ").Trim() ?? "";
            var opts = Options(c);
            switch (c)
            {
                case Label: return text;
                case Button: return text.Length > 0 ? $"({text})" : Tip(c) is { Length: > 0 } bt ? $"({bt})" : "";
                case TextBox: return $"[{text}]";
                case CheckBox cb: return $"[{(cb.Checked == true ? "x" : " ")}] {text}".TrimEnd();
                case Slider sl: return $"[{sl.Value}]";
                case NumericStepper ns: return $"[{Num(ns.Value, c)}]";
            }
            if (opts != null && Get(c, "IsToggle") is true) return $"[{(Get(c, "ToggleOn") is true ? "x" : " ")}] {string.Join(" ", opts)}";
            if (opts != null)
            {
                int sel = Get(c, "SelectedIndex") is int i ? i : -1;
                bool mark = Get(c, "ShowSelection") is not false;
                return string.Join(" | ", opts.Select((o, k) => mark && k == sel ? $"*{o}*" : o));
            }
            if (Prop(c, "Checked") != null) return $"[{(Get(c, "Checked") is true ? "x" : " ")}] {text}".TrimEnd();
            if (Prop(c, "LoValue") != null) return $"[{Num(Get(c, "LoValue"), c)} .. {Num(Get(c, "HiValue"), c)}]";
            if (Prop(c, "Value") != null) return $"[{Num(Get(c, "Value"), c)}]";
            if (Prop(c, "SelectedText") != null) return $"[{Get(c, "SelectedText")}]";
            if (text.Length > 0) return text;
            return Tip(c) is { Length: > 0 } tip ? $"({tip})" : "";
        }
        public static string Describe(Window w)
        {
            var sb = new StringBuilder(w.Title ?? "").Append('\n');
            foreach (var r in Rows(w))
            {
                var line = r.Header != null ? $"-- {r.Header} --" : string.Join("  ", r.Items.Select(Show).Where(s => s.Length > 0));
                if (line.Length > 0) sb.Append(line).Append('\n');
            }
            return sb.ToString();
        }

        // ---- acting like a user ----
        static string Clean(string s) => (s ?? "").Trim().TrimEnd(':').Trim();
        static bool Same(string a, string b) => string.Equals(Clean(a), Clean(b), StringComparison.OrdinalIgnoreCase);
        static bool InSection(Row r, string section) => section == null || Same(r.Section, section) || r.Groups.Any(g => Same(g, section));
        static void MouseEv(Control c, Action<MouseEventArgs> raise, PointF at, MouseButtons button = MouseButtons.Primary)
        {
            Forms.Mouse.Position = c.PointToScreen(at);
            raise(new MouseEventArgs(button, Keyboard.Modifiers, at));
        }
        static void Press(Control c, PointF at, MouseButtons button = MouseButtons.Primary)
        {
            MouseEv(c, c.OnMouseEnter, at, button);
            Forms.Mouse.Buttons = button;
            // MouseDown bubbles up the parents until a handler marks it handled, as WPF's routed event does.
            var down = new MouseEventArgs(button, Keyboard.Modifiers, at);
            for (Control p = c; p != null && !down.Handled; p = p.Parent) p.OnMouseDown(down);
            Forms.Mouse.Buttons = MouseButtons.None;
            MouseEv(c, c.OnMouseUp, at, button);
        }
        static PointF Center(Control c) => new PointF(c.Width / 2f, c.Height / 2f);

        public static string Click(string text) => Click(text, MouseButtons.Primary, false);
        /// <summary>As Click with the secondary button: down and up raised with MouseButtons.Alternate.</summary>
        public static string RightClick(string text) => Click(text, MouseButtons.Alternate, false);
        /// <summary>A click, then MouseDoubleClick and a second MouseUp, as Eto raises a double click.</summary>
        public static string DoubleClick(string text) => Click(text, MouseButtons.Primary, true);

        /// <summary>A key pressed in the top window: KeyDown goes to the focused control, then up its parents to the window
        /// until one marks it handled, as WPF routes it (names as in Keys, e.g. Delete, Escape).</summary>
        public static string Key(string name)
        {
            var w = TopWindow;
            if (w == null) return "no window is open";
            if (!Enum.TryParse<Keys>(name, true, out var key)) return $"no key named '{name}'";
            var e = new KeyEventArgs(key, KeyEventType.KeyDown);
            for (Control p = w.FocusedControl?.ParentWindow == w ? w.FocusedControl : w; p != null && !e.Handled; p = p.Parent) p.OnKeyDown(e);
            return null;
        }

        static string Click(string text, MouseButtons button, bool twice)
        {
            var w = TopWindow;
            if (w == null) return "no window is open";
            var rows = Rows(w);
            string qual = null, key = text;
            var cands = Candidates(rows, null, key);
            if (cands.Count == 0 && text.Contains('/')) { int k = text.LastIndexOf('/'); qual = text[..k]; key = text[(k + 1)..]; cands = Candidates(rows, qual, key); }
            Control Seg(string q, string k, bool exactCase = false) => rows.Where(r => r.Header == null && (q == null || InSection(r, q) || r.Items.OfType<Label>().Any(l => Same(l.Text, q))))
                .SelectMany(r => r.Items).FirstOrDefault(c => !(c is ListControl) && Options(c)?.Any(o => exactCase ? o == k : Same(o, k)) == true);
            // a segment option written as typed wins over a text that matches only when the case is ignored
            if (cands.Count == 0 || !cands.Any(c => KeyText(c).Trim() == key.Trim()) && Seg(qual, key, true) != null)
            {   // an option of a segmented control, clicked by its text (the whole text first: an option may hold a '/')
                var seg = Seg(null, text);
                if (seg != null) key = text; else seg = Seg(qual, key);
                if (seg == null) return $"nothing to click named '{text}' in '{w.Title}'";
                if (!seg.Enabled) return $"'{text}' is disabled";
                return Pick(seg, Options(seg).FindIndex(o => Same(o, key))) ? null : $"'{text}' cannot be clicked";
            }
            var c = cands[0];
            if (!c.Enabled) return $"'{text}' is disabled";
            if (button != MouseButtons.Primary || twice)
            {
                Press(c, Center(c), button);
                if (twice) { MouseEv(c, c.OnMouseDoubleClick, Center(c), button); MouseEv(c, c.OnMouseUp, Center(c), button); }
                return null;
            }
            switch (c)
            {
                case Button b: b.Focus(); b.PerformClick(); break;
                case CheckBox cb: cb.Focus(); cb.Checked = !(cb.Checked ?? false); break;
                default: Press(c, Center(c)); RaiseEvent(c, "Click"); break;
            }
            return null;
        }
        static string KeyText(Control c)
        {
            var t = TextOf(c);
            return string.IsNullOrEmpty(t) ? Tip(c) ?? "" : t.Replace("\r", "").Split('\n')[0];
        }
        static List<Control> Candidates(List<Row> rows, string qual, string key)
        {
            // a qualifier that is a row's label is looked for in that row first, then as a section or group
            if (qual != null && Candidates(rows.Where(r => r.Items.OfType<Label>().Any(l => Same(l.Text, qual))).ToList(), null, key) is { Count: > 0 } inRow) return inRow;
            var pool = rows.Where(r => r.Header == null && (qual == null || InSection(r, qual) || r.Items.OfType<Label>().Any(l => Same(l.Text, qual))))
                .SelectMany(r => r.Items).Where(c => c is Button || c is Label || c is CheckBox || string.IsNullOrEmpty(TextOf(c)) || Custom(c)).ToList();
            var exact = pool.Where(c => KeyText(c).Trim() == key.Trim()).ToList();
            if (exact.Count == 0) exact = pool.Where(c => Same(KeyText(c), key)).ToList();
            if (exact.Count > 0) return exact.OrderBy(c => c is Label ? 1 : 0).ToList();   // a button before the row label of the same text
            var pre = pool.Where(c => KeyText(c).Trim().StartsWith(key.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            return pre.Count == 1 ? pre : new List<Control>();
        }

        public static string Set(string label, string value)
        {
            var w = TopWindow;
            if (w == null) return "no window is open";
            var rows = Rows(w);
            // Name#n: the n-th settable control of the view counting from the one that Name names (#n alone: from the top)
            var all = rows.SelectMany(r => r.Items).Where(IsEditable).ToList();
            string name = label;
            int hash = label.LastIndexOf('#');
            if (hash < 0 || !int.TryParse(label[(hash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int n) || n < 1) n = 1;
            else name = label[..hash];
            var found = name.Length == 0 ? all.Take(1).ToList() : Find(rows, null, name);
            if (found.Count == 0 && name.Contains('/')) { int k = name.LastIndexOf('/'); found = Find(rows, name[..k], name[(k + 1)..]); }
            if (found.Count == 0) found = Above(rows, name);
            if (found.Count == 0 && name.Contains('/')) { int k = name.LastIndexOf('/'); found = Cell(rows, name[..k], name[(k + 1)..]); }
            if (found.Count == 0) return $"no field '{label}' in '{w.Title}'";
            if (found.Count > 1) return $"'{label}' names {found.Count} fields; write Section/{label}";
            var c = found[0];
            bool onOff = value.Trim().ToLowerInvariant() is "on" or "off";
            if (n > 1) c = all.ElementAtOrDefault(all.IndexOf(c) + n - 1);
            else if (onOff && c is not CheckBox && CheckBefore(rows, name) is CheckBox cb) c = cb;
            else if (!onOff && (c is CheckBox || Prop(c, "Checked") != null) && FieldAfter(rows, c) is Control f) c = f;
            if (c == null) return $"no field '{label}' in '{w.Title}'";
            if (!c.Enabled) return $"'{label}' is disabled";
            try { return SetValue(c, value); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }
        // "[ ] Scale [range]": a check box without a caption just before the label, the one that on/off sets.
        static CheckBox CheckBefore(List<Row> rows, string label) => rows.SelectMany(r => r.Items.Skip(1).Select((c, i) => (c, prev: r.Items[i])))
            .Where(x => x.c is Label l && Same(l.Text, label) && x.prev is CheckBox b && string.IsNullOrEmpty(b.Text)).Select(x => (CheckBox)x.prev).FirstOrDefault();
        // "[ ] Scale [range]" where the check box's own caption is the label: the field after it, the one a value (not on/off) sets.
        static Control FieldAfter(List<Row> rows, Control box) => rows.Where(r => r.Items.Contains(box)).Select(r => r.Items.Skip(r.Items.IndexOf(box) + 1).FirstOrDefault(IsEditable)).FirstOrDefault();
        // The first editable control after the matching label in its row (or the row's first), or a control labelled by itself.
        static List<Control> Find(List<Row> rows, string section, string label)
        {
            var res = new List<Control>();
            foreach (var r in rows.Where(r => r.Header == null && InSection(r, section)))
            {
                for (int i = 0; i < r.Items.Count; i++)
                {
                    var c = r.Items[i];
                    Control hit = null;
                    if (c is Label l && Same(l.Text, label))
                        hit = r.Items.Skip(i + 1).FirstOrDefault(IsEditable) ?? r.Items.FirstOrDefault(IsEditable);
                    else if (IsEditable(c) && (Same(Get(c, "Label") as string, label) || (Prop(c, "Checked") != null || c is CheckBox) && Same(TextOf(c), label)))
                        hit = c;
                    if (hit != null && !res.Contains(hit)) { res.Add(hit); break; }
                }
            }
            return res;
        }
        // A label alone on its row names the first editable control of the row below it; a caption in a row of captions, the first below it in its column.
        static List<Control> Above(List<Row> rows, string label)
        {
            var res = new List<Control>();
            for (int i = 0; i + 1 < rows.Count; i++)
            {
                var r = rows[i];
                int k = r.Header == null && r.Items.All(x => x is Label) ? r.Items.FindIndex(x => Same(((Label)x).Text, label)) : -1;
                if (k >= 0 && rows[i + 1].Items.Where((x, j) => r.Items.Count == 1 || rows[i + 1].Cols.ElementAtOrDefault(j) == r.Cols[k]).FirstOrDefault(IsEditable) is Control c) res.Add(c);
            }
            return res;
        }
        // Row/Column in a table: the control of the row labelled Row that stands under the header label Column of the nearest header row above it.
        static List<Control> Cell(List<Row> rows, string row, string column)
        {
            var res = new List<Control>();
            for (int i = 0; i < rows.Count; i++)
            {
                if (!rows[i].Items.OfType<Label>().Any(l => Same(l.Text, row))) continue;
                var head = rows.Take(i).LastOrDefault(r => r.Header == null && r.Items.Count > 1 && r.Items.All(x => x is Label));
                int k = head?.Items.FindIndex(x => Same(((Label)x).Text, column)) ?? -1;
                if (k >= 0 && k < rows[i].Items.Count && IsEditable(rows[i].Items[k])) res.Add(rows[i].Items[k]);
            }
            return res;
        }
        static string SetValue(Control c, string value)
        {
            var inv = CultureInfo.InvariantCulture;
            bool? OnOff() => value.Trim().ToLowerInvariant() switch { "on" or "true" or "yes" or "1" or "x" => true, "off" or "false" or "no" or "0" or "" => false, _ => null };
            switch (c)
            {
                case TextBox tb:
                    // The whole text is written in one assignment between Focus and Unfocus. Real
                    // Eto raises TextChanged for each key a user types, but here it sees a single
                    // change.
                    tb.Focus(); tb.Text = value; tb.Unfocus(); return null;
                case CheckBox cb:
                    if (OnOff() is not bool b) return $"say on or off, not '{value}'";
                    cb.Focus(); cb.Checked = b; return null;
                case Slider sl:
                    if (!int.TryParse(value, NumberStyles.Integer, inv, out var iv)) return $"'{value}' is not a whole number";
                    sl.Value = iv; return null;
                case NumericStepper ns:
                    if (!double.TryParse(value, NumberStyles.Float, inv, out var nv)) return $"'{value}' is not a number";
                    ns.Focus(); ns.Value = nv; return null;
            }
            var opts = Options(c);
            if (opts != null && Get(c, "IsToggle") is not true)
            {
                int i = opts.FindIndex(o => o == value);
                if (i < 0) i = opts.FindIndex(o => Same(o, value));
                if (i < 0) { var p = opts.Select((o, k) => (o, k)).Where(x => x.o.StartsWith(value, StringComparison.OrdinalIgnoreCase)).ToList(); if (p.Count == 1) i = p[0].k; }
                if (i < 0) return $"no option '{value}' (options: {string.Join(" | ", opts)})";
                return Pick(c, i) ? null : $"option '{value}' cannot be chosen";
            }
            if (Prop(c, "Checked") != null || opts != null)
            {
                if (OnOff() is not bool b) return $"say on or off, not '{value}'";
                string name = Prop(c, "Checked") != null ? "Checked" : "ToggleOn";
                if ((Get(c, name) is true) != b) Press(c, Center(c));
                if ((Get(c, name) is true) != b) Prop(c, name).SetValue(c, b);
                return null;
            }
            if (Prop(c, "LoValue") != null)
            {
                var parts = value.Split(new[] { "..", ",", " " }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, inv, out var lo) || !double.TryParse(parts[1], NumberStyles.Float, inv, out var hi))
                    return $"give a range as lo..hi, not '{value}'";
                var m = c.GetType().GetMethod("SetRange", new[] { typeof(double), typeof(double) });
                if (m != null) m.Invoke(c, new object[] { lo, hi }); else { Prop(c, "LoValue").SetValue(c, lo); Prop(c, "HiValue").SetValue(c, hi); }
                return null;
            }
            var vp = Prop(c, "Value");
            if (vp != null)
            {
                var t = Nullable.GetUnderlyingType(vp.PropertyType) ?? vp.PropertyType;
                if (t != typeof(Color) && EditBox(c) is TextBox box) return SetValue(box, value);
                object v;
                if (t == typeof(double) && double.TryParse(value, NumberStyles.Float, inv, out var d)) v = d;
                else if (t == typeof(int) && int.TryParse(value, NumberStyles.Integer, inv, out var n)) v = n;
                else if (t == typeof(DateTime) && DateTime.TryParse(value, inv, DateTimeStyles.None, out var dt)) v = dt;
                else if (t == typeof(Color) && Color.TryParse(value, out var col)) v = col;
                else if (t == typeof(string)) v = value;
                else return $"'{value}' is not a valid {t.Name}";
                vp.SetValue(c, v);
                RaiseEvent(c, "DragEnded");   // a typed entry ends as a drag does (ZNumberField commits that way)
                return null;
            }
            return $"the control in that row cannot be set";
        }
        // A value field that a user types into: clicked where it is drawn; the text box that the click focuses (in it or in a popup) is
        // where the text goes, so that the field's own parsing and commit run (null when no text box opens: the value is written as before).
        static TextBox EditBox(Control c)
        {
            var inner = c;
            while (inner is Panel { Content: { Visible: true } x }) inner = x;
            var before = TopWindow.FocusedControl;
            Press(inner, Center(c));
            return TopWindow.FocusedControl is TextBox box && box != before ? box : null;
        }
        // Choose option i as a click would: a custom drawn segment gets a press at that option's centre,
        // a composite one on the child segment holding it; otherwise SelectedIndex is set.
        static bool Pick(Control c, int i)
        {
            var opts = Options(c);
            if (c is Drawable)
            {
                Press(c, new PointF((i + 0.5f) * c.Width / opts.Count, c.Height / 2f));
                if (Get(c, "SelectedIndex") is int s && s == i) return true;
            }
            else if (c is Container k && Custom(c))
            {
                foreach (var ch in k.Children.Where(x => x is Drawable && Options(x) != null))
                {
                    int j = Options(ch).IndexOf(opts[i]);
                    if (j < 0) continue;
                    Pick(ch, j);
                    if (Get(c, "SelectedIndex") is int s && s == i) return true;
                }
            }
            var p = Prop(c, "SelectedIndex");
            if (p == null || !p.CanWrite) return false;
            p.SetValue(c, i);
            return true;
        }
    }
}
