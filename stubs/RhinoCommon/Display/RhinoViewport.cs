// Stand-in for RhinoCommon: Rhino.Display.RhinoViewport (a view's camera, projection, display mode, construction plane and screen transforms) and DefinedViewportProjection.
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum DefinedViewportProjection { None = 0, Top = 1, Bottom = 2, Left = 3, Right = 4, Front = 5, Back = 6, Perspective = 7, TwoPointPerspective = 8 }

    public class RhinoViewport
    {
        internal readonly ViewportInfo Info = new ViewportInfo();
        Guid _displayModeId;
        Plane _cplane = Plane.WorldXY;

        internal RhinoViewport(RhinoView parentView, string name, DefinedViewportProjection projection, int width, int height)
        {
            ParentView = parentView;
            Name = name;
            Id = Guid.NewGuid();
            Info.SetScreenPort(width, height);
            SetProjection(projection, name, true);
            _displayModeId = projection == DefinedViewportProjection.Perspective || projection == DefinedViewportProjection.TwoPointPerspective
                ? DisplayModeDescription.ShadedId : DisplayModeDescription.WireframeId;
        }

        public RhinoView ParentView { get; }
        public Guid Id { get; }
        public string Name { get; set; }

        // ---- size -----------------------------------------------------------------------------
        public System.Drawing.Size Size
        {
            get => new System.Drawing.Size(Info.PortWidth, Info.PortHeight);
            set => SetSize(value.Width, value.Height);
        }

        /// <summary>Client rectangle of the viewport, in pixels.</summary>
        public System.Drawing.Rectangle Bounds => new System.Drawing.Rectangle(0, 0, Info.PortWidth, Info.PortHeight);

        internal void SetSize(int width, int height)
        {
            if (width <= 0 || height <= 0) return;
            Info.SetScreenPort(width, height);
            Info.FrustumAspect = (double)width / height;
        }

        // ---- camera -----------------------------------------------------------------------------
        public Point3d CameraLocation => Info.CameraLocation;
        public Vector3d CameraDirection => Info.CameraDirection;
        public Point3d CameraTarget => Info.TargetPoint;
        public Vector3d CameraUp
        {
            get => Info.CameraUp;
            set => Info.SetCameraUp(value);
        }
        public Vector3d CameraX => Info.CameraX;
        public Vector3d CameraY => Info.CameraY;

        public double Camera35mmLensLength
        {
            get => Info.Camera35mmLensLength;
            set => Info.Camera35mmLensLength = value;
        }

        /// <summary>Puts the camera at cameraLocation looking at targetLocation.</summary>
        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            var dir = targetLocation - cameraLocation;
            if (dir.IsZero) return;
            Info.SetCameraLocation(cameraLocation);
            Info.SetCameraDirection(dir);
            Info.TargetPoint = targetLocation;
        }

        // ---- projection ---------------------------------------------------------------------------
        public bool IsParallelProjection => Info.IsParallelProjection;
        public bool IsPerspectiveProjection => Info.IsPerspectiveProjection;
        public bool IsTwoPointPerspectiveProjection => Info.IsTwoPointPerspectiveProjection;

        /// <summary>Two-point perspective with world Z up, at the current target distance.</summary>
        public bool ChangeToTwoPointPerspectiveProjection(double lensLength)
            => Info.ChangeToTwoPointPerspectiveProjection(Info.TargetDistance, Vector3d.ZAxis, lensLength);

        /// <summary>Takes the camera and frustum of the given viewport; the screen port stays this viewport's.
        /// updateTargetLocation puts the target on the line of sight at the projection's target distance.</summary>
        public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation)
        {
            if (projection == null) return false;
            var target = Info.TargetPoint;
            int w = Info.PortWidth, h = Info.PortHeight;
            Info.CopyFrom(projection);
            Info.SetScreenPort(w, h);
            Info.TargetPoint = updateTargetLocation ? Info.CameraLocation - Info.TargetDistance * Info.CameraZ : target;
            return true;
        }

        /// <summary>Sets one of the standard projections: the camera looks at the origin from the named side.</summary>
        internal bool SetProjection(DefinedViewportProjection projection, string viewName, bool updateConstructionPlane)
        {
            Vector3d dir, up;
            switch (projection)
            {
                case DefinedViewportProjection.Top: dir = new Vector3d(0, 0, -1); up = Vector3d.YAxis; break;
                case DefinedViewportProjection.Bottom: dir = Vector3d.ZAxis; up = Vector3d.YAxis; break;
                case DefinedViewportProjection.Front: dir = Vector3d.YAxis; up = Vector3d.ZAxis; break;
                case DefinedViewportProjection.Back: dir = new Vector3d(0, -1, 0); up = Vector3d.ZAxis; break;
                case DefinedViewportProjection.Right: dir = new Vector3d(-1, 0, 0); up = Vector3d.ZAxis; break;
                case DefinedViewportProjection.Left: dir = Vector3d.XAxis; up = Vector3d.ZAxis; break;
                case DefinedViewportProjection.Perspective:
                case DefinedViewportProjection.TwoPointPerspective: dir = new Vector3d(-1, 1, -1); up = Vector3d.ZAxis; break;
                default: return false;
            }
            const double extent = 100.0; // a new Rhino model shows about this much around the origin
            var target = Point3d.Origin;
            double dist = 2 * extent;
            var unit = dir; unit.Unitize();
            Info.ChangeToParallelProjection(true);
            Info.SetCameraLocation(target - unit * dist);
            Info.SetCameraDirection(dir);
            Info.SetCameraUp(up);
            Info.TargetPoint = target;
            double aspect = (double)Info.PortWidth / Info.PortHeight;
            double h = 0.5 * extent;
            Info.SetFrustum(-h * aspect, h * aspect, -h, h, 1e-3 * dist, 4 * dist);
            if (projection == DefinedViewportProjection.Perspective) Info.ChangeToPerspectiveProjection(dist, true, 50.0);
            if (projection == DefinedViewportProjection.TwoPointPerspective) Info.ChangeToTwoPointPerspectiveProjection(dist, Vector3d.ZAxis, 50.0);
            if (viewName != null) Name = viewName;
            if (updateConstructionPlane) _cplane = StandardCPlane(projection);
            return true;
        }

        internal static Plane StandardCPlane(DefinedViewportProjection projection)
        {
            switch (projection)
            {
                case DefinedViewportProjection.Front:
                case DefinedViewportProjection.Back: return new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis);
                case DefinedViewportProjection.Right:
                case DefinedViewportProjection.Left: return new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis);
                default: return Plane.WorldXY;
            }
        }

        // ---- transforms -----------------------------------------------------------------------------
        public Point2d WorldToClient(Point3d worldPoint) => Info.WorldToScreen(worldPoint);

        public bool GetWorldToScreenScale(Point3d pointInFrustum, out double pixelsPerUnit)
            => Info.WorldToScreenScale(pointInFrustum, out pixelsPerUnit);

        // ---- zoom -----------------------------------------------------------------------------------
        public bool ZoomBoundingBox(BoundingBox box) => Info.DollyExtents(box, 0.05);

        /// <summary>Zooms to the visible objects of the view's document and what the enabled conduits add for zoom extents.</summary>
        public bool ZoomExtents()
        {
            var box = DisplayHost.ExtentsOf(ParentView?.Document, this);
            return box.IsValid && ZoomBoundingBox(box);
        }

        // ---- display --------------------------------------------------------------------------------
        /// <summary>The viewport's display mode (a fresh copy of the registered mode); setting it takes the mode's id.</summary>
        public DisplayModeDescription DisplayMode
        {
            get => DisplayModeDescription.GetDisplayMode(_displayModeId) ?? DisplayModeDescription.GetDisplayMode(DisplayModeDescription.WireframeId);
            set { if (value != null) _displayModeId = value.Id; }
        }

        /// <summary>
        /// These three flags are only stored in this stub and nothing reads them, while in Rhino
        /// turning them off hides the grid and axes in the view.
        /// </summary>
        public bool ConstructionGridVisible { get; set; } = true;
        public bool ConstructionAxesVisible { get; set; } = true;
        public bool WorldAxesVisible { get; set; } = true;

        /// <summary>
        /// In this stub the plane changes only through SetProjection with updateConstructionPlane
        /// set, and there is no SetConstructionPlane; Rhino also lets callers set the plane
        /// directly.
        /// </summary>
        public Plane ConstructionPlane() => _cplane;
    }
}
