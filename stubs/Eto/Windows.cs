// Stand-in for Eto.Forms windows, dialogs, message boxes, Application, UITimer, mouse/keyboard/screen: run through EtoHost.
using System.ComponentModel;
using Eto.Drawing;

namespace Eto.Forms
{
    public enum WindowStyle { Default, None, Utility }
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
        public WindowStyle WindowStyle { get; set; }
        public new Point Location
        {
            get => _location;
            set { if (_location == value) return; _location = value; OnLocationChanged(EventArgs.Empty); }
        }
        public Rectangle Bounds => new Rectangle(Location, Size);
        // Client area: the window size less a 30 px title bar and 1 px frame.
        public Size ClientSize { get => new Size(Math.Max(0, Width - 2), Math.Max(0, Height - 31)); set => Size = new Size(value.Width + 2, value.Height + 31); }
        public override bool Visible
        {
            get => _visible;
            set { if (value && !IsShown && this is Form f) { f.Show(); return; } _visible = value; }
        }
        public event EventHandler<EventArgs> Closed, LocationChanged;
        public event EventHandler<CancelEventArgs> Closing;
        protected internal virtual void OnClosed(EventArgs e) => Closed?.Invoke(this, e);
        protected internal virtual void OnClosing(CancelEventArgs e) => Closing?.Invoke(this, e);
        protected virtual void OnLocationChanged(EventArgs e) => LocationChanged?.Invoke(this, e);
        public void BringToFront() { if (IsShown && !IsClosed) EtoHost.Raise(this); }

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
            if (IsShown) EtoHost.Closed(this);
            return true;
        }
        public virtual void Close() => CloseCore();
        protected internal override SizeF EstimateSize() { var s = base.EstimateSize(); return new SizeF(s.Width + 2, s.Height + 31); }
    }

    public class Form : Window
    {
        public Form() { }
        public void Show() => ShowCore();
    }

    public class Dialog : Window
    {
        public Button DefaultButton { get; set; }
        public Button AbortButton { get; set; }
        public Dialog() { Minimizable = false; Maximizable = false; }
        // Modal: the host's ModalRunner drives the UI until the dialog closes (with no runner it returns at once).
        protected void RunModal(Control owner)
        {
            if (owner != null) Owner = owner as Window ?? owner.ParentWindow;
            ShowCore();
            EtoHost.ModalRunner?.Invoke(this);
            if (!IsClosed) { IsClosed = true; Visible = false; RaiseUnload(); OnClosed(EventArgs.Empty); EtoHost.Closed(this); }
        }
        public void ShowModal(Control owner) => RunModal(owner);
    }

    public class Dialog<T> : Dialog
    {
        public T Result { get; set; }
        public new T ShowModal(Control owner) { RunModal(owner); return Result; }
        public void Close(T result) { Result = result; Close(); }
    }

    public class Application
    {
        static Application _instance;
        internal readonly System.Collections.Concurrent.ConcurrentQueue<Action> Queue = new();   // background tasks queue too
        public static Application Instance => _instance ??= new Application();
        public Application() { _instance ??= this; }
        public void AsyncInvoke(Action action) { if (action != null) Queue.Enqueue(action); }
        public void Open(string url) { }   // no browser here
    }

    // Ticks only when the host advances the virtual clock (EtoHost.FireNextTimer).
    public class UITimer : Widget
    {
        double _interval = 1;
        internal double Due;
        internal long Seq;
        public UITimer() { }
        public double Interval { get => _interval; set { _interval = Math.Max(0, value); if (Started) Due = Math.Round(EtoHost.Now + _interval, 9); } }
        public bool Started { get; private set; }
        public event EventHandler<EventArgs> Elapsed;
        protected virtual void OnElapsed(EventArgs e) => Elapsed?.Invoke(this, e);
        internal void Fire() { Due = Math.Round(EtoHost.Now + _interval, 9); OnElapsed(EventArgs.Empty); }
        public void Start() { Started = true; Due = Math.Round(EtoHost.Now + _interval, 9); EtoHost.TimerStarted(this); }
        public void Stop() { Started = false; EtoHost.TimerStopped(this); }
        protected override void Dispose(bool disposing) { Stop(); base.Dispose(disposing); }
    }

    public static class MessageBox
    {
        /// <summary>
        /// With no handler set, every box answers Ok at once, and the parent, type and default
        /// button are dropped; Eto instead shows a modal box and returns the button the user
        /// pressed.
        /// </summary>
        static DialogResult Ask(string text, string caption, MessageBoxButtons buttons)
            => EtoHost.MessageBoxHandler?.Invoke(text ?? "", caption ?? "", buttons) ?? DialogResult.Ok;
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxType type = MessageBoxType.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Default) => Ask(text, caption, buttons);
        public static DialogResult Show(Control parent, string text, string caption, MessageBoxType type = MessageBoxType.Information) => Ask(text, caption, MessageBoxButtons.OK);
        public static DialogResult Show(Control parent, string text, string caption, MessageBoxButtons buttons, MessageBoxType type = MessageBoxType.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Default) => Ask(text, caption, buttons);
    }

    public abstract class CommonDialog : Widget
    {
        public string Title { get; set; }
        public abstract DialogResult ShowDialog(Control parent);
    }

    public class FileFilter
    {
        public string Name { get; set; }
        public string[] Extensions { get; set; }
        public FileFilter(string name, params string[] extensions) { Name = name; Extensions = extensions; }
        public override string ToString() => $"{Name} ({string.Join(";", Extensions ?? Array.Empty<string>())})";
    }

    public abstract class FileDialog : CommonDialog
    {
        public string FileName { get; set; }
        public HookedCollection<FileFilter> Filters { get; } = new();
        protected abstract string Kind { get; }
        public override DialogResult ShowDialog(Control parent)
        {
            var desc = $"{Kind}: {Title}" + (Filters.Count > 0 ? $" [{string.Join(", ", Filters)}]" : "") + (string.IsNullOrEmpty(FileName) ? "" : $" (file: {FileName})");
            // With no handler, the dialog gives Cancel at once and the parent is ignored; Eto
            // instead shows the platform's file dialog.
            var path = EtoHost.FileDialogHandler?.Invoke(desc);
            if (path == null) return DialogResult.Cancel;
            FileName = path;
            return DialogResult.Ok;
        }
    }

    public class OpenFileDialog : FileDialog
    {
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
        public Color Color { get; set; }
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
        None = 0, H = 8, Escape = 0x40, Enter, Delete, End, Up, Down,
        Shift = 0x1000, Control = 0x2000, Alt = 0x4000,
        ModifierMask = Shift | Control | Alt,
    }

    [Flags] public enum MouseButtons { None = 0, Primary = 1, Alternate = 2, Middle = 4 }

    public enum KeyEventType { KeyDown, KeyUp }

    public class KeyEventArgs : EventArgs
    {
        /// <summary>
        /// The key character is dropped here, while Eto's KeyEventArgs keeps it as KeyChar.
        /// </summary>
        public KeyEventArgs(Keys keyData, KeyEventType keyEventType, char? keyChar = null) { KeyData = keyData; KeyEventType = keyEventType; }
        public Keys KeyData { get; }
        public KeyEventType KeyEventType { get; }
        public Keys Key => KeyData & ~Keys.ModifierMask;
        public bool Handled { get; set; }
    }

    public class MouseEventArgs : EventArgs
    {
        /// <summary>
        /// Delta and pressure are dropped here, while Eto's MouseEventArgs exposes both as Delta
        /// and Pressure.
        /// </summary>
        public MouseEventArgs(MouseButtons buttons, Keys modifiers, PointF location, SizeF? delta = null, float pressure = 1f)
        { Buttons = buttons; Modifiers = modifiers; Location = location; }
        public MouseButtons Buttons { get; }
        public Keys Modifiers { get; }
        public PointF Location { get; }
        public bool Handled { get; set; }
    }

    public static class Keyboard
    {
        /// <summary>
        /// This holds whatever is assigned to it, while Eto's Keyboard.Modifiers is read-only and
        /// reports the modifier keys currently held.
        /// </summary>
        public static Keys Modifiers { get; set; }
    }

    public static class Mouse
    {
        public static PointF Position { get; set; } = new PointF(600, 400);
        public static MouseButtons Buttons { get; set; }
    }

    // One virtual 1920x1080 screen with a 40 px task bar.
    public class Screen
    {
        public RectangleF Bounds { get; }
        public RectangleF WorkingArea { get; }
        Screen(RectangleF bounds) { Bounds = bounds; WorkingArea = new RectangleF(bounds.X, bounds.Y, bounds.Width, bounds.Height - 40); }
        public static Screen PrimaryScreen { get; } = new Screen(new RectangleF(0, 0, 1920, 1080));
        /// <summary>
        /// Any point gives the one primary screen, while Eto returns the screen that contains the
        /// point.
        /// </summary>
        public static Screen FromPoint(PointF point) => PrimaryScreen;
    }

    public class Clipboard : Widget
    {
        static Clipboard _instance;
        public static Clipboard Instance => _instance ??= new Clipboard();
        /// <summary>
        /// The text lives only in this object, while Eto's Clipboard reads and writes the system
        /// clipboard.
        /// </summary>
        public string Text { get; set; }

    }

    public class Cursor : Widget
    {
        public string Name { get; }
        internal Cursor(string name) { Name = name; }
        public override string ToString() => Name;
    }

    public static class Cursors
    {
        public static Cursor Pointer { get; } = new Cursor("Pointer");
        public static Cursor Move { get; } = new Cursor("Move");
        public static Cursor IBeam { get; } = new Cursor("IBeam");
    }
}
