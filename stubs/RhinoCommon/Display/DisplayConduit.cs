// Stand-in for RhinoCommon: Rhino.Display.DisplayConduit (enabling registers the conduit; the host's redraw calls it).
namespace Rhino.Display
{
    public abstract class DisplayConduit
    {
        static readonly List<DisplayConduit> _enabled = new List<DisplayConduit>();
        bool _isEnabled;

        /// <summary>Enabled conduits are called, in the order they were enabled, whenever a view redraws.</summary>
        public bool Enabled
        {
            get => _isEnabled;
            set
            {
                if (value == _isEnabled) return;
                _isEnabled = value;
                if (value) _enabled.Add(this); else _enabled.Remove(this);
            }
        }

        internal static DisplayConduit[] EnabledConduits => _enabled.ToArray();

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PreDrawObjects(DrawEventArgs e) { }
        protected virtual void PreDrawObject(DrawObjectEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }
        protected virtual void ObjectCulling(CullObjectEventArgs e) { }

        // the host's redraw reaches the protected virtuals through these
        internal void CallCalculateBoundingBox(CalculateBoundingBoxEventArgs e) => CalculateBoundingBox(e);
        /// <summary>As in Rhino, a conduit that does not override CalculateBoundingBoxZoomExtents gives its CalculateBoundingBox.</summary>
        internal void CallCalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e)
        {
            var m = GetType().GetMethod(nameof(CalculateBoundingBoxZoomExtents), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (m != null && m.DeclaringType != typeof(DisplayConduit)) CalculateBoundingBoxZoomExtents(e); else CalculateBoundingBox(e);
        }
        internal void CallPreDrawObjects(DrawEventArgs e) => PreDrawObjects(e);
        internal void CallObjectCulling(CullObjectEventArgs e) => ObjectCulling(e);
        internal void CallPreDrawObject(DrawObjectEventArgs e) => PreDrawObject(e);
        internal void CallPostDrawObjects(DrawEventArgs e) => PostDrawObjects(e);
        internal void CallDrawForeground(DrawEventArgs e) => DrawForeground(e);
        internal void CallDrawOverlay(DrawEventArgs e) => DrawOverlay(e);
    }
}
