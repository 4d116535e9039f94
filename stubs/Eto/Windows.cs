// Stand-in for Eto.Forms windows, dialogs, message boxes, Application, UITimer, mouse/keyboard/screen: run through EtoHost.
using System.ComponentModel;
using Eto.Drawing;

namespace Eto.Forms
{
    public enum WindowStyle { Default, None, Utility }
    public enum WindowState { Normal, Maximized, Minimized }
    public enum DialogDisplayMode { Default, Attached, Separate, Navigation }
    public enum DialogResult { None, Ok, Cancel, Yes, No, Abort, Ignore, Retry }
    public enum MessageBoxButtons { OK, OKCancel, YesNo, YesNoCancel }
    public enum MessageBoxType { Information, Warning, Error, Question }
    public enum MessageBoxDefaultButton { Default, OK, Yes, No, Cancel }

    public abstract class Window : Panel
    {
        bool _visible;
        Point _location;
        string _title = "";
        internal Control FocusedControl;
        internal bool IsShown, IsClosed;
        public string Title { get => _title; set => _title = value ?? ""; }
        public Window Owner { get; set; }
        public bool Topmost { get; set; }
        public bool Resizable { get; set; } = true;
        public bool Minimizable { get; set; } = true;
        public bool Maximizable { get; set; } = true;
        public bool ShowInTaskbar { get; set; } = true;
        public bool AutoSize { get; set; }
        public bool Closeable { get; set; } = true;
        public double Opacity { get; set; } = 1;
        public Icon Icon { get; set; }
        public WindowStyle WindowStyle { get; set; }
        WindowState _state;
        public WindowState WindowState { get => _state; set { if (_state == value) return; _state = value; WindowStateChanged?.Invoke(this, EventArgs.Empty); } }
        public new Point Location
        {
            get => _location;
            set { if (_location == value) return; _location = value; OnLocationChanged(EventArgs.Empty); }
        }
        public new Rectangle Bounds { get => new Rectangle(_location, Size); set { Location = value.Location; Size = value.Size; } }
        // Client area: the window size less a 30 px title bar and 1 px frame.
        public Size ClientSize { get => new Size(Math.Max(0, Width - 2), Math.Max(0, Height - 31)); set => Size = new Size(value.Width + 2, value.Height + 31); }
        public Screen Screen => Screen.FromPoint(_location);
        public float LogicalPixelSize => 1f;
        public override bool Visible
        {
            get => _visible;
            set { if (value && !IsShown && this is Form f) { f.Show(); return; } _visible = value; }
        }
        public event EventHandler<EventArgs> Closed, LocationChanged, WindowStateChanged;
        public event EventHandler<CancelEventArgs> Closing;
        protected internal virtual void OnClosed(EventArgs e) => Closed?.Invoke(this, e);
        protected internal virtual void OnClosing(CancelEventArgs e) => Closing?.Invoke(this, e);
        protected virtual void OnLocationChanged(EventArgs e) => LocationChanged?.Invoke(this, e);
        public void BringToFront() { if (IsShown && !IsClosed) EtoHost.Raise(this); }
        public void SendToBack() { }
        public void Minimize() => WindowState = WindowState.Minimized;
        public void Maximize() => WindowState = WindowState.Maximized;

        // Show: Load/LoadComplete over the tree, visible, Shown; then the host hears of it.
        internal void ShowCore()
        {
            if (IsShown && !IsClosed) { _visible = true; BringToFront(); return; }
            IsShown = true; IsClosed = false;
            RaiseLoad();
            _visible = true;
            EtoHost.Opened(this);
            foreach (var c in new Control[] { this }.Concat(Children).ToList()) c.OnShown(EventArgs.Empty);
            EtoHost.AfterShown(this);
        }
        // Close: Closing (cancellable), then Closed; returns false when cancelled.
        internal bool CloseCore()
        {
            if (IsClosed) return true;
            var args = new CancelEventArgs();
            OnClosing(args);
            if (args.Cancel) return false;
            IsClosed = true; _visible = false;
            RaiseUnload();
            OnClosed(EventArgs.Empty);
            EtoHost.Closed(this);
            return true;
        }
        public virtual void Close() => CloseCore();
        protected internal override SizeF EstimateSize() { var s = base.EstimateSize(); return new SizeF(s.Width + 2, s.Height + 31); }
    }

