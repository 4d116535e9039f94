// Stand-in for RhinoCommon: Rhino.Input.GetResult, StringParser and StringParserSettings (length expressions).
using System.Globalization;

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Color = 5, Undo = 6, Miss = 7, Point = 8, Point2d = 9, Line2d = 10, Rectangle2d = 11, Object = 12, String = 13, CustomMessage = 14, Timeout = 15, Circle = 16, Plane = 17, Cylinder = 18, Sphere = 19, Angle = 20, Distance = 21, Direction = 22, Frame = 23, ExitRhino = 0x0FFFFFFF }

    public class StringParserSettings
    {
        /// <summary>
        /// Every call returns a new settings object with no properties, whereas RhinoCommon's parse
        /// settings carry options that steer parsing.
        /// </summary>
        public static StringParserSettings DefaultParseSettings => new StringParserSettings();
    }

    public static class StringParser
    {
        // metres per unit of each unit system the parser knows
        static double Metres(UnitSystem u) => u switch
        {
            UnitSystem.Microns => 1e-6, UnitSystem.Millimeters => 1e-3, UnitSystem.Centimeters => 1e-2,
            UnitSystem.Meters => 1, UnitSystem.Kilometers => 1e3, UnitSystem.Microinches => 0.0254e-6,
            UnitSystem.Mils => 0.0254e-3, UnitSystem.Inches => 0.0254, UnitSystem.Feet => 0.3048,
            UnitSystem.Miles => 1609.344, UnitSystem.Angstroms => 1e-10, UnitSystem.Nanometers => 1e-9,
            UnitSystem.Decimeters => 0.1, UnitSystem.Dekameters => 10, UnitSystem.Hectometers => 100,
            UnitSystem.Megameters => 1e6, UnitSystem.Gigameters => 1e9, UnitSystem.Yards => 0.9144,
            UnitSystem.PrinterPoints => 0.0254 / 72, UnitSystem.PrinterPicas => 0.0254 / 6,
            UnitSystem.NauticalMiles => 1852, _ => 1,
        };

        static readonly (string name, UnitSystem unit)[] Suffixes =
        {
            ("millimeters", UnitSystem.Millimeters), ("millimetres", UnitSystem.Millimeters), ("millimeter", UnitSystem.Millimeters), ("mm", UnitSystem.Millimeters),
            ("centimeters", UnitSystem.Centimeters), ("centimetres", UnitSystem.Centimeters), ("centimeter", UnitSystem.Centimeters), ("cm", UnitSystem.Centimeters),
            ("kilometers", UnitSystem.Kilometers), ("kilometres", UnitSystem.Kilometers), ("km", UnitSystem.Kilometers),
            ("meters", UnitSystem.Meters), ("metres", UnitSystem.Meters), ("meter", UnitSystem.Meters), ("metre", UnitSystem.Meters), ("m", UnitSystem.Meters),
            ("inches", UnitSystem.Inches), ("inch", UnitSystem.Inches), ("in", UnitSystem.Inches), ("\"", UnitSystem.Inches),
            ("feet", UnitSystem.Feet), ("foot", UnitSystem.Feet), ("ft", UnitSystem.Feet), ("'", UnitSystem.Feet),
            ("yards", UnitSystem.Yards), ("yard", UnitSystem.Yards), ("yd", UnitSystem.Yards),
            ("miles", UnitSystem.Miles), ("mile", UnitSystem.Miles), ("mi", UnitSystem.Miles),
        };

        /// <summary>Parses a length such as <c>12.5</c>, <c>3 m</c>, <c>5'6"</c> or <c>(2+3)*10cm</c> into the output unit system
        /// (a number without a unit is taken in that system). Returns the count of characters parsed, 0 on failure.</summary>
        public static int ParseLengthExpession(string expression, StringParserSettings parse_settings_in, UnitSystem output_length_unit_system, out double value_out)
        {
            value_out = 0;
            if (string.IsNullOrWhiteSpace(expression)) return 0;
            // parse_settings_in is never read, whereas RhinoCommon's parser follows the settings
            // passed in. Here the fixed grammar of Parser applies whatever the caller sets.
            var p = new Parser(expression, Metres(output_length_unit_system));
            try
            {
                double v = p.Expr();
                p.Skip();
                if (p.Pos == 0 || double.IsNaN(v) || double.IsInfinity(v)) return 0;
                value_out = v;
                return p.Pos;
            }
            catch (FormatException) { return 0; }
        }

        sealed class Parser
        {
            readonly string _s; readonly double _out; public int Pos;
            public Parser(string s, double outMetres) { _s = s; _out = outMetres; }
            public void Skip() { while (Pos < _s.Length && char.IsWhiteSpace(_s[Pos])) Pos++; }
            char Peek() { Skip(); return Pos < _s.Length ? _s[Pos] : '\0'; }

            public double Expr()
            {
                double v = Term();
                for (char c = Peek(); c == '+' || c == '-'; c = Peek()) { Pos++; v = c == '+' ? v + Term() : v - Term(); }
                return v;
            }

            double Term()
            {
                double v = Factor();
                for (char c = Peek(); c == '*' || c == '/'; c = Peek()) { Pos++; v = c == '*' ? v * Factor() : v / Factor(); }
                return v;
            }

            double Factor()
            {
                char c = Peek();
                if (c == '-') { Pos++; return -Factor(); }
                if (c == '+') { Pos++; return Factor(); }
                if (c == '(') { Pos++; double v = Expr(); if (Peek() != ')') throw new FormatException(); Pos++; return v; }
                double len = Length(out bool withUnit);
                // feet followed by inches (5'6") add up
                while (withUnit && Peek() is char d && (char.IsDigit(d) || d == '.'))
                {
                    int save = Pos;
                    double more = Length(out bool u2);
                    if (!u2) { Pos = save; break; }
                    len += more;
                }
                return len;
            }

            double Length(out bool withUnit)
            {
                Skip();
                int start = Pos;
                while (Pos < _s.Length && (char.IsDigit(_s[Pos]) || _s[Pos] == '.')) Pos++;
                if (Pos < _s.Length && (_s[Pos] == 'e' || _s[Pos] == 'E') && Pos + 1 < _s.Length && (char.IsDigit(_s[Pos + 1]) || _s[Pos + 1] == '-' || _s[Pos + 1] == '+'))
                {
                    Pos += 2;
                    while (Pos < _s.Length && char.IsDigit(_s[Pos])) Pos++;
                }
                if (Pos == start || !double.TryParse(_s.AsSpan(start, Pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    throw new FormatException();
                withUnit = false;
                int afterNumber = Pos;
                Skip();
                foreach (var (name, unit) in Suffixes)
                {
                    if (string.Compare(_s, Pos, name, 0, name.Length, StringComparison.OrdinalIgnoreCase) != 0) continue;
                    int end = Pos + name.Length;
                    if (char.IsLetter(name[0]) && end < _s.Length && char.IsLetter(_s[end])) continue;
                    Pos = end; withUnit = true;
                    return v * Metres(unit) / _out;
                }
                Pos = afterNumber;
                return v;
            }
        }
    }
}
