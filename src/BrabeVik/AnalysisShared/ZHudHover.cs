/*
 * Tracks the cursor's viewport position for HUD hover using one static mouse callback that, while
 * enabled, records each move and redraws the active document's views.
 */
using Rhino;
using Rhino.Display;
using Rhino.UI;
using RhinoMouseCallback = Rhino.UI.MouseCallback;
using System.Drawing;

namespace BrabeVik;

// Screen-space cursor tracking for HUD hover, fed by a MouseCallback.
internal static class ZHudHover
{
    private sealed class Callback : RhinoMouseCallback
    {
        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            _lastScreenPt = e.ViewportPoint;
            // Redraws on every move so hover drawing based on LastPoint follows the cursor.
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }
    }

    private static readonly Callback _callback = new();
    private static Point _lastScreenPt;
    private static bool _active;

    // Last viewport point seen by the mouse callback.
    public static Point LastPoint => _lastScreenPt;

    /// <summary>
    /// Not reference-counted: two Ensure calls are undone by one Release.
    /// </summary>
    public static void Ensure()
    {
        if (_active) return;
        _active = true;
        _callback.Enabled = true;
    }

    public static void Release()
    {
        if (!_active) return;
        _active = false;
        _callback.Enabled = false;
    }
}
