/*
 * Keeps a floating Rhino view at a fixed width-to-height ratio. zLockAspectRatio stores the active
 * view's ratio in a static registry keyed by its active viewport id, and zUnlockAspectRatio
 * removes that entry. On the first lock, the registry subscribes once to the global view Modified
 * and Destroy events. On each Modified event for a locked view, it compares the view's size with
 * the last size seen and, if the size changed, recomputes the other dimension from the stored
 * ratio. Destroyed views drop their entry so stale ids do not stay in the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.UI;

namespace BrabeVik.Commands
{
    /// <summary>
    /// Locks the aspect ratio (width / height) of the active floating viewport to its
    /// current shape; later resizes of that view are corrected to keep the ratio.
    /// </summary>
    public class zLockAspectRatio : Command
    {
        public override string EnglishName => "zLockAspectRatio";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var view = doc.Views.ActiveView;
            if (view == null)
                return Result.Failure;

            // Docked views are refused before any registry entry is made, so only floating windows
            // reach Lock from this command.
            if (!view.Floating)
            {
                RhinoApp.WriteLine("zLockAspectRatio: docked views are not supported. Activate a floating viewport window first.");
                return Result.Nothing;
            }

            var ratio = ZAspectRatioLockRegistry.Lock(view);
            RhinoApp.WriteLine($"zLockAspectRatio: locked \"{view.MainViewport.Name}\" at {ratio:0.###}:1 ({view.Size.Width}x{view.Size.Height}).");
            return Result.Success;
        }
    }

    /// <summary>
    /// Removes the aspect-ratio lock placed by zLockAspectRatio from the active
    /// viewport.
    /// </summary>
    public class zUnlockAspectRatio : Command
    {
        public override string EnglishName => "zUnlockAspectRatio";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var view = doc.Views.ActiveView;
            if (view == null)
                return Result.Failure;

            var viewportId = view.ActiveViewport.Id;
            if (ZAspectRatioLockRegistry.Unlock(viewportId))
            {
                RhinoApp.WriteLine($"zUnlockAspectRatio: unlocked \"{view.MainViewport.Name}\".");
                return Result.Success;
            }

            RhinoApp.WriteLine($"zUnlockAspectRatio: \"{view.MainViewport.Name}\" was not locked.");
            return Result.Nothing;
        }
    }

    internal static class ZAspectRatioLockRegistry
    {
        private class LockState
        {
            public double Ratio;
            public Size LastKnownSize;
        }

        private static readonly Dictionary<Guid, LockState> _locks = new Dictionary<Guid, LockState>();
        private static bool _hooked;

        public static double Lock(RhinoView view)
        {
            EnsureHooked();
            var size = view.Size;
            // A zero height falls back to 1.0 rather than dividing by zero; an 800x600 view gives
            // 1.333.
            var ratio = size.Height > 0 ? (double)size.Width / size.Height : 1.0;
            _locks[view.ActiveViewport.Id] = new LockState { Ratio = ratio, LastKnownSize = size };
            return ratio;
        }

        public static bool Unlock(Guid viewportId) => _locks.Remove(viewportId);

        private static void EnsureHooked()
        {
            if (_hooked) return;
            // Set before subscribing so the handlers attach once; nothing here detaches them, and
            // the static dictionary is shared by every open document.
            _hooked = true;
            RhinoView.Modified += OnRhinoViewModified;
            RhinoView.Destroy += OnRhinoViewDestroy;
        }

        private static void OnRhinoViewDestroy(object sender, ViewEventArgs e)
        {
            if (e.View == null) return;
            _locks.Remove(e.View.ActiveViewport.Id);
        }

        private static void OnRhinoViewModified(object sender, ViewEventArgs e)
        {
            var view = e.View;
            if (view == null) return;
            if (!_locks.TryGetValue(view.ActiveViewport.Id, out var state)) return;

            var newSize = view.Size;
            if (newSize == state.LastKnownSize) return;
            // Zero or negative sizes are ignored, and LastKnownSize keeps its previous value.
            if (newSize.Width <= 0 || newSize.Height <= 0) return;

            // Width wins when both dimensions changed. With ratio 1.5 and last size 600x400, a
            // drag to 900x400 gives height round(900/1.5) = 600, and a drag to 600x500 gives width
            // round(500*1.5) = 750.
            bool widthDrove = newSize.Width != state.LastKnownSize.Width;
            int newW = newSize.Width, newH = newSize.Height;
            if (widthDrove)
                newH = (int)Math.Round(newSize.Width / state.Ratio);
            else
                newW = (int)Math.Round(newSize.Height * state.Ratio);

            var adjusted = new Size(newW, newH);
            // Recorded before view.Size is set, so a Modified event fired by that resize sees an
            // unchanged size and returns instead of correcting again.
            state.LastKnownSize = adjusted;
            if (adjusted != newSize)
                view.Size = adjusted;
        }
    }
}
