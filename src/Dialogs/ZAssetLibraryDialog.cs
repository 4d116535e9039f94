/*
 * A single floating Rhino window that browses 3dm assets under the library root folder and places
 * a chosen one at a point picked in the viewport. RefreshAll loads the manifest and category tree
 * from ZAssetLibraryEngine. Selecting a tree node filters the assets by category path and rebuilds
 * the center pane as a grid or a list. Every rebuild bumps a generation counter and clears the
 * selection and row map, and thumbnail loads from earlier builds drop their result when the
 * counter has moved on. Insert hides the window, runs a GetPoint pick with a unit-scaled preview
 * square, then hands the point to the engine; _picking blocks selection and re-entry until it
 * ends.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace BrabeVik
{
    /// <summary>
    /// Z-Asset Library dialog — browse and insert 3dm assets from the library root folder.
    /// </summary>
    public class ZAssetLibraryDialog : Form
    {
        /// <summary>
        /// One key serves as the singleton registry key, the window-memory key and the window
        /// title.
        /// </summary>
        private const string SingletonKey = "zAssetLibrary";

        /// <summary>Show the singleton dialog, creating it on first call.</summary>
        public static void ShowSingleton()
        {
            // When an instance is already open it is brought forward and the method returns, so at
            // most one dialog is created through this path.
            if (ZDialog.BringToFrontIfOpen(SingletonKey)) return;
            var dlg = new ZAssetLibraryDialog();
            // The dialog is registered before it is shown, and window memory is attached under the
            // same key.
            ZDialog.RegisterSingleton(SingletonKey, dlg);
            dlg.Owner = RhinoEtoApp.MainWindow;
            ZWindowMemory.Attach(dlg, SingletonKey);
            dlg.Show();
        }

        // General state
        private AssetManifest _manifest = new AssetManifest();
        /// <summary>
        /// An empty _activeCategory makes AssetsInActiveCategory return every asset, so all assets
        /// are listed until a tree node is selected.
        /// </summary>
        private CategoryNode _tree = new CategoryNode();
        private string _activeCategory = "";
        private AssetEntry? _selected;

        // UI state
        private ViewMode _viewMode;
        /// <summary>
        /// True only while OnInsertClicked is inside its pick; SelectEntry and OnInsertClicked
        /// return early while it is set.
        /// </summary>
        private bool _picking;

        // View state — generation guard for thumbnail updates
        private int _refreshGeneration;
        /// <summary>
        /// Replaced on every request, so at most the newest timer is live (see
        /// RequestGridRefreshDebounced).
        /// </summary>
        private UITimer? _gridRefreshDebounce;

        // Row selection bookkeeping — rows are Eto Panels owned by the scrollable
        private readonly Dictionary<AssetEntry, Panel> _rowByEntry = new();

        // Tree node -> category path mapping (parallel to the TreeItem tree)
        private readonly Dictionary<ITreeItem, CategoryNode> _treeNodeMap = new();

        // Header
        private Label _statusLabel = null!;

        // Left nav
        private TreeView _categoryTree = null!;

        // Center pane
        private Scrollable _assetScroll = null!;
        private ZButton _insertBtn = null!;
        private ZButton _gridViewBtn = null!;
        private ZButton _listViewBtn = null!;
        private Slider _thumbSizeSlider = null!;
        /// <summary>
        /// The cell size is read from session settings with 96 as the default, and the slider
        /// handler writes it back.
        /// </summary>
        private int _gridCellSize = ZSessionSettings.Instance.GetInteger(ThumbSizeKey, 96);

        // Card layout constants
        private const int MinGridCellSize = 48;
        private const int MaxGridCellSize = 200;
        /// <summary>
        /// Pixel gap between grid cells and between grid rows, also used in the column count in
        /// BuildGridView.
        /// </summary>
        private const int GridSpacing = 4;
        private const string ThumbSizeKey = "ZAssetLibrary_ThumbSize";
        // Pick-state footer
        private Panel _contentHost = null!;
        private Label _footerPrompt = null!;

        /// <summary>
        /// Private: instances come only from ShowSingleton. BuildLayout must run before RefreshAll,
        /// because the refresh writes into the tree, the scrollable and the Insert button.
        /// </summary>
        private ZAssetLibraryDialog()
        {
            Title = SingletonKey;
            Resizable = true;
            ClientSize = new Size(560, 480);

            BuildLayout();
            ZTheme.Apply(this);

            // If the scrollable's width is still zero or less here, BuildGridView falls back to
            // one column; its SizeChanged handler then schedules a debounced rebuild at the real
            // width.
            RefreshAll();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ZTheme.RefreshLate(this);
        }

        private void BuildLayout()
        {
            _statusLabel = new Label { Text = "", Font = new Font(SystemFont.Default, 8f) };

            _categoryTree = new TreeView();
            // Tree selection is the only thing that changes _activeCategory.
            _categoryTree.SelectionChanged += OnCategorySelected;
            var treePanel = new Panel
            {
                Content = _categoryTree,
                MinimumSize = new Size(120, 0),
            };

            // Center pane — view mode buttons + thumbnail size slider on top
            _gridViewBtn = new ZButton { Text = "Grid", Height = 20, PillStyle = true };
            _gridViewBtn.Click += (_, _) => SetViewMode(ViewMode.Grid);
            _listViewBtn = new ZButton { Text = "List", Height = 20, PillStyle = true };
            _listViewBtn.Click += (_, _) => SetViewMode(ViewMode.List);

            _thumbSizeSlider = new Slider
            {
                MinValue = MinGridCellSize,
                MaxValue = MaxGridCellSize,
                Value = _gridCellSize,
                Width = 100,
            };
            // The new size is stored and applied at once in grid view; in list view it is only
            // saved and takes effect the next time the grid is built.
            _thumbSizeSlider.ValueChanged += (_, _) =>
            {
                _gridCellSize = _thumbSizeSlider.Value;
                ZSessionSettings.Instance.SetInteger(ThumbSizeKey, _gridCellSize);
                if (_viewMode == ViewMode.Grid)
                    RequestGridRefreshDebounced();
            };

            var viewBar = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                Items =
                {
                    _gridViewBtn,
                    _listViewBtn,
                    new StackLayoutItem(null, expand: true),
                    new Label { Text = "Thumbnail Size", VerticalAlignment = VerticalAlignment.Center },
                    _thumbSizeSlider
                }
            };

            _assetScroll = new Scrollable { Border = BorderType.None };
            // The column count depends on the pane width, so a resize in grid view rebuilds the
            // grid, debounced.
            _assetScroll.SizeChanged += (_, _) =>
            {
                if (_viewMode == ViewMode.Grid)
                    RequestGridRefreshDebounced();
            };

            // Starts disabled; only SelectEntry enables it, and every rebuild disables it again.
            _insertBtn = new ZButton { Text = "Insert", Height = 20, Enabled = false, PillStyle = true };
            _insertBtn.Click += OnInsertClicked;

            // Hidden until SetPickingUiState shows it during a pick.
            _footerPrompt = new Label
            {
                Text = "Click in viewport to place — Esc to cancel",
                VerticalAlignment = VerticalAlignment.Center,
                Visible = false,
            };

            var centerPane = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 8,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    viewBar,
                    new StackLayoutItem(_assetScroll, expand: true),
                    _insertBtn,
                    _footerPrompt
                }
            };

            // Panel1 is fixed, so resizing the window changes the asset pane's width rather than
            // the tree's.
            var split = new Splitter
            {
                Orientation = Orientation.Horizontal,
                Panel1 = treePanel,
                Panel2 = centerPane,
                Position = 150,
                FixedPanel = SplitterFixedPanel.Panel1,
            };

            // Everything sits in one host panel so SetPickingUiState can disable the whole content
            // with one property.
            _contentHost = new Panel
            {
                Content = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 8,
                    Padding = new Padding(12),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items =
                    {
                        _statusLabel,
                        new StackLayoutItem(split, expand: true),
                    }
                }
            };
            Content = _contentHost;
        }

        // -----------------------------------------------------------------
        // View state
        // -----------------------------------------------------------------

        private void RequestGridRefreshDebounced()
        {
            // Each call stops the previous timer and starts a new one, so a burst of events
            // collapses into one RefreshAssetArea 0.15 s after the last event. Example: a slider
            // drag firing ten changes within 100 ms causes a single rebuild.
            _gridRefreshDebounce?.Stop();
            _gridRefreshDebounce = new UITimer { Interval = 0.15 };
            _gridRefreshDebounce.Elapsed += (_, _) =>
            {
                // Stopping inside the handler makes each timer fire only once.
                _gridRefreshDebounce?.Stop();
                RefreshAssetArea();
            };
            _gridRefreshDebounce.Start();
        }

        /// <summary>Find the row panel currently showing this entry, if any.</summary>
        private Panel? SelectedRowOf(AssetEntry? entry)
        {
            // Returns null for a null entry or for an entry with no row in the current view; the
            // map is cleared on every rebuild.
            if (entry == null) return null;
            return _rowByEntry.TryGetValue(entry, out var row) ? row : null;
        }

        /// <summary>
        /// _viewMode starts as Grid, the enum's default value. Clicking the active mode's button
        /// returns early without a rebuild.
        /// </summary>
        private void SetViewMode(ViewMode mode)
        {
            if (_viewMode == mode) return;
            _viewMode = mode;
            RefreshAssetArea();
        }

        private void RefreshAll()
        {
            // Order matters: the library folder is prepared, the manifest is loaded, the category
            // tree is built from the manifest's assets and the root folder, and then both UI parts
            // are rebuilt from those results.
            ZAssetLibraryEngine.EnsureDefaultCategoriesIfEmpty(ZAssetLibraryEngine.RootFolder);
            _manifest = ZAssetLibraryEngine.LoadManifest(ZAssetLibraryEngine.RootFolder);
            _tree = ZAssetLibraryEngine.BuildCategoryTree(_manifest.Assets, ZAssetLibraryEngine.RootFolder);
            RefreshTree();
            RefreshAssetArea();
        }

        private void RefreshTree()
        {
            // Cleared first so TreeItems from the previous data store do not stay as keys.
            _treeNodeMap.Clear();
            var rootItem = new TreeItem { Text = _tree.Name, Expanded = true };
            _treeNodeMap[rootItem] = _tree;
            BuildTreeItems(_tree, rootItem);

            var collection = new TreeItemCollection { rootItem };
            _categoryTree.DataStore = collection;
            // Selecting the root makes the root node's category active through OnCategorySelected
            // when the selection event fires.
            _categoryTree.SelectedItem = rootItem;
        }

        /// <summary>
        /// Depth-first copy of the CategoryNode tree into expanded TreeItems, recording each item
        /// in _treeNodeMap so a selection can be mapped back to its node.
        /// </summary>
        private void BuildTreeItems(CategoryNode node, TreeItem parentItem)
        {
            foreach (var child in node.Children)
            {
                var item = new TreeItem { Text = child.Name, Expanded = true };
                _treeNodeMap[item] = child;
                parentItem.Children.Add(item);
                BuildTreeItems(child, item);
            }
        }

        private void OnCategorySelected(object? sender, EventArgs e)
        {
            var selected = _categoryTree.SelectedItem;
            // A null selection, or an item missing from the map, leaves the active category and
            // the pane unchanged.
            if (selected != null && _treeNodeMap.TryGetValue(selected, out var node))
            {
                _activeCategory = node.FullPath;
                RefreshAssetArea();
            }
        }

        private IEnumerable<AssetEntry> AssetsInActiveCategory()
        {
            if (string.IsNullOrEmpty(_activeCategory))
                return _manifest.Assets;

            // Matches the category itself or any descendant, ignoring case. The separator is
            // appended so that with the active category "Furniture" the path "Furniture" +
            // separator + "Chairs" matches, while "FurnitureOld" does not.
            return _manifest.Assets.Where(a =>
                a.Category.Equals(_activeCategory, StringComparison.OrdinalIgnoreCase) ||
                a.Category.StartsWith(_activeCategory + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }

        private void RefreshAssetArea()
        {
            // Rows are about to be replaced, so the old row map, the selection and the Insert
            // state are all discarded.
            _rowByEntry.Clear();
            _selected = null;
            _insertBtn.Enabled = false;

            // The captured value is passed to every thumbnail load started by this build; any
            // later rebuild makes it stale.
            int expected = ++_refreshGeneration;
            // Sorted by Name with the default string comparer, so the grid and the list show the
            // same order.
            var assets = AssetsInActiveCategory().OrderBy(a => a.Name).ToList();

            _assetScroll.Content = _viewMode == ViewMode.Grid
                ? BuildGridView(assets, expected)
                : BuildListView(assets, expected);
        }

        // -----------------------------------------------------------------
        // Thumbnails (background load + generation guard)
        // -----------------------------------------------------------------

        private void LoadThumbnailAsync(string assetFilePath, ImageView image, int generation)
        {
            // GetThumbnail runs on the thread pool. The continuation checks the generation, then
            // marshals to the UI thread, where it checks again because a rebuild can happen
            // between the two checks.
            System.Threading.Tasks.Task.Run(() => ZAssetLibraryEngine.GetThumbnail(assetFilePath))
                .ContinueWith(t =>
                {
                    // Stale refresh — a newer view is being built; don't touch this control.
                    if (generation != _refreshGeneration) return;
                    // A faulted or cancelled load yields null, and the ImageView just stays blank.
                    var thumb = t.IsCompletedSuccessfully ? t.Result : null;
                    if (thumb == null) return;
                    Eto.Forms.Application.Instance.AsyncInvoke(() =>
                    {
                        if (generation == _refreshGeneration)
                            image.Image = thumb;
                    });
                });
        }

        // -----------------------------------------------------------------
        // Grid view
        // -----------------------------------------------------------------

        private int GridCellOuterSize => _gridCellSize + 8; // cell size + padding

        private Control BuildGridView(List<AssetEntry> assets, int generation)
        {
            // Column count is the number of outer cells plus gaps that fit in the width, with at
            // least 1. Example: size 96 gives an outer size of 104; width 400 gives
            // (400+4)/(104+4) = 3 columns, since 3·104 + 2·4 = 320 fits but four columns need 428.
            int viewportWidth = Math.Max(_assetScroll.Width, GridCellOuterSize);
            int colsPerRow = Math.Max(1, (viewportWidth + GridSpacing) / (GridCellOuterSize + GridSpacing));

            // Build table directly — avoid TableLayout-in-StackLayout dispose conflict
            var tableLayout = new TableLayout { Spacing = new Size(GridSpacing, GridSpacing) };

            // Assets are split into rows of colsPerRow. The last row is padded with empty panels
            // so its columns line up with the rows above.
            for (int i = 0; i < assets.Count; i += colsPerRow)
            {
                var row = new TableRow();
                for (int c = 0; c < colsPerRow; c++)
                {
                    int idx = i + c;
                    if (idx < assets.Count)
                        row.Cells.Add(new TableCell(BuildGridCell(assets[idx], generation)));
                    else
                        row.Cells.Add(new TableCell(new Panel()));
                }
                // Fill remaining width so cells never stretch
                row.Cells.Add(new TableCell(new Panel(), scaleWidth: true));
                tableLayout.Rows.Add(row);
            }

            // A trailing row with ScaleHeight takes up the spare height, so the asset rows stay
            // packed at the top.
            tableLayout.Rows.Add(new TableRow { ScaleHeight = true });

            return tableLayout;
        }

        private Control BuildGridCell(AssetEntry entry, int generation)
        {
            string filePath = Path.Combine(ZAssetLibraryEngine.RootFolder, entry.RelativePath);
            // A cached thumbnail is set at once. Otherwise the view starts empty and
            // LoadThumbnailAsync fills it later, but only if this build is still current.
            var bmp = ZAssetLibraryEngine.IsThumbnailCached(filePath) ? ZAssetLibraryEngine.GetThumbnail(filePath)! : null;
            var thumb = new ImageView
            {
                Image = bmp,
                Size = new Size(_gridCellSize, _gridCellSize),
            };
            if (bmp == null) LoadThumbnailAsync(filePath, thumb, generation);

            // Missing assets still get a cell, labelled "(missing)" in the fail color, but
            // SelectEntry leaves Insert disabled for them.
            var nameLabel = new Label
            {
                Text = entry.IsMissing ? $"{entry.Name} (missing)" : entry.Name,
                TextAlignment = TextAlignment.Center,
                Width = _gridCellSize,
                TextColor = entry.IsMissing ? ZTheme.StatusFail : ZTheme.RowNameColor,
            };

            var cellLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 2,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items =
                {
                    thumb,
                    nameLabel
                }
            };

            // The cell is fixed at the outer size by the image size plus 24 for the label and
            // padding. Example: size 96 gives a 104×120 cell.
            var cell = new Panel
            {
                Content = cellLayout,
                Padding = 4,
                Size = new Size(GridCellOuterSize, _gridCellSize + 24),
            };
            // The row map lets the next selection repaint this cell back to normal.
            cell.MouseDown += (s, e) => SelectEntry(entry, cell);
            _rowByEntry[entry] = cell;

            PaintRow(cell, false);
            return cell;
        }

        // -----------------------------------------------------------------
        // List view
        // -----------------------------------------------------------------

        private Control BuildListView(List<AssetEntry> assets, int generation)
        {
            // Rows are stacked without expansion, so each keeps its natural height inside the
            // scrollable.
            var stack = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 2,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };

            foreach (var entry in assets)
                stack.Items.Add(new StackLayoutItem(BuildListRow(entry, generation), expand: false));

            return stack;
        }

        private Control BuildListRow(AssetEntry entry, int generation)
        {
            string filePath = Path.Combine(ZAssetLibraryEngine.RootFolder, entry.RelativePath);
            var bmp = ZAssetLibraryEngine.IsThumbnailCached(filePath) ? ZAssetLibraryEngine.GetThumbnail(filePath)! : null;
            // List thumbnails are fixed at 32×32 and ignore the size slider.
            var thumb = new ImageView
            {
                Image = bmp,
                Size = new Size(32, 32),
            };
            if (bmp == null) LoadThumbnailAsync(filePath, thumb, generation);

            var nameLabel = new Label
            {
                Text = entry.IsMissing ? $"{entry.Name}  (missing)" : entry.Name,
                VerticalAlignment = VerticalAlignment.Center,
                TextColor = entry.IsMissing ? ZTheme.StatusFail : ZTheme.RowNameColor,
            };

            var rowLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    thumb,
                    nameLabel
                }
            };

            var row = new Panel
            {
                Content = rowLayout,
                Padding = new Padding(4, 2),
            };
            row.MouseDown += (s, e) => SelectEntry(entry, row);
            _rowByEntry[entry] = row;

            PaintRow(row, false);
            return row;
        }

        private void PaintRow(Panel row, bool selected)
        {
            // Selected rows use the theme's selection background; all other rows use the page
            // background.
            row.BackgroundColor = selected ? ZTheme.RowSelBg : ZTheme.PageBg;
        }

        private void SelectEntry(AssetEntry entry, Panel row)
        {
            // Selection is frozen while a point pick is in progress.
            if (_picking) return;

            // The previous row is found through the map. After a rebuild both the map and
            // _selected are empty, so nothing is repainted.
            if (_selected != null && _rowByEntry.TryGetValue(_selected, out var prevRow))
                PaintRow(prevRow, false);

            _selected = entry;
            PaintRow(row, true);
            _insertBtn.Enabled = !entry.IsMissing;
        }

        // -----------------------------------------------------------------
        // Insert — click-to-place via GetPoint
        // -----------------------------------------------------------------

        private void OnInsertClicked(object? sender, EventArgs e)
        {
            // Guards against re-entry during a pick and against clicks with nothing selected.
            if (_picking || _selected == null) return;
            var entry = _selected;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            _picking = true;
            SetPickingUiState(true);

            try
            {
                var getter = new GetPoint();
                getter.SetCommandPrompt($"Insertion point for '{entry.Name}'");

                // Stays 1.0 if the asset file cannot be read or Read returns null, since read
                // errors are swallowed. Otherwise it is one asset unit expressed in document
                // units; for example, a millimeter asset in a meter document gives 0.001.
                double scale = 1.0;
                try
                {
                    using var srcFile = Rhino.FileIO.File3dm.Read(Path.Combine(ZAssetLibraryEngine.RootFolder, entry.RelativePath));
                    if (srcFile is not null)
                        scale = RhinoMath.UnitScale(srcFile.Settings.ModelUnitSystem, doc.ModelUnitSystem);
                }
                catch { }

                // The preview is a flat square one asset unit wide, centered on the cursor and
                // drawn in DimGray, which shows the asset's unit scale rather than its shape.
                getter.DynamicDraw += (s, args) =>
                {
                    var bbox = new BoundingBox(
                        new Point3d(-0.5 * scale, -0.5 * scale, 0),
                        new Point3d(0.5 * scale, 0.5 * scale, 0));
                    bbox.Transform(Transform.Translation(args.CurrentPoint - Point3d.Origin));
                    args.Display.DrawBox(new Box(bbox), System.Drawing.Color.DimGray);
                };

                // The dialog is hidden while the user clicks in the viewport; the finally block
                // always shows it again.
                this.Visible = false;

                // Esc, cancel or any result other than a point ends the insert with no status
                // change.
                if (getter.Get() != GetResult.Point)
                    return;

                // A point picked while another document was active is rejected rather than
                // inserted into the captured document.
                if (RhinoDoc.ActiveDoc != doc)
                {
                    _statusLabel.Text = "Insert cancelled: active document changed during pick.";
                    return;
                }

                var point = getter.Point();
                // Placement is done entirely by the engine, and a null message clears the status
                // line.
                var result = ZAssetLibraryEngine.InsertAsset(doc, entry, ZAssetLibraryEngine.RootFolder, point);
                _statusLabel.Text = result.Message ?? "";
            }
            finally
            {
                // These run on every exit path, including the early returns and exceptions, so the
                // dialog never stays hidden or locked.
                _picking = false;
                SetPickingUiState(false);
                this.Visible = true;
            }
        }

        private void SetPickingUiState(bool picking)
        {
            // Disabling the host disables the tree, the view buttons, the asset pane and Insert
            // together.
            _contentHost.Enabled = !picking;
            _footerPrompt.Visible = picking;
        }

        // -----------------------------------------------------------------

        private enum ViewMode { Grid, List }
    }
}
