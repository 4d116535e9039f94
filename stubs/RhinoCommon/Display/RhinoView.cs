// Stand-in for RhinoCommon: Rhino.Display.RhinoView (a view window with one viewport) and its static events.
#pragma warning disable CA1416 // System.Drawing runs on Linux here (libgdiplus, System.Drawing.EnableUnixSupport)
using Rhino.DocObjects.Tables;

namespace Rhino.Display
{
    public class RhinoView
    {
        readonly ViewTable _table;
        System.Drawing.Size _size;

        internal RhinoView(ViewTable table, string title, DefinedViewportProjection projection, System.Drawing.Rectangle bounds, bool floating)
        {
            _table = table;
            Floating = floating;
            _size = new System.Drawing.Size(Math.Max(1, bounds.Width), Math.Max(1, bounds.Height));
            MainViewport = new RhinoViewport(this, title, projection, _size.Width, _size.Height);
        }

        public RhinoDoc Document => _table?.Document;
        public RhinoViewport MainViewport { get; }
        /// <summary>A model view has a single viewport, so the active one is the main one.</summary>
        public RhinoViewport ActiveViewport => MainViewport;
        public Guid ActiveViewportID => ActiveViewport.Id;
        public bool Floating { get; }
        bool _closed;

        /// <summary>Client size; setting it resizes the viewport (aspect follows) and raises Modified.</summary>
        public System.Drawing.Size Size
        {
            get => _size;
            set
            {
                if (value.Width <= 0 || value.Height <= 0 || value == _size) return;
                _size = value;
                MainViewport.SetSize(value.Width, value.Height);
                Modified?.Invoke(this, new ViewEventArgs(this));
            }
        }

        /// <summary>Marks the view for redrawing; the host draws it when it pumps.</summary>
        public void Redraw() { Dirty = true; }

        internal bool Dirty { get; set; } = true;

        /// <summary>The last frame drawn in this view, or null before the first draw.</summary>
        internal DisplayPipeline LastFrame { get; set; }

        public bool Close()
        {
            if (_closed) return false;
            _closed = true;
            _table?.Remove(this);
            Destroy?.Invoke(this, new ViewEventArgs(this));
            return true;
        }

        /// <summary>Nothing is rendered here: a white bitmap of the asked size.</summary>
        public System.Drawing.Bitmap CaptureToBitmap(System.Drawing.Size size, bool grid, bool worldAxes, bool cplaneAxes)
        {
            if (size.Width <= 0 || size.Height <= 0) return null;
            var bmp = new System.Drawing.Bitmap(size.Width, size.Height);
            using (var g = System.Drawing.Graphics.FromImage(bmp)) g.Clear(System.Drawing.Color.White);
            return bmp;
        }

        public override string ToString() => MainViewport.Name;

        public static event EventHandler<ViewEventArgs> Create;
        public static event EventHandler<ViewEventArgs> Destroy;
        public static event EventHandler<ViewEventArgs> SetActive;
        public static event EventHandler<ViewEventArgs> Modified;

        internal static void RaiseCreate(RhinoView view) => Create?.Invoke(view, new ViewEventArgs(view));
        internal static void RaiseSetActive(RhinoView view) => SetActive?.Invoke(view, new ViewEventArgs(view));
    }
}
