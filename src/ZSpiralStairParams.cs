using System;
using System.Collections.Generic;

namespace BrabeVik
{
    /// <summary>User-facing parameters for the spiral stair.</summary>
    public class ZSpiralStairParams
    {
        /// <summary>True = clockwise, false = counter-clockwise.</summary>
        public bool Clockwise;
        /// <summary>Mirror the whole shape to the other side of the base line.</summary>
        public bool FlipSide;

        /// <summary>
        /// Left at the enum's zero value, which matches the fallback ReadParams uses when the key
        /// is missing.
        /// </summary>
        public StairConstruction Construction;

        public bool Debug;

        public double Radius = 300.0;
        public double Height = 3000.0;
        public double TargetRiser = 175.0;
        public double Going = 280.0;
        public double Width = 1000.0;

        public double TreadThick = 50.0;
        public double RiserThick = 20.0;
        public double Nosing = 25.0;

        /// <summary>Stair code (landing rules).</summary>
        public StairCodeStd Code = StairCodeStd.IBC;

        // --- Construction ---
        public double SlabThickness = 150.0;      // R.C.: whole-body slab thickness
        public double RampThickness = 150.0;      // R.C.: skin parallel to the going
        public double PlatformWidth = 1100.0;     // the walking landing (chord width)
        public bool TrimPlatform = true;          // blend platform where treads overlap it

        // --- Wood stringer ---
        public double StringerThick = 50.0;       // stringer plate thickness
        public double StringerDepth = 300.0;      // stringer plate depth
        public double RailInset = 50.0;           // railing rail inset from the outer edge

        // --- Code landings ---
        public bool Landing = false;              // enable the code landing system
        /// <summary>When true, automatic splits are spread evenly; when false, splits pack
        /// greedily up to the cap (50+25 rather than 38+37) — same count, unequal.
        /// Custom landings are cut at their position either way.</summary>
        public bool EvenLandings = true;
        /// <summary>Absolute heights of extra landings; each is cut at its nearest riser.</summary>
        public List<double> CustomLandingHeights = new List<double>();
        public bool LandingLeadingTread = true;

        // --- Railing ---
        public bool StringerIn;                   // inner stringer plate
        public bool StringerOut;                  // outer stringer plate
        public bool RailingIn;                    // inner rail line
        public bool RailingOut;                   // outer rail line

        /// <summary>Multi-storey spec. Empty = single storey from <see cref="Height"/>.
        /// When set, its Heights drive the code instead of Height.</summary>
        public List<StoreyLevel> Levels = new List<StoreyLevel>();

        /// <summary>Storeys below the datum; the plan's ZDatum is their summed height.
        /// 0 = none. Clamped to [0, storey count - 1].</summary>
        public int Basements = 0;

        /// <summary>Expand <see cref="Levels"/> into one entry per storey (each
        /// Count added upward). Empty = single storey from <see cref="Height"/>.</summary>
        public List<double> ExpandStoreys()
        {
            // Each level contributes Count copies of its Height. For example,
            // ("G",3000,2),("R",3500,1) gives [3000, 3000, 3500].
            var list = new List<double>();
            foreach (var l in Levels)
                for (int k = 0; k < Math.Max(0, l.Count); ++k)
                    if (l.Height > 0) list.Add(l.Height);
            // If nothing valid was added, a single storey of Height is used, so the result is
            // never empty.
            if (list.Count == 0) list.Add(Height);
            return list;
        }

        /// <summary>
        /// MemberwiseClone shares list references, so both lists are rebuilt. Each StoreyLevel is
        /// re-created, so edits to the clone do not reach this instance.
        /// </summary>
        public ZSpiralStairParams Clone()
        {
            var c = (ZSpiralStairParams)MemberwiseClone();
            c.Levels = new List<StoreyLevel>(Levels.Count);
            foreach (var l in Levels) c.Levels.Add(new StoreyLevel(l.Label, l.Height, l.Count));
            c.CustomLandingHeights = new List<double>(CustomLandingHeights);
            return c;
        }
    }
}
