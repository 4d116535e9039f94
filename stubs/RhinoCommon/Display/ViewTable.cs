// Stand-in for RhinoCommon: Rhino.DocObjects.Tables.ViewTable and NamedViewTable, Rhino.Display.ViewTypeFilter.
using Rhino.Display;

namespace Rhino.Display
{
    [Flags]
    public enum ViewTypeFilter { None = 0, Model = 1, Page = 2, UVEditor = 4, BlockEditor = 8, ModelStyleViews = Model | UVEditor | BlockEditor, All = Model | Page | UVEditor | BlockEditor }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>The document's views. A new document has Top, Front, Right and Perspective; Perspective is active.</summary>
    public class ViewTable : IEnumerable<RhinoView>
    {
        readonly List<RhinoView> _views = new List<RhinoView>();
        RhinoView _active;
        RhinoView _cameraIconView;

        internal ViewTable(RhinoDoc doc)
        {
            Document = doc;
            DisplayHost.Register(doc, this);
            foreach (var (name, proj) in new[] { ("Top", DefinedViewportProjection.Top), ("Front", DefinedViewportProjection.Front),
                                                 ("Right", DefinedViewportProjection.Right), ("Perspective", DefinedViewportProjection.Perspective) })
            {
                var v = new RhinoView(this, name, proj, new System.Drawing.Rectangle(0, 0, 1000, 700), false);
                _views.Add(v);
            }
            _active = _views[3];
        }

        public RhinoDoc Document { get; }

        public RhinoView ActiveView
        {
            get => _active;
            set
            {
                if (value == null || !_views.Contains(value) || value == _active) return;
                _active = value;
                RhinoView.RaiseSetActive(value);
            }
        }

        /// <summary>
        /// This stub creates no page or editor views. So any filter that includes Model returns
        /// every view, and any filter without it returns none. In Rhino, Page would also return
        /// layout views.
        /// </summary>
        public RhinoView[] GetViewList(ViewTypeFilter filter) => (filter & ViewTypeFilter.Model) != 0 ? _views.ToArray() : new RhinoView[0];

        /// <summary>The view whose main viewport has this id, or null (a closed view is gone).</summary>
        public RhinoView Find(Guid mainViewportId) => _views.FirstOrDefault(v => v.MainViewport.Id == mainViewportId);

        /// <summary>Opens a view with the given title and standard projection; position gives its screen place and client size. The new view becomes active.</summary>
        public RhinoView Add(string title, DefinedViewportProjection projection, System.Drawing.Rectangle position, bool floating)
        {
            if (projection == DefinedViewportProjection.None || position.Width <= 0 || position.Height <= 0) return null;
            var v = new RhinoView(this, title ?? projection.ToString(), projection, position, floating);
            _views.Add(v);
            RhinoView.RaiseCreate(v);
            ActiveView = v;
            return v;
        }

        internal void Remove(RhinoView view)
        {
            int i = _views.IndexOf(view);
            if (i < 0) return;
            _views.RemoveAt(i);
            if (_cameraIconView == view) _cameraIconView = null;
            if (_active == view) { _active = null; if (_views.Count > 0) ActiveView = _views[Math.Min(i, _views.Count - 1)]; }
        }

        /// <summary>Marks every view dirty; the host draws them when it pumps (DisplayHost.DrawIfDirty).</summary>
        public void Redraw()
        {
            if (!RedrawEnabled) return;
            foreach (var v in _views) v.Redraw();
        }

        public bool RedrawEnabled { get; set; } = true;

        /// <summary>The camera icon (shown in the other views for one view's camera).</summary>
        public bool IsCameraIconVisible(RhinoView forThisView) => _cameraIconView != null && (forThisView == null || forThisView == _cameraIconView);

        public void EnableCameraIcon(RhinoView view) { _cameraIconView = view; Redraw(); }

        public IEnumerator<RhinoView> GetEnumerator() => ((IEnumerable<RhinoView>)_views.ToArray()).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal IReadOnlyList<RhinoView> Views => _views;
    }

    /// <summary>The document's named views: a name with a copy of a viewport's camera.</summary>
    public class NamedViewTable : IEnumerable<ViewInfo>
    {
        readonly List<ViewInfo> _items = new List<ViewInfo>();

        internal NamedViewTable(RhinoDoc doc) { Document = doc; }

        public RhinoDoc Document { get; }

        /// <summary>Index of the named view (names compare case-insensitively), or -1.</summary>
        public int FindByName(string name) => _items.FindIndex(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Saves the camera of the viewport with this id under the name (replacing a view of that name); returns its index or -1.</summary>
        public int Add(string name, Guid viewportId)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            var vp = DisplayHost.TableOf(Document)?.Views.Select(v => v.MainViewport).FirstOrDefault(p => p.Id == viewportId);
            if (vp == null) return -1;
            var info = new ViewInfo(name, vp.Info, vp.DisplayMode);
            int i = FindByName(name);
            if (i >= 0) { _items[i] = info; return i; }
            _items.Add(info);
            return _items.Count - 1;
        }

        public bool Delete(int index)
        {
            if (index < 0 || index >= _items.Count) return false;
            _items.RemoveAt(index);
            return true;
        }

        public IEnumerator<ViewInfo> GetEnumerator() => ((IEnumerable<ViewInfo>)_items.ToArray()).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
