using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>The score analysis's shading-tint overlay: each scored shell's mesh drawn shaded with the fill its score
    /// gets, with the score printed over the labeled shells. The original shell objects are culled while it is shown.</summary>
    internal class ZScoreTintConduit : DisplayConduit
    {
        public readonly List<(Guid Shell, Mesh Mesh, double Score, Point3d LabelAt)> Items = new List<(Guid, Mesh, double, Point3d)>();
        /// <summary>
        /// This set is matched against Items by shell id. Ids with no item print nothing.
        /// </summary>
        public HashSet<Guid> Labeled = new HashSet<Guid>();   // shells whose score is printed
        /// <summary>The shell's fill: positive scores shade from pale toward green (saturated at 10), negative scores
        /// toward red (saturated at -5).</summary>
        public static Color ColorOf(double score)
        {
            // At -2.5, u is 0.5, giving (222,120,110). At -5 or below the colour is (210,70,60).
            // Positive scores run from (190,225,170) at 0, through (115,180,115) at 5, to
            // (40,135,60) at 10 or above.
            if (score < 0) { double u = System.Math.Min(1, -score / 5.0); return Color.FromArgb((int)(235 - 25 * u), (int)(170 - 100 * u), (int)(160 - 100 * u)); }
            double t = System.Math.Min(1, score / 10.0);
            return Color.FromArgb((int)(190 - 150 * t), (int)(225 - 90 * t), (int)(170 - 110 * t));
        }
        /// <summary>
        /// The tinted meshes must be in the box or the viewport may clip them. Every Mesh in Items
        /// must be non-null.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { foreach (var it in Items) { e.IncludeBoundingBox(it.Mesh.GetBoundingBox(false)); } }
        /// <summary>
        /// Hiding the shell leaves only its tinted mesh visible. The scan is linear in Items for
        /// each drawn object.
        /// </summary>
        protected override void ObjectCulling(CullObjectEventArgs e) { foreach (var it in Items) { if (it.Shell == e.RhinoObject.Id) { e.CullObject = true; return; } } }
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            foreach (var it in Items)
            {
                var dm = new DisplayMaterial(Color.Black, 0) { Emission = ColorOf(it.Score), Specular = Color.Black, Shine = 0 };   // emission only: the picked color reaches the pixel as-is (no specular lift)
                e.Display.DrawMeshShaded(it.Mesh, dm);
                // "0.#" keeps at most one decimal, so 3.14 prints as "3.1" and 3.0 prints as "3".
                if (Labeled.Contains(it.Shell)) { e.Display.Draw2dText(it.Score.ToString("0.#"), Color.Black, it.LabelAt, true, 14); }   // score text centered on the label point
            }
        }
    }
}
