// Stand-in for RhinoCommon: Rhino.UI (RhinoEtoApp, EtoExtensions, ThemeSettings, Dialogs, MouseCallback, Localization).
using Rhino.Runtime;

namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        static Eto.Forms.Window _main;
        /// <summary>Rhino's main window: a form that is never shown; dialogs use it as their owner.</summary>
        public static Eto.Forms.Window MainWindow => _main ??= new Eto.Forms.Form();
    }

    public static class EtoExtensions
    {
        public static Eto.Drawing.Color ToEto(this System.Drawing.Color color) => Eto.Drawing.Color.FromArgb(color.R, color.G, color.B, color.A);

        /// <summary>Shows the form modeless, owned by Rhino's main window.</summary>
        public static void Show(this Eto.Forms.Form form, RhinoDoc doc)
        {
            form.Owner ??= RhinoEtoApp.MainWindow;
            form.Show();
        }
    }

    public static class ThemeSettings
    {
        /// <summary>Raised when Rhino's light/dark theme changes; the host never changes it.</summary>
#pragma warning disable CS0067
        public static event EventHandler ThemeChanged;
#pragma warning restore CS0067
    }

    public static class Dialogs
    {
        /// <summary>A modal edit box: the host prints title and message and takes the next token as the text
        /// (<c>Enter</c> keeps the default, <c>Escape</c> cancels).</summary>
        public static bool ShowEditBox(string title, string message, string defaultText, bool multiline, out string text)
        {
            HostCommandLine.Out.WriteLine($"Edit box \"{title}\": {message} [{defaultText}]");
            // The multiline argument is not read here: the text is whatever the next token holds.
            // Rhino's edit box takes several lines of text when multiline is set.
            string t = HostCommandLine.NextToken(message);
            if (t == null || HostCommandLine.IsEscape(t)) { text = null; return false; }
            text = HostCommandLine.IsEnter(t) ? defaultText : t;
            return true;
        }
    }

    public enum MouseButton { None = 0, Left = 1, Right = 2, Middle = 4, XButton1 = 8, XButton2 = 16 }

    public class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs(Rhino.Display.RhinoView view, System.Drawing.Point point, MouseButton button)
        {
            View = view; ViewportPoint = point; MouseButton = button;
        }

        public Rhino.Display.RhinoView View { get; }
        public System.Drawing.Point ViewportPoint { get; }
        public MouseButton MouseButton { get; }
        public bool Cancel { get; set; }
    }

    public abstract class MouseCallback
    {
        static readonly List<MouseCallback> _enabled = new List<MouseCallback>();
        bool _on;

        /// <summary>Enabled callbacks are called, in the order they were enabled, when the host simulates the mouse in a view.</summary>
        public bool Enabled
        {
            get => _on;
            set
            {
                if (_on == value) return;
                _on = value;
                lock (_enabled) { if (value) _enabled.Add(this); else _enabled.Remove(this); }
            }
        }

        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseDoubleClick(MouseCallbackEventArgs e) { }

        internal enum Kind { Move, Down, Up, DoubleClick }

        internal static void Raise(Kind kind, Rhino.Display.RhinoView view, System.Drawing.Point point, MouseButton button)
        {
            MouseCallback[] list;
            lock (_enabled) list = _enabled.ToArray();
            foreach (var cb in list)
            {
                var e = new MouseCallbackEventArgs(view, point, button);
                HostCommandLine.Guard("MouseCallback", () =>
                {
                    switch (kind)
                    {
                        case Kind.Move: cb.OnMouseMove(e); break;
                        case Kind.Down: cb.OnMouseDown(e); break;
                        case Kind.Up: cb.OnMouseUp(e); break;
                        default: cb.OnMouseDoubleClick(e); break;
                    }
                });
                if (e.Cancel) break;
            }
        }
    }

    public static class Localization
    {
        /// <summary>The unit system's name, e.g. "millimeters", "Millimeter", "mm".</summary>
        public static string UnitSystemName(UnitSystem units, bool capitalize, bool singular, bool abbreviate)
        {
            // These are fixed English names here, whereas Rhino gives the unit names in its
            // current language.
            var (plural, one, abbr) = units switch
            {
                UnitSystem.None => ("none", "none", ""),
                UnitSystem.Microns => ("microns", "micron", "um"),
                UnitSystem.Millimeters => ("millimeters", "millimeter", "mm"),
                UnitSystem.Centimeters => ("centimeters", "centimeter", "cm"),
                UnitSystem.Meters => ("meters", "meter", "m"),
                UnitSystem.Kilometers => ("kilometers", "kilometer", "km"),
                UnitSystem.Microinches => ("microinches", "microinch", "uin"),
                UnitSystem.Mils => ("mils", "mil", "mil"),
                UnitSystem.Inches => ("inches", "inch", "in"),
                UnitSystem.Feet => ("feet", "foot", "ft"),
                UnitSystem.Miles => ("miles", "mile", "mi"),
                UnitSystem.Angstroms => ("angstroms", "angstrom", "A"),
                UnitSystem.Nanometers => ("nanometers", "nanometer", "nm"),
                UnitSystem.Decimeters => ("decimeters", "decimeter", "dm"),
                UnitSystem.Dekameters => ("dekameters", "dekameter", "dam"),
                UnitSystem.Hectometers => ("hectometers", "hectometer", "hm"),
                UnitSystem.Megameters => ("megameters", "megameter", "Mm"),
                UnitSystem.Gigameters => ("gigameters", "gigameter", "Gm"),
                UnitSystem.Yards => ("yards", "yard", "yd"),
                UnitSystem.PrinterPoints => ("points", "point", "pt"),
                UnitSystem.PrinterPicas => ("picas", "pica", "pc"),
                UnitSystem.NauticalMiles => ("nautical miles", "nautical mile", "nmi"),
                UnitSystem.AstronomicalUnits => ("astronomical units", "astronomical unit", "AU"),
                UnitSystem.LightYears => ("light years", "light year", "ly"),
                UnitSystem.Parsecs => ("parsecs", "parsec", "pc"),
                _ => ("custom units", "custom unit", "cu"),
            };
            string s = abbreviate ? abbr : singular ? one : plural;
            return capitalize && s.Length > 0 ? char.ToUpperInvariant(s[0]) + s.Substring(1) : s;
        }
    }
}
