// Stand-in for RhinoCommon: Rhino.DocObjects.ViewportInfo (camera, frustum, screen port and the exact transforms between them), ViewInfo, Rhino.DocObjects.CoordinateSystem.
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public enum CoordinateSystem { World = 0, Camera = 1, Clip = 2, Screen = 3 }

    /// <summary>
    /// A camera as openNURBS keeps it: location, direction, up, a frustum in camera coordinates
    /// (left, right, bottom, top on the near plane; near and far distances), and a screen port in pixels.
    /// Camera coordinates: X right, Y up, Z toward the viewer (the camera looks down -Z).
    /// Clip coordinates: -1..1 on each axis (near plane z = -1). Screen: x 0..width left to right,
    /// y 0..height top to bottom, z 0 (near) .. 1 (far).
    /// </summary>
    public class ViewportInfo
    {
        bool _parallel = true, _twoPoint;
        Point3d _loc = new Point3d(0, 0, 100);
        Vector3d _dir = new Vector3d(0, 0, -1), _up = new Vector3d(0, 1, 0);
        Point3d _target = new Point3d(0, 0, 0);
        double _left = -50, _right = 50, _bottom = -35, _top = 35, _near = 1, _far = 1000;
        bool _lrSym = true, _tbSym = true;
        int _portW = 1000, _portH = 700;

        public ViewportInfo() { }

        public ViewportInfo(ViewportInfo other) { CopyFrom(other); }

        public ViewportInfo(RhinoViewport rhinoViewport) { CopyFrom(rhinoViewport.Info); }

        internal void CopyFrom(ViewportInfo o)
        {
            _parallel = o._parallel; _twoPoint = o._twoPoint;
            _loc = o._loc; _dir = o._dir; _up = o._up; _target = o._target;
            _left = o._left; _right = o._right; _bottom = o._bottom; _top = o._top; _near = o._near; _far = o._far;
            _lrSym = o._lrSym; _tbSym = o._tbSym; _portW = o._portW; _portH = o._portH;
        }

        // ---- camera -------------------------------------------------------------------------
        public Point3d CameraLocation => _loc;
        public Vector3d CameraDirection => _dir;
        public Vector3d CameraUp => _up;

        public bool SetCameraLocation(Point3d location)
        {
            if (!location.IsValid) return false;
            _loc = location; return true;
        }

        public bool SetCameraDirection(Vector3d direction)
        {
            if (!direction.IsValid || direction.IsZero) return false;
            _dir = direction; return true;
        }

        public bool SetCameraUp(Vector3d up)
        {
            if (!up.IsValid || up.IsZero) return false;
            _up = up; return true;
        }

        public Point3d TargetPoint { get => _target; set => _target = value; }

        /// <summary>Distance from the camera to the target, measured along the view direction; the middle of the frustum's depth
        /// when the target is not in front of the camera, as openNURBS falls back.</summary>
        internal double TargetDistance
        {
            get
            {
                var z = CameraZ;
                double d = (_loc - _target) * z;
                return d > 0 ? d : 0.5 * (_near + _far);
            }
        }

        /// <summary>Unit camera axes: Z points back toward the viewer, Y is the up direction made perpendicular to Z.</summary>
        public Vector3d CameraZ { get { var z = -_dir; z.Unitize(); return z; } }
        public Vector3d CameraY
        {
            get
            {
                var z = CameraZ;
                var y = _up - (_up * z) * z;
                if (!y.Unitize())
                {
                    // up is parallel to the direction: take any perpendicular
                    y = Math.Abs(z.Z) < 0.9 ? Vector3d.ZAxis - z.Z * z : Vector3d.YAxis - z.Y * z;
                    y.Unitize();
                }
                return y;
            }
        }
        public Vector3d CameraX => Vector3d.CrossProduct(CameraY, CameraZ);

        // ---- projection ---------------------------------------------------------------------
        public bool IsParallelProjection => _parallel;
        public bool IsPerspectiveProjection => !_parallel;
        public bool IsTwoPointPerspectiveProjection => !_parallel && _twoPoint;

        public bool ChangeToParallelProjection(bool symmetricFrustum)
        {
            if (!_parallel)
            {
                // keep the extent seen at the target distance
                double s = TargetDistance / _near;
                _left *= s; _right *= s; _bottom *= s; _top *= s;
                _parallel = true;
            }
            _twoPoint = false;
            if (symmetricFrustum) { _lrSym = _tbSym = true; Recenter(); }
            return true;
        }

        public bool ChangeToPerspectiveProjection(double targetDistance, bool symmetricFrustum, double lensLength)
        {
            if (!(lensLength > 0)) return false;
            double d = targetDistance > 0 ? targetDistance : TargetDistance;
            if (!(d > 0)) d = 100;
            if (!_parallel)
            {
                // already perspective: only the lens, and only when it differs noticeably
                if (Math.Abs(Camera35mmLensLength - lensLength) > 0.125) Camera35mmLensLength = lensLength;
            }
            else
            {
                // the parallel frustum at the target distance becomes the perspective frustum there
                double n = d / 64.0;
                double s = n / d;
                _left *= s; _right *= s; _bottom *= s; _top *= s;
                _near = n; _far = Math.Max(_far, d * 64.0);
                _parallel = false;
                Camera35mmLensLength = lensLength;
            }
            if (targetDistance > 0) _target = _loc + targetDistance * UnitDirection;
            _twoPoint = false;
            if (symmetricFrustum) { _lrSym = _tbSym = true; Recenter(); }
            return true;
        }

        /// <summary>Perspective with vertical lines kept vertical: up becomes the given up, the direction is made perpendicular to it,
        /// the frustum is locked left/right symmetric and unlocked top/bottom. Already two-point: only the lens changes.</summary>
        public bool ChangeToTwoPointPerspectiveProjection(double targetDistance, Vector3d up, double lensLength)
        {
            if (!(lensLength > 0)) return false;
            if (IsTwoPointPerspectiveProjection)
            {
                if (Math.Abs(Camera35mmLensLength - lensLength) > 0.125) Camera35mmLensLength = lensLength;
                return true;
            }
            if (!up.Unitize()) return false;
            var dir = _dir - (_dir * up) * up;
            if (!dir.Unitize()) return false;
            _dir = dir; _up = up;
            if (!ChangeToPerspectiveProjection(targetDistance, true, lensLength)) return false;
            _twoPoint = true;
            _lrSym = true; _tbSym = false;
            return true;
        }

        Vector3d UnitDirection { get { var d = _dir; d.Unitize(); return d; } }

        /// <summary>35 mm lens length: 12 mm (half the short side of the film) times the near distance over half the smaller frustum side.
        /// A parallel view measures at the target distance.</summary>
        public double Camera35mmLensLength
        {
            get
            {
                double halfW = 0.5 * (_right - _left), halfH = 0.5 * (_top - _bottom);
                double half = Math.Min(halfW, halfH);
                if (!(half > 0)) return 0;
                return 12.0 * (_parallel ? TargetDistance : _near) / half;
            }
            set
            {
                double cur = Camera35mmLensLength;
                if (!(value > 0) || !(cur > 0)) return;
                double s = cur / value;
                _left *= s; _right *= s; _bottom *= s; _top *= s;
            }
        }

        // ---- frustum ------------------------------------------------------------------------
        public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance)
        {
            left = _left; right = _right; bottom = _bottom; top = _top; nearDistance = _near; farDistance = _far;
            return _right > _left && _top > _bottom && _near > 0 && _far > _near;
        }

        /// <summary>Sets the frustum; an axis locked symmetric is re-centred on the view direction.</summary>
        public bool SetFrustum(double left, double right, double bottom, double top, double nearDistance, double farDistance)
        {
            if (!(right > left) || !(top > bottom) || !(nearDistance > 0) || !(farDistance > nearDistance)) return false;
            _left = left; _right = right; _bottom = bottom; _top = top; _near = nearDistance; _far = farDistance;
            Recenter();
            return true;
        }

        void Recenter()
        {
            if (_lrSym) { double h = 0.5 * (_right - _left); _left = -h; _right = h; }
            if (_tbSym) { double h = 0.5 * (_top - _bottom); _bottom = -h; _top = h; }
        }

        public bool UnlockFrustumSymmetry() { _lrSym = false; _tbSym = false; return true; }

        /// <summary>Width over height of the frustum. Setting it keeps the height (or the width when the frustum is taller than wide,
        /// after squaring it) and the centre, as openNURBS does.</summary>
        public double FrustumAspect
        {
            get => _top > _bottom ? (_right - _left) / (_top - _bottom) : 0;
            set
            {
                if (!(value > 0)) return;
                double l = _left, r = _right, b = _bottom, t = _top;
                double w = r - l, h = t - b;
                if (Math.Abs(h) > Math.Abs(w))
                {
                    double c = 0.5 * (t + b);
                    b = c - 0.5 * w; t = c + 0.5 * w; h = t - b;
                }
                if (Math.Abs(h) <= 1e-12) return;
                double cx = 0.5 * (l + r), half = 0.5 * value * h;
                SetFrustum(cx - half, cx + half, b, t, _near, _far);
            }
        }

        internal void SetNearFar(double nearDistance, double farDistance)
        {
            if (!(nearDistance > 0) || !(farDistance > nearDistance)) return;
            if (!_parallel)
            {
                double s = nearDistance / _near;
                _left *= s; _right *= s; _bottom *= s; _top *= s;
            }
            _near = nearDistance; _far = farDistance;
        }

        // ---- screen port --------------------------------------------------------------------
        internal void SetScreenPort(int width, int height)
        {
            // This stub's screen port always starts at 0,0 and is sized by width and height only.
            // RhinoCommon's public SetScreenPort takes left, right, bottom, top, near and far.
            if (width <= 0 || height <= 0) return;
            _portW = width; _portH = height;
        }

        internal int PortWidth => _portW;
        internal int PortHeight => _portH;

        // ---- transforms ---------------------------------------------------------------------
        /// <summary>The exact transform between two of the four coordinate systems.</summary>
        public Transform GetXform(CoordinateSystem sourceSystem, CoordinateSystem destinationSystem)
        {
            if (sourceSystem == destinationSystem) return Transform.Identity;
            if ((int)sourceSystem > (int)destinationSystem)
            {
                GetXform(destinationSystem, sourceSystem).TryGetInverse(out var inv);
                return inv;
            }
            var xf = Transform.Identity;
            for (int s = (int)sourceSystem; s < (int)destinationSystem; s++) xf = Step((CoordinateSystem)s) * xf;
            return xf;
        }

        // one step down the chain world -> camera -> clip -> screen
        Transform Step(CoordinateSystem from)
        {
            var m = Transform.Identity;
            switch (from)
            {
                case CoordinateSystem.World:
                {
                    Vector3d x = CameraX, y = CameraY, z = CameraZ;
                    var o = new Vector3d(_loc.X, _loc.Y, _loc.Z);
                    m[0, 0] = x.X; m[0, 1] = x.Y; m[0, 2] = x.Z; m[0, 3] = -(x * o);
                    m[1, 0] = y.X; m[1, 1] = y.Y; m[1, 2] = y.Z; m[1, 3] = -(y * o);
                    m[2, 0] = z.X; m[2, 1] = z.Y; m[2, 2] = z.Z; m[2, 3] = -(z * o);
                    return m;
                }
                case CoordinateSystem.Camera:
                {
                    double l = _left, r = _right, b = _bottom, t = _top, n = _near, f = _far;
                    if (_parallel)
                    {
                        m[0, 0] = 2 / (r - l); m[0, 3] = -(r + l) / (r - l);
                        m[1, 1] = 2 / (t - b); m[1, 3] = -(t + b) / (t - b);
                        m[2, 2] = -2 / (f - n); m[2, 3] = -(f + n) / (f - n);
                    }
                    else
                    {
                        m[0, 0] = 2 * n / (r - l); m[0, 2] = (r + l) / (r - l);
                        m[1, 1] = 2 * n / (t - b); m[1, 2] = (t + b) / (t - b);
                        m[2, 2] = -(f + n) / (f - n); m[2, 3] = -2 * f * n / (f - n);
                        m[3, 2] = -1; m[3, 3] = 0;
                    }
                    return m;
                }
                default:
                    m[0, 0] = 0.5 * _portW; m[0, 3] = 0.5 * _portW;
                    m[1, 1] = -0.5 * _portH; m[1, 3] = 0.5 * _portH;
                    m[2, 2] = 0.5; m[2, 3] = 0.5;
                    return m;
            }
        }

        internal Point2d WorldToScreen(Point3d p)
        {
            var s = GetXform(CoordinateSystem.World, CoordinateSystem.Screen) * p;
            return new Point2d(s.X, s.Y);
        }

        /// <summary>Pixels per world unit at the depth of the point.</summary>
        internal bool WorldToScreenScale(Point3d p, out double pixelsPerUnit)
        {
            var a = WorldToScreen(p);
            var b = WorldToScreen(p + CameraX);
            pixelsPerUnit = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            return pixelsPerUnit > 0 && !double.IsNaN(pixelsPerUnit) && !double.IsInfinity(pixelsPerUnit);
        }

        /// <summary>Keeps the view direction and lens; moves the camera (perspective) or sizes the frustum (parallel) so the box fills the view.</summary>
        internal bool DollyExtents(BoundingBox box, double border)
        {
            if (!box.IsValid) return false;
            Vector3d x = CameraX, y = CameraY, z = CameraZ;
            var c = box.Center;
            double radius = Math.Max(0.5 * box.Diagonal.Length, 1e-6);
            double aspect = FrustumAspect > 0 ? FrustumAspect : (double)_portW / _portH;
            var pts = box.GetCorners();
            double scale = 1.0 + Math.Max(0, border);
            if (_parallel)
            {
                double hw = 0, hh = 0;
                foreach (var p in pts) { var v = p - c; hw = Math.Max(hw, Math.Abs(v * x)); hh = Math.Max(hh, Math.Abs(v * y)); }
                hw *= scale; hh *= scale;
                double h = Math.Max(Math.Max(hh, hw / aspect), 1e-6), w = h * aspect;
                double dist = 2 * radius + 1;
                _loc = c + z * dist; _target = c;
                _left = -w; _right = w; _bottom = -h; _top = h;
                _near = Math.Max(dist - 2 * radius, 1e-3); _far = dist + 2 * radius;
                return true;
            }
            // perspective: the smallest camera distance that keeps every corner inside the view angles
            double tanX = Math.Min(_right, -_left) / _near, tanY = Math.Min(_top, -_bottom) / _near;
            if (!(tanX > 0)) tanX = 0.5 * (_right - _left) / _near;
            if (!(tanY > 0)) tanY = 0.5 * (_top - _bottom) / _near;
            double d = 0;
            foreach (var p in pts)
            {
                var v = p - c;
                double depthOff = v * z;
                d = Math.Max(d, Math.Abs(v * x) * scale / tanX + depthOff);
                d = Math.Max(d, Math.Abs(v * y) * scale / tanY + depthOff);
            }
            d = Math.Max(d, radius * 1.01 + 1e-6);
            _loc = c + z * d; _target = c;
            SetNearFar(Math.Max(d - 1.5 * radius, d * 1e-3), d + 2 * radius);
            return true;
        }
    }

    /// <summary>A named view: its name and the camera it keeps.</summary>
    public class ViewInfo
    {
        internal ViewInfo(string name, ViewportInfo viewport, DisplayModeDescription mode)
        {
            Name = name; Viewport = new ViewportInfo(viewport); DisplayModeId = mode?.Id ?? Guid.Empty;
        }
        public string Name { get; set; }
        public ViewportInfo Viewport { get; }
        internal Guid DisplayModeId { get; set; }
    }
}
