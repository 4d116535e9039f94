/*
 * Places each tool form when it opens and records where it is moved, in a session-wide static
 * dictionary keyed by tool key. Attach has to run before the form is shown, since its placement
 * work hangs on SourceInitialized and Shown. Each form is placed at its saved spot clamped to the
 * screen, or near the cursor the first time. The theme is reapplied on theme changes, several
 * times after showing, and after bursts of WPF layout updates.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace BrabeVik.UI
{
    /// <summary>
    /// Remembers where each tool window was last placed during the session, opens
    /// windows near the cursor the first time, and keeps the theme applied.
    /// </summary>
    public static class ZWindowMemory
    {
        /// <summary>
        /// Gap between the cursor and the form's top-left corner when a tool opens for the first
        /// time.
        /// </summary>
        const int CursorOffset = 12;

        /// <summary>
        /// Shared by all forms. A key gets an entry only once its form has loaded and moved, and
        /// entries are never removed.
        /// </summary>
        static readonly Dictionary<string, Point> _pos = new Dictionary<string, Point>();

        public static void Attach(Form form, string toolKey)
        {
            EventHandler onThemeChanged = (s, e) => ZTheme.Apply(form);
            Rhino.UI.ThemeSettings.ThemeChanged += onThemeChanged;
            // Unsubscribing on close drops the static event's reference to the closed form.
            form.Closed += (s, e) => Rhino.UI.ThemeSettings.ThemeChanged -= onThemeChanged;

            Point StartLocation()
            {
                // With no saved position, the form opens beside the cursor.
                if (!_pos.TryGetValue(toolKey, out var saved))
                    return AtCursor(form.Size);
                return ClampToScreen(saved, form.Size);
            }

            if (form.ControlObject is System.Windows.Window wpfWindow)
            {
                // Manual startup location lets the Location set in SourceInitialized take effect
                // before the window appears. Errors there are ignored because Shown corrects the
                // position.
                wpfWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                wpfWindow.SourceInitialized += (s, e) =>
                {
                    try
                    {
                        form.Location = StartLocation();
                    }
                    catch
                    {
                    }
                    ZTheme.PreApply(form);
                };
            }

            ZToolShot.Arm(form, toolKey);

            form.Shown += (s, e) =>
            {
                var target = StartLocation();
                // The target is computed again because SourceInitialized runs only for WPF windows
                // and its placement may have failed.
                if (form.Location != target)
                    form.Location = target;
                ZTheme.Apply(form);

                // Three more refreshes at 0.3 s intervals, about 0.9 s in all. The timer stops
                // itself after the third tick.
                var extra = new UITimer { Interval = 0.3 };
                int extraTicks = 0;
                extra.Elapsed += (s2, e2) =>
                {
                    ZTheme.RefreshLate(form);
                    extraTicks++;
                    if (extraTicks >= 3)
                        extra.Stop();
                };
                extra.Start();
            };

            form.LocationChanged += (s, e) =>
            {
                // Only moves made after the form has loaded are remembered.
                if (form.Loaded)
                    _pos[toolKey] = form.Location;
            };

            if (form.ControlObject is System.Windows.FrameworkElement element)
            {
                UITimer debounce = null;
                bool burstActive = false;
                // The first layout update in a burst refreshes at once. Each later update restarts
                // a 0.1 s timer, and only after 0.1 s with no updates does onSettled refresh again
                // and end the burst.
                EventHandler<EventArgs> onSettled = (s, ea) =>
                {
                    debounce?.Stop();
                    burstActive = false;
                    ZTheme.RefreshLate(form);
                };

                element.LayoutUpdated += (s, e) =>
                {
                    if (!form.Loaded)
                        return;
                    if (!burstActive)
                    {
                        burstActive = true;
                        ZTheme.RefreshLate(form);
                    }
                    if (debounce == null)
                        debounce = new UITimer { Interval = 0.1 };
                    // Removing before adding keeps exactly one onSettled subscription however many
                    // updates arrive.
                    debounce.Elapsed -= onSettled;
                    debounce.Elapsed += onSettled;
                    debounce.Stop();
                    debounce.Start();
                };
            }
        }

        static Point AtCursor(Size size)
        {
            PointF mouse = Mouse.Position;
            RectangleF area = Screen.FromPoint(mouse).WorkingArea;
            float x = mouse.X + CursorOffset;
            float y = mouse.Y + CursorOffset;
            // For a 400-wide form, a working-area right edge of 1920 and a cursor at x 1700, x
            // starts at 1712 and is pulled back to 1520.
            if (x + size.Width > area.Right) x = area.Right - size.Width;
            if (y + size.Height > area.Bottom) y = area.Bottom - size.Height;
            // Left and top are checked last, so a form larger than the area is pinned to its
            // top-left corner.
            if (x < area.Left) x = area.Left;
            if (y < area.Top) y = area.Top;
            return new Point((int)x, (int)y);
        }

        static Point ClampToScreen(Point p, Size size)
        {
            // A saved point that maps to no screen falls back to the primary screen.
            RectangleF area = (Screen.FromPoint(p) ?? Screen.PrimaryScreen).WorkingArea;
            float x = p.X;
            float y = p.Y;
            if (x + size.Width > area.Right) x = area.Right - size.Width;
            if (y + size.Height > area.Bottom) y = area.Bottom - size.Height;
            if (x < area.Left) x = area.Left;
            if (y < area.Top) y = area.Top;
            return new Point((int)x, (int)y);
        }
    }
}
