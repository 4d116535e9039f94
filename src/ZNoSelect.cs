using System;
using Rhino;

namespace BrabeVik
{
    /// <summary>
    /// Keeps tool preview objects (temp geometry, ghosts) from ever being selected — no orange
    /// highlight, and no accidental picking while the panel is open.
    /// </summary>
    public sealed class ZNoSelect : IDisposable
    {
        readonly RhinoDoc _doc;
        readonly Func<Guid, bool> _isPreview;
        bool _disposed;

        public ZNoSelect(RhinoDoc doc, Func<Guid, bool> isPreview)
        {
            _doc = doc;
            _isPreview = isPreview;
            // SelectObjects is a static event, so Dispose must run to unhook it. Otherwise the
            // handler outlives the panel and keeps deselecting.
            RhinoDoc.SelectObjects += OnSelect;
        }

        void OnSelect(object sender, Rhino.DocObjects.RhinoObjectSelectionEventArgs e)
        {
            // Skips deselections, including the ones this handler makes, and events from other
            // documents.
            if (_disposed || !e.Selected || !ReferenceEquals(e.Document, _doc)) return;
            bool any = false;
            foreach (var obj in e.RhinoObjects)
            {
                if (obj == null || !_isPreview(obj.Id)) continue;
                _doc.Objects.Select(obj.Id, false);
                any = true;
            }
            // Redraws at most once per event, and only when something was deselected.
            if (any) _doc.Views.Redraw();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            RhinoDoc.SelectObjects -= OnSelect;
        }
    }
}