    public class Form : Window
    {
        public bool ShowActivated { get; set; } = true;
        public Form() { }
        public Form(Control content) { Content = content; }
        public void Show() => ShowCore();
    }

    public class Dialog : Window
    {
        public Button DefaultButton { get; set; }
        public Button AbortButton { get; set; }
        public DialogDisplayMode DisplayMode { get; set; }
        public Dialog() { Minimizable = false; Maximizable = false; }
        // Modal: the host's ModalRunner drives the UI until the dialog closes (with no runner it returns at once).
        protected void RunModal(Control owner)
        {
            if (owner != null) Owner = owner as Window ?? owner.ParentWindow;
            ShowCore();
            EtoHost.ModalRunner?.Invoke(this);
            if (!IsClosed) { IsClosed = true; Visible = false; RaiseUnload(); OnClosed(EventArgs.Empty); EtoHost.Closed(this); }
        }
        public void ShowModal() => RunModal(null);
        public void ShowModal(Control owner) => RunModal(owner);
        public Task ShowModalAsync() { RunModal(null); return Task.CompletedTask; }
        public Task ShowModalAsync(Control owner) { RunModal(owner); return Task.CompletedTask; }
    }

    public class Dialog<T> : Dialog
    {
        public T Result { get; set; }
        public new T ShowModal() { RunModal(null); return Result; }
        public new T ShowModal(Control owner) { RunModal(owner); return Result; }
        public new Task<T> ShowModalAsync() => Task.FromResult(ShowModal());
        public new Task<T> ShowModalAsync(Control owner) => Task.FromResult(ShowModal(owner));
        public void Close(T result) { Result = result; Close(); }
    }

    public class Application
    {
        static Application _instance;
        internal readonly Queue<Action> Queue = new();
        public static Application Instance => _instance ??= new Application();
        public Application() { _instance ??= this; }
        public Form MainForm { get; set; }
        public string Name { get; set; } = "Rhino";
        public IEnumerable<Window> Windows => EtoHost.OpenWindows;
        public void Invoke(Action action) => action();
        public T Invoke<T>(Func<T> func) => func();
        public void AsyncInvoke(Action action) { if (action != null) Queue.Enqueue(action); }
        public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
        public Task<T> InvokeAsync<T>(Func<T> func) => Task.FromResult(func());
        public void EnsureUIThread() { }
        public bool IsUIThread => true;
    }

    // Ticks only when the host advances the virtual clock (EtoHost.FireNextTimer).
    public class UITimer : Widget
    {
        double _interval = 1;
        internal double Due;
        internal long Seq;
        public UITimer() { }
        public UITimer(EventHandler<EventArgs> elapsed) { Elapsed += elapsed; }
        public double Interval { get => _interval; set { _interval = Math.Max(0, value); if (Started) Due = EtoHost.Now + _interval; } }
        public bool Started { get; private set; }
        public event EventHandler<EventArgs> Elapsed;
        protected virtual void OnElapsed(EventArgs e) => Elapsed?.Invoke(this, e);
        internal void Fire() { Due = EtoHost.Now + _interval; OnElapsed(EventArgs.Empty); }
        public void Start() { Started = true; Due = EtoHost.Now + _interval; EtoHost.TimerStarted(this); }
        public void Stop() { Started = false; EtoHost.TimerStopped(this); }
        protected override void Dispose(bool disposing) { Stop(); base.Dispose(disposing); }
    }

