// Stand-in for Eto.Forms controls and layouts: plain objects that keep properties, children and handlers; nothing is drawn.
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto.Forms
{
    public class Widget : IDisposable
    {
        // Never a native (WPF) object here, so the project's WPF-only paths are skipped.
        public virtual object ControlObject => null;
        public bool IsDisposed { get; private set; }
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) => IsDisposed = true;
    }

    // A Collection that tells its owner about items coming and going.
    public class HookedCollection<T> : Collection<T>
    {
        internal Action<T> Added, Removed;
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); Added?.Invoke(item); }
        protected override void SetItem(int index, T item) { Removed?.Invoke(this[index]); base.SetItem(index, item); Added?.Invoke(item); }
        protected override void RemoveItem(int index) { var old = this[index]; base.RemoveItem(index); Removed?.Invoke(old); }
        protected override void ClearItems() { var old = this.ToList(); base.ClearItems(); foreach (var o in old) Removed?.Invoke(o); }
    }

    public class Control : Widget
    {
        int _width = -1, _height = -1;
        bool _enabled = true, _visible = true;
        public Container Parent { get; internal set; }
        public Window ParentWindow { get { Control c = this; while (c != null && c is not Window) c = c.Parent; return c as Window; } }
        public bool Loaded { get; private set; }
        public string ToolTip { get; set; }
        public Color BackgroundColor { get; set; } = Colors.Transparent;
        public Cursor Cursor { get; set; }
        public virtual bool Visible { get => _visible; set => _visible = value; }
        public virtual bool Enabled
        {
            get => _enabled && (Parent?.Enabled ?? true);
            set { if (_enabled == value) return; _enabled = value; OnEnabledChanged(EventArgs.Empty); }
        }
        // Width/Height: the set value, or (never set) the size worked out from the content.
        public virtual int Width { get => _width >= 0 ? _width : (int)Math.Ceiling(EstimateSize().Width); set => SetSize(value, _height); }
        public virtual int Height { get => _height >= 0 ? _height : (int)Math.Ceiling(EstimateSize().Height); set => SetSize(_width, value); }
        public virtual Size Size { get => new Size(Width, Height); set => SetSize(value.Width, value.Height); }
        void SetSize(int w, int h)
        {
            if (w == _width && h == _height) return;
            _width = w; _height = h;
            OnSizeChanged(EventArgs.Empty);
        }
        internal bool WidthSet => _width >= 0;
        internal bool HeightSet => _height >= 0;
        public Point Location { get; internal set; }

        // Preferred size: set dimensions win; else the control's own estimate.
        public SizeF GetPreferredSize() => GetPreferredSize(new SizeF(float.PositiveInfinity, float.PositiveInfinity));
        public virtual SizeF GetPreferredSize(SizeF availableSize) => new SizeF(WidthSet ? _width : EstimateSize().Width, HeightSet ? _height : EstimateSize().Height);
        internal SizeF Preferred() => Visible ? new SizeF(WidthSet ? _width : EstimateSize().Width, HeightSet ? _height : EstimateSize().Height) : SizeF.Empty;
        protected internal virtual SizeF EstimateSize() => new SizeF(0, 0);

        public bool IsMouseCaptured { get; private set; }
        /// <summary>
        /// Always succeeds here and only sets the flag; in Eto, CaptureMouse asks the platform and
        /// can return false.
        /// </summary>
        public bool CaptureMouse() => IsMouseCaptured = true;
        public void ReleaseMouseCapture() => IsMouseCaptured = false;
        /// <summary>
        /// Does nothing in this stub, so no Paint is raised; in Eto, Invalidate schedules a repaint
        /// that raises Paint on a Drawable.
        /// </summary>
        public void Invalidate() { }
        public void Focus()
        {
            var w = ParentWindow;
            if (w == null || w.FocusedControl == this) return;
            var old = w.FocusedControl;
            w.FocusedControl = this;
            old?.OnLostFocus(EventArgs.Empty);
            OnGotFocus(EventArgs.Empty);
        }
        internal void Unfocus()
        {
            var w = ParentWindow;
            if (w == null || w.FocusedControl != this) return;
            w.FocusedControl = null;
            OnLostFocus(EventArgs.Empty);
        }
        // Screen position: the window's location plus the offsets of the parents (all zero in this stand-in's layout).
        public PointF PointToScreen(PointF point)
        {
            var w = ParentWindow;
            var o = w != null ? (PointF)w.Location : PointF.Empty;
            return new PointF(o.X + point.X + Location.X, o.Y + point.Y + Location.Y);
        }

        public event EventHandler<MouseEventArgs> MouseDown, MouseUp, MouseMove, MouseEnter, MouseLeave, MouseDoubleClick;
        public event EventHandler<KeyEventArgs> KeyDown;
        internal bool HasMouseDown => MouseDown != null;   // a panel with a handler is clickable (the host lists it)
        public event EventHandler<EventArgs> GotFocus, LostFocus, SizeChanged, EnabledChanged, Shown, Load, LoadComplete;
        protected internal virtual void OnMouseDown(MouseEventArgs e) => MouseDown?.Invoke(this, e);
        protected internal virtual void OnMouseUp(MouseEventArgs e) => MouseUp?.Invoke(this, e);
        protected internal virtual void OnMouseMove(MouseEventArgs e) => MouseMove?.Invoke(this, e);
        protected internal virtual void OnMouseEnter(MouseEventArgs e) => MouseEnter?.Invoke(this, e);
        protected internal virtual void OnMouseLeave(MouseEventArgs e) => MouseLeave?.Invoke(this, e);
        protected internal virtual void OnMouseDoubleClick(MouseEventArgs e) => MouseDoubleClick?.Invoke(this, e);
        protected internal virtual void OnKeyDown(KeyEventArgs e) => KeyDown?.Invoke(this, e);
        protected internal virtual void OnGotFocus(EventArgs e) => GotFocus?.Invoke(this, e);
        protected internal virtual void OnLostFocus(EventArgs e) => LostFocus?.Invoke(this, e);
        protected internal virtual void OnSizeChanged(EventArgs e) => SizeChanged?.Invoke(this, e);
        protected internal virtual void OnEnabledChanged(EventArgs e) => EnabledChanged?.Invoke(this, e);
        protected internal virtual void OnShown(EventArgs e) => Shown?.Invoke(this, e);
        protected internal virtual void OnLoad(EventArgs e) => Load?.Invoke(this, e);
        protected internal virtual void OnLoadComplete(EventArgs e) => LoadComplete?.Invoke(this, e);

        // Load then LoadComplete for this control and everything under it, as Eto does when a window shows
        // or when a control is added to a shown window.
        internal void RaiseLoad()
        {
            var all = this is Container c ? new[] { this }.Concat(c.Children).ToList() : new List<Control> { this };
            foreach (var x in all) x.OnLoad(EventArgs.Empty);
            foreach (var x in all) { x.Loaded = true; x.OnLoadComplete(EventArgs.Empty); }
        }
        internal void RaiseUnload()
        {
            var all = this is Container c ? new[] { this }.Concat(c.Children).ToList() : new List<Control> { this };
            foreach (var x in all) x.Loaded = false;
        }
    }

    public abstract class Container : Control
    {
        // The logical children (what the host walks).
        public abstract IEnumerable<Control> Controls { get; }
        public IEnumerable<Control> Children => Controls.Where(c => c != null).SelectMany(c => c is Container k ? new[] { c }.Concat(k.Children) : new[] { c });
        protected internal void Adopt(Control child)
        {
            if (child == null) return;
            child.Parent = this;
            if (Loaded && !child.Loaded) child.RaiseLoad();
        }
        protected internal void Release(Control child)
        {
            if (child == null || child.Parent != this) return;
            child.Unfocus();
            child.RaiseUnload();
            child.Parent = null;
        }
    }

    public class Panel : Container
    {
        Control _content;
        public Padding Padding { get; set; }
        public Size MinimumSize { get; set; }
        public virtual Control Content
        {
            get => _content;
            set { if (_content == value) return; Release(_content); _content = value; Adopt(value); }
        }
        public override IEnumerable<Control> Controls => _content == null ? Array.Empty<Control>() : new[] { _content };
        protected internal override SizeF EstimateSize()
        {
            var s = _content?.Preferred() ?? SizeF.Empty;
            return new SizeF(Math.Max(MinimumSize.Width, s.Width + Padding.Horizontal), Math.Max(MinimumSize.Height, s.Height + Padding.Vertical));
        }
    }

    public abstract class Layout : Container
    {
        public Padding Padding { get; set; }
    }

    public enum BorderType { Bezel, Line, None }

    public class ScrollEventArgs : EventArgs
    {
        public Point ScrollPosition { get; }
        public ScrollEventArgs(Point scrollPosition) { ScrollPosition = scrollPosition; }
    }

    public class Scrollable : Panel
    {
        Point _scroll;
        public BorderType Border { get; set; } = BorderType.Bezel;
        public bool ExpandContentWidth { get; set; } = true;
        Size ScrollSize => (Size)(Content?.Preferred() ?? SizeF.Empty);
        public Size ClientSize { get => new Size(Math.Max(0, Width - (Border == BorderType.None ? 0 : 2)), Math.Max(0, Height - (Border == BorderType.None ? 0 : 2))); set => Size = new Size(value.Width + (Border == BorderType.None ? 0 : 2), value.Height + (Border == BorderType.None ? 0 : 2)); }
        // Clamped to the scrollable range; a change raises Scroll as Eto does.
        public Point ScrollPosition
        {
            get => _scroll;
            set
            {
                var max = ScrollSize - ClientSize;
                var p = new Point(Math.Clamp(value.X, 0, Math.Max(0, max.Width)), Math.Clamp(value.Y, 0, Math.Max(0, max.Height)));
                if (p == _scroll) return;
                _scroll = p;
                OnScroll(new ScrollEventArgs(p));
            }
        }
        public event EventHandler<ScrollEventArgs> Scroll;
        protected virtual void OnScroll(ScrollEventArgs e) => Scroll?.Invoke(this, e);
        protected internal override SizeF EstimateSize() => new SizeF(200, 200);
    }

    public class GroupBox : Panel
    {
        public string Text { get; set; }
        protected internal override SizeF EstimateSize() { var s = base.EstimateSize(); return new SizeF(s.Width + 8, s.Height + 24); }
    }

    public class PaintEventArgs : EventArgs
    {
        /// <summary>
        /// Never set in this stub, because there is no constructor, so Graphics is always null; Eto
        /// builds PaintEventArgs with the Graphics that a Paint handler draws on.
        /// </summary>
        public Graphics Graphics { get; }
    }

    public class Drawable : Panel
    {
        public Drawable() { }
        public event EventHandler<PaintEventArgs> Paint;
        // With nothing inside, a drawable asks for 100 x 20 (so custom-drawn controls have room to hit).
        protected internal override SizeF EstimateSize() => Content == null ? new SizeF(100, 20) : base.EstimateSize();
        protected internal virtual void OnPaint(PaintEventArgs e) => Paint?.Invoke(this, e);
    }

    public enum SplitterFixedPanel { Panel1, Panel2, None }

    public class Splitter : Container
    {
        Control _p1, _p2;
        public Orientation Orientation { get; set; }
        public Control Panel1 { get => _p1; set { Release(_p1); _p1 = value; Adopt(value); } }
        public Control Panel2 { get => _p2; set { Release(_p2); _p2 = value; Adopt(value); } }
        public int Position { get; set; }
        public SplitterFixedPanel FixedPanel { get; set; }
        public override IEnumerable<Control> Controls => new[] { _p1, _p2 }.Where(c => c != null);
        protected internal override SizeF EstimateSize()
        {
            var a = _p1?.Preferred() ?? SizeF.Empty; var b = _p2?.Preferred() ?? SizeF.Empty;
            return Orientation == Orientation.Horizontal ? new SizeF(a.Width + b.Width + 4, Math.Max(a.Height, b.Height)) : new SizeF(Math.Max(a.Width, b.Width), a.Height + b.Height + 4);
        }
    }

    // ---- StackLayout ----
    public class StackLayoutItem
    {
        public Control Control { get; set; }
        public bool Expand { get; set; }
        public HorizontalAlignment? HorizontalAlignment { get; set; }
        public VerticalAlignment? VerticalAlignment { get; set; }
        public StackLayoutItem(Control control, bool expand = false) { Control = control; Expand = expand; }
        public StackLayoutItem(Control control, HorizontalAlignment? alignment, bool expand = false) { Control = control; HorizontalAlignment = alignment; Expand = expand; }
        public StackLayoutItem(Control control, VerticalAlignment? alignment, bool expand = false) { Control = control; VerticalAlignment = alignment; Expand = expand; }
        public static implicit operator StackLayoutItem(Control control) => new StackLayoutItem(control);
    }

    public class StackLayout : Layout
    {
        public Orientation Orientation { get; set; } = Orientation.Vertical;
        public int Spacing { get; set; }
        public HorizontalAlignment HorizontalContentAlignment { get; set; } = HorizontalAlignment.Left;
        public VerticalAlignment VerticalContentAlignment { get; set; } = VerticalAlignment.Top;
        public HookedCollection<StackLayoutItem> Items { get; }
        public StackLayout()
        {
            Items = new HookedCollection<StackLayoutItem> { Added = i => Adopt(i?.Control), Removed = i => { if (i?.Control != null && !Items.Any(x => x?.Control == i.Control)) Release(i.Control); } };
        }
        public override IEnumerable<Control> Controls => Items.Where(i => i?.Control != null).Select(i => i.Control);
        protected internal override SizeF EstimateSize()
        {
            var sizes = Controls.Where(c => c.Visible).Select(c => c.Preferred()).ToList();
            float gaps = Math.Max(0, sizes.Count - 1) * Spacing;
            return Orientation == Orientation.Horizontal
                ? new SizeF(sizes.Sum(s => s.Width) + gaps + Padding.Horizontal, (sizes.Count == 0 ? 0 : sizes.Max(s => s.Height)) + Padding.Vertical)
                : new SizeF((sizes.Count == 0 ? 0 : sizes.Max(s => s.Width)) + Padding.Horizontal, sizes.Sum(s => s.Height) + gaps + Padding.Vertical);
        }
    }

    // ---- TableLayout ----
    public class TableCell
    {
        Control _control;
        internal TableRow Row;
        public bool ScaleWidth { get; set; }
        public Control Control
        {
            get => _control;
            set { var owner = Row?.Owner; owner?.Release(_control); _control = value; owner?.Adopt(value); }
        }
        public TableCell() { }
        public TableCell(Control control, bool scaleWidth = false) { _control = control; ScaleWidth = scaleWidth; }
        public static implicit operator TableCell(Control control) => new TableCell(control);
    }

    public class TableRow
    {
        TableLayout _owner;
        public bool ScaleHeight { get; set; }
        public HookedCollection<TableCell> Cells { get; }
        internal TableLayout Owner
        {
            get => _owner;
            set { if (_owner == value) return; foreach (var c in Cells) _owner?.Release(c?.Control); _owner = value; foreach (var c in Cells) _owner?.Adopt(c?.Control); }
        }
        public TableRow()
        {
            Cells = new HookedCollection<TableCell>
            {
                Added = c => { if (c == null) return; c.Row = this; _owner?.Adopt(c.Control); },
                Removed = c => { if (c == null) return; if (c.Row == this) c.Row = null; _owner?.Release(c.Control); },
            };
        }
        public TableRow(params TableCell[] cells) : this() { foreach (var c in cells ?? Array.Empty<TableCell>()) Cells.Add(c); }
        public TableRow(IEnumerable<TableCell> cells) : this(cells?.ToArray()) { }
        public static implicit operator TableRow(Control control) => new TableRow(new TableCell(control));
    }

    public class TableLayout : Layout
    {
        public Size Spacing { get; set; }
        public HookedCollection<TableRow> Rows { get; }
        public TableLayout()
        {
            Rows = new HookedCollection<TableRow>
            {
                Added = r => { if (r != null) r.Owner = this; },
                Removed = r => { if (r != null && r.Owner == this) r.Owner = null; },
            };
        }
        public TableLayout(params TableRow[] rows) : this() { foreach (var r in rows ?? Array.Empty<TableRow>()) Rows.Add(r); }
        public override IEnumerable<Control> Controls => Rows.Where(r => r != null).SelectMany(r => r.Cells).Where(c => c?.Control != null).Select(c => c.Control);
        protected internal override SizeF EstimateSize()
        {
            var rows = Rows.Where(r => r != null).ToList();
            int cols = rows.Count == 0 ? 0 : rows.Max(r => r.Cells.Count);
            var colW = new float[cols];
            float h = 0;
            foreach (var r in rows)
            {
                float rh = 0;
                for (int i = 0; i < r.Cells.Count; i++)
                {
                    var s = r.Cells[i]?.Control?.Preferred() ?? SizeF.Empty;
                    colW[i] = Math.Max(colW[i], s.Width); rh = Math.Max(rh, s.Height);
                }
                h += rh;
            }
            return new SizeF(colW.Sum() + Math.Max(0, cols - 1) * Spacing.Width + Padding.Horizontal, h + Math.Max(0, rows.Count - 1) * Spacing.Height + Padding.Vertical);
        }
    }

    // ---- DynamicLayout: rows of controls (the code uses only Add, which starts a row, and AddRow) ----
    public class DynamicLayout : Layout
    {
        readonly List<List<Control>> _rows = new();
        public new Padding? Padding { get; set; }
        public Size? Spacing { get; set; }
        public IReadOnlyList<IReadOnlyList<Control>> Rows => _rows;
        /// <summary>
        /// The xscale and yscale arguments are ignored here and every call starts a new row; in Eto
        /// they control whether the control grows with the layout.
        /// </summary>
        public void Add(Control control, bool? xscale = null, bool? yscale = null) => AddRow(control);
        public void AddRow(params Control[] controls)
        {
            _rows.Add((controls ?? new Control[] { null }).ToList());
            foreach (var c in controls ?? Array.Empty<Control>()) Adopt(c);
        }
        public override IEnumerable<Control> Controls => _rows.SelectMany(r => r).Where(c => c != null);
        protected internal override SizeF EstimateSize()
        {
            var sp = Spacing ?? new Size(5, 5); var p = Padding ?? Eto.Drawing.Padding.Empty;
            var rows = _rows.Select(r => r.Where(c => c != null && c.Visible).Select(c => c.Preferred()).ToList()).Where(r => r.Count > 0).ToList();
            float w = rows.Select(r => r.Sum(x => x.Width) + (r.Count - 1) * sp.Width).DefaultIfEmpty(0).Max();
            float h = rows.Sum(r => r.Max(x => x.Height)) + Math.Max(0, rows.Count - 1) * sp.Height;
            return new SizeF(w + p.Horizontal, h + p.Vertical);
        }
    }

    // ---- Plain controls ----
    public abstract class TextControl : Control
    {
        string _text = "";
        public Color TextColor { get; set; } = Colors.Black;
        public Font Font { get; set; }
        public virtual string Text
        {
            get => _text;
            set { value ??= ""; if (_text == value) return; _text = value; OnTextChanged(EventArgs.Empty); }
        }
        public event EventHandler<EventArgs> TextChanged;
        protected virtual void OnTextChanged(EventArgs e) => TextChanged?.Invoke(this, e);
        protected SizeF TextSize() => (Font ?? SystemFonts.Default()).Measure(Text);
    }

    public enum WrapMode { None, Word, Character }
    public enum TextAlignment { Left, Center, Right }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum Orientation { Horizontal, Vertical }

    public class Label : TextControl
    {
        public WrapMode Wrap { get; set; } = WrapMode.Word;
        public TextAlignment TextAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Top;
        protected internal override SizeF EstimateSize() => TextSize();
    }

    public class Button : TextControl
    {
        public Size MinimumSize { get; set; } = new Size(80, 26);
        public event EventHandler<EventArgs> Click;
        protected virtual void OnClick(EventArgs e) => Click?.Invoke(this, e);
        internal void PerformClick() { if (Enabled) OnClick(EventArgs.Empty); }
        protected internal override SizeF EstimateSize() { var s = TextSize(); return new SizeF(Math.Max(MinimumSize.Width, s.Width + 16), Math.Max(MinimumSize.Height, s.Height + 8)); }
    }

    public class TextBox : TextControl
    {
        public string PlaceholderText { get; set; }
        public bool ReadOnly { get; set; }
        public TextAlignment TextAlignment { get; set; }
        /// <summary>
        /// Does nothing in this stub; in Eto, SelectAll selects the whole text of the box.
        /// </summary>
        public void SelectAll() { }
        protected internal override SizeF EstimateSize() => new SizeF(100, 22);
    }

    public class CheckBox : TextControl
    {
        bool? _checked = false;
        public bool? Checked
        {
            get => _checked;
            // A null value is stored as false here and this stub has no ThreeState property; Eto's
            // CheckBox keeps null as the indeterminate state when ThreeState is on.
            set { value ??= false; if (_checked == value) return; _checked = value; OnCheckedChanged(EventArgs.Empty); }
        }
        public event EventHandler<EventArgs> CheckedChanged;
        protected virtual void OnCheckedChanged(EventArgs e) => CheckedChanged?.Invoke(this, e);
        protected internal override SizeF EstimateSize() { var s = TextSize(); return new SizeF(s.Width + 20, Math.Max(16, s.Height)); }
    }

    public interface IListItem
    {
        string Text { get; set; }
        string Key { get; }
    }

    public class ListItem : IListItem
    {
        string _key;
        public string Text { get; set; }
        public string Key { get => _key ?? Text; set => _key = value; }
        public override string ToString() => Text;
    }

    public class ListItemCollection : HookedCollection<IListItem>
    {
        public void Add(string text) => Add(new ListItem { Text = text });
        public void Add(string text, string key) => Add(new ListItem { Text = text, Key = key });
    }

    public abstract class ListControl : Control
    {
        int _index = -1;
        IEnumerable<object> _dataStore;
        public ListItemCollection Items { get; }
        protected ListControl()
        {
            Items = new ListItemCollection { Added = _ => ItemsChanged(), Removed = _ => ItemsChanged() };
        }
        void ItemsChanged()
        {
            if (_dataStore != null) return;
            if (_index >= Items.Count) SetIndex(Items.Count - 1);
        }
        // The objects listed: DataStore when set, else Items.
        List<object> Objects => _dataStore != null ? _dataStore.ToList() : Items.Cast<object>().ToList();
        public IEnumerable<object> DataStore
        {
            get => _dataStore ?? Items;
            set { _dataStore = value; if (_index >= Objects.Count) SetIndex(Objects.Count - 1); }
        }
        public static string TextOf(object o) => o is IListItem li ? li.Text : o?.ToString() ?? "";
        static string KeyOf(object o) => o is IListItem li ? li.Key : o?.ToString();
        public IReadOnlyList<string> OptionTexts => Objects.Select(TextOf).ToList();
        public int SelectedIndex { get => _index; set => SetIndex(value); }
        void SetIndex(int value)
        {
            if (value < -1 || value >= Objects.Count) value = -1;
            if (value == _index) return;
            _index = value;
            OnSelectedIndexChanged(EventArgs.Empty);
            OnSelectedValueChanged(EventArgs.Empty);
        }
        public object SelectedValue
        {
            get { var o = Objects; return _index >= 0 && _index < o.Count ? o[_index] : null; }
            set => SetIndex(Objects.IndexOf(value));
        }
        public string SelectedKey
        {
            get => KeyOf(SelectedValue);
            set => SetIndex(Objects.FindIndex(o => KeyOf(o) == value));
        }
        public event EventHandler<EventArgs> SelectedIndexChanged, SelectedValueChanged;
        protected virtual void OnSelectedIndexChanged(EventArgs e) => SelectedIndexChanged?.Invoke(this, e);
        protected virtual void OnSelectedValueChanged(EventArgs e) => SelectedValueChanged?.Invoke(this, e);
    }

    public class DropDown : ListControl
    {
        public Font Font { get; set; }
        protected internal override SizeF EstimateSize()
        {
            var f = Font ?? SystemFonts.Default();
            return new SizeF(OptionTexts.Select(t => f.Measure(t).Width).DefaultIfEmpty(40).Max() + 30, 24);
        }
    }

    public class Slider : Control
    {
        int _value;
        public int MinValue { get; set; }
        public int MaxValue { get; set; } = 100;
        public int Value { get => _value; set { var v = Math.Clamp(value, MinValue, Math.Max(MinValue, MaxValue)); if (v == _value) return; _value = v; OnValueChanged(EventArgs.Empty); } }
        public event EventHandler<EventArgs> ValueChanged;
        protected virtual void OnValueChanged(EventArgs e) => ValueChanged?.Invoke(this, e);
        protected internal override SizeF EstimateSize() => new SizeF(120, 24);
    }

    public class NumericStepper : Control
    {
        double _value;
        public double MinValue { get; set; } = double.MinValue;
        public double MaxValue { get; set; } = double.MaxValue;
        public int DecimalPlaces { get; set; }
        public double Increment { get; set; } = 1;
        public double Value
        {
            get => _value;
            set { var v = Math.Round(Math.Clamp(value, MinValue, MaxValue), DecimalPlaces); if (v == _value) return; _value = v; OnValueChanged(EventArgs.Empty); }
        }
        public event EventHandler<EventArgs> ValueChanged;
        protected virtual void OnValueChanged(EventArgs e) => ValueChanged?.Invoke(this, e);
        protected internal override SizeF EstimateSize() => new SizeF(80, 22);
    }

    public class ImageView : Control
    {
        public Image Image { get; set; }
        protected internal override SizeF EstimateSize() => Image == null ? SizeF.Empty : (SizeF)Image.Size;
    }

    // ---- TreeView (Eto's older tree API) ----
    public interface ITreeItem
    {
        string Text { get; set; }
        bool Expanded { get; set; }
        ITreeItem Parent { get; set; }
    }
    public interface ITreeStore { int Count { get; } }

    public class TreeItemCollection : List<ITreeItem>, ITreeStore { }

    public class TreeItem : ITreeItem, ITreeStore
    {
        public string Text { get; set; }
        public bool Expanded { get; set; }
        public ITreeItem Parent { get; set; }
        public TreeItemCollection Children { get; } = new();
        public int Count => Children.Count;
        public override string ToString() => Text;
    }

    public class TreeView : Control
    {
        ITreeItem _selected;
        public ITreeStore DataStore { get; set; }
        public ITreeItem SelectedItem
        {
            get => _selected;
            set { if (_selected == value) return; _selected = value; OnSelectionChanged(EventArgs.Empty); }
        }
        public event EventHandler<EventArgs> SelectionChanged;
        protected virtual void OnSelectionChanged(EventArgs e) => SelectionChanged?.Invoke(this, e);
        protected internal override SizeF EstimateSize() => new SizeF(150, 200);
    }
}