    public static class MessageBox
    {
        static DialogResult Ask(string text, string caption, MessageBoxButtons buttons)
            => EtoHost.MessageBoxHandler?.Invoke(text ?? "", caption ?? "", buttons) ?? DialogResult.Ok;
        public static DialogResult Show(string text, MessageBoxType type = MessageBoxType.Information) => Ask(text, null, MessageBoxButtons.OK);
        public static DialogResult Show(string text, string caption, MessageBoxType type = MessageBoxType.Information) => Ask(text, caption, MessageBoxButtons.OK);
        public static DialogResult Show(string text, MessageBoxButtons buttons, MessageBoxType type = MessageBoxType.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Default) => Ask(text, null, buttons);
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxType type = MessageBoxType.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Default) => Ask(text, caption, buttons);
        public static DialogResult Show(Control parent, string text, MessageBoxType type = MessageBoxType.Information) => Ask(text, null, MessageBoxButtons.OK);
        public static DialogResult Show(Control parent, string text, string caption, MessageBoxType type = MessageBoxType.Information) => Ask(text, caption, MessageBoxButtons.OK);
        public static DialogResult Show(Control parent, string text, MessageBoxButtons buttons, MessageBoxType type = MessageBoxType.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Default) => Ask(text, null, buttons);
        public static DialogResult Show(Control parent, string text, string caption, MessageBoxButtons buttons, MessageBoxType type = MessageBoxType.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Default) => Ask(text, caption, buttons);
    }

    public abstract class CommonDialog : Widget
    {
        public string Title { get; set; }
        public abstract DialogResult ShowDialog(Control parent);
        public DialogResult ShowDialog() => ShowDialog(null);
    }

    public class FileFilter
    {
        public string Name { get; set; }
        public string[] Extensions { get; set; }
        public FileFilter() { }
        public FileFilter(string name, params string[] extensions) { Name = name; Extensions = extensions; }
        public override string ToString() => $"{Name} ({string.Join(";", Extensions ?? Array.Empty<string>())})";
    }

    public abstract class FileDialog : CommonDialog
    {
        public string FileName { get; set; }
        public Uri Directory { get; set; }
        public HookedCollection<FileFilter> Filters { get; } = new();
        public int CurrentFilterIndex { get; set; }
        public FileFilter CurrentFilter { get => CurrentFilterIndex >= 0 && CurrentFilterIndex < Filters.Count ? Filters[CurrentFilterIndex] : null; set => CurrentFilterIndex = Filters.IndexOf(value); }
        public bool CheckFileExists { get; set; }
        protected abstract string Kind { get; }
        public override DialogResult ShowDialog(Control parent)
        {
            var desc = $"{Kind}: {Title}" + (Filters.Count > 0 ? $" [{string.Join(", ", Filters)}]" : "") + (string.IsNullOrEmpty(FileName) ? "" : $" (file: {FileName})");
            var path = EtoHost.FileDialogHandler?.Invoke(desc);
            if (path == null) return DialogResult.Cancel;
            FileName = path;
            return DialogResult.Ok;
        }
    }

    public class OpenFileDialog : FileDialog
    {
        public bool MultiSelect { get; set; }
        public IEnumerable<string> Filenames => FileName == null ? Array.Empty<string>() : new[] { FileName };
        protected override string Kind => "Open file";
    }

    public class SaveFileDialog : FileDialog
    {
        protected override string Kind => "Save file";
    }

    public class SelectFolderDialog : CommonDialog
    {
        public string Directory { get; set; }
        public override DialogResult ShowDialog(Control parent)
        {
            var path = EtoHost.FileDialogHandler?.Invoke($"Select folder: {Title}" + (string.IsNullOrEmpty(Directory) ? "" : $" (folder: {Directory})"));
            if (path == null) return DialogResult.Cancel;
            Directory = path;
            return DialogResult.Ok;
        }
    }

    public class ColorDialog : CommonDialog
    {
        Color _color;
        public bool AllowAlpha { get; set; }
        public Color Color { get => _color; set { if (_color == value) return; _color = value; ColorChanged?.Invoke(this, EventArgs.Empty); } }
        public event EventHandler<EventArgs> ColorChanged;
        public override DialogResult ShowDialog(Control parent)
        {
            var c = EtoHost.ColorDialogHandler?.Invoke(Color);
            if (c == null) return DialogResult.Cancel;
            Color = c.Value;
            return DialogResult.Ok;
        }
    }

    [Flags]
    public enum Keys
    {
        None = 0,
        A = 1, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        D0 = 0x20, D1, D2, D3, D4, D5, D6, D7, D8, D9,
        Escape = 0x40, Enter, Tab, Space, Backspace, Delete, Insert, Home, End, PageUp, PageDown, Up, Down, Left, Right,
        F1 = 0x60, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Shift = 0x1000, Control = 0x2000, Alt = 0x4000, Application = 0x8000,
        ModifierMask = Shift | Control | Alt | Application,
    }

    [Flags] public enum MouseButtons { None = 0, Primary = 1, Alternate = 2, Middle = 4 }

    public enum KeyEventType { KeyDown, KeyUp }

    public class KeyEventArgs : EventArgs
    {
        public KeyEventArgs(Keys keyData, KeyEventType keyEventType, char? keyChar = null) { KeyData = keyData; KeyEventType = keyEventType; KeyChar = keyChar ?? '\0'; }
        public Keys KeyData { get; }
        public KeyEventType KeyEventType { get; }
        public char KeyChar { get; }
        public bool IsChar => KeyChar != '\0';
        public Keys Key => KeyData & ~Keys.ModifierMask;
        public Keys Modifiers => KeyData & Keys.ModifierMask;
        public bool Shift => Modifiers.HasFlag(Keys.Shift);
        public bool Control => Modifiers.HasFlag(Keys.Control);
        public bool Alt => Modifiers.HasFlag(Keys.Alt);
        public bool Handled { get; set; }
    }

    public class MouseEventArgs : EventArgs
    {
        public MouseEventArgs(MouseButtons buttons, Keys modifiers, PointF location, SizeF? delta = null, float pressure = 1f)
        { Buttons = buttons; Modifiers = modifiers; Location = location; Delta = delta ?? SizeF.Empty; Pressure = pressure; }
        public MouseButtons Buttons { get; }
        public Keys Modifiers { get; }
        public PointF Location { get; }
        public SizeF Delta { get; }
        public float Pressure { get; }
        public bool Handled { get; set; }
    }

    public static class Keyboard
    {
        public static Keys Modifiers { get; set; }
        public static bool IsKeyLocked(Keys key) => false;
    }

    public static class Mouse
    {
        public static PointF Position { get; set; } = new PointF(600, 400);
        public static MouseButtons Buttons { get; set; }
        public static bool IsSupported => true;
    }

    // One virtual 1920x1080 screen with a 40 px task bar.
    public class Screen
    {
        public RectangleF Bounds { get; }
        public RectangleF WorkingArea { get; }
        public float Scale => 1f;
        public float RealScale => 1f;
        public float DPI => 96f;
        public float LogicalPixelSize => 1f;
        public bool IsPrimary => this == PrimaryScreen;
        Screen(RectangleF bounds) { Bounds = bounds; WorkingArea = new RectangleF(bounds.X, bounds.Y, bounds.Width, bounds.Height - 40); }
        public static Screen PrimaryScreen { get; } = new Screen(new RectangleF(0, 0, 1920, 1080));
        public static IEnumerable<Screen> Screens => new[] { PrimaryScreen };
        public static RectangleF DisplayBounds => PrimaryScreen.Bounds;
        public static Screen FromPoint(PointF point) => PrimaryScreen;
        public static Screen FromRectangle(RectangleF rect) => PrimaryScreen;
    }

    public class Clipboard : Widget
    {
        static Clipboard _instance;
        public static Clipboard Instance => _instance ??= new Clipboard();
        public string Text { get; set; }
        public Image Image { get; set; }
        public void Clear() { Text = null; Image = null; }
    }

    public enum CursorType { Default, Arrow, Crosshair, Pointer, Move, IBeam, VerticalSplit, HorizontalSplit, SizeAll, SizeLeft, SizeTop, SizeRight, SizeBottom }

    public class Cursor : Widget
    {
        public CursorType Type { get; }
        public Cursor(CursorType type) { Type = type; }
        public override string ToString() => Type.ToString();
    }

    public static class Cursors
    {
        public static Cursor Default { get; } = new Cursor(CursorType.Default);
        public static Cursor Arrow { get; } = new Cursor(CursorType.Arrow);
        public static Cursor Crosshair { get; } = new Cursor(CursorType.Crosshair);
        public static Cursor Pointer { get; } = new Cursor(CursorType.Pointer);
        public static Cursor Move { get; } = new Cursor(CursorType.Move);
        public static Cursor IBeam { get; } = new Cursor(CursorType.IBeam);
        public static Cursor VerticalSplit { get; } = new Cursor(CursorType.VerticalSplit);
        public static Cursor HorizontalSplit { get; } = new Cursor(CursorType.HorizontalSplit);
    }
}
