/*
 * Gives each section a lasting integer label index, kept in a user string on its object
 * attributes, and turns that index into letters.
 */
using Rhino;
using Rhino.DocObjects;
using System.Text;

namespace BrabeVik
{
    public static class ZSectionLabel
    {
        public const string Key = "zSectionLabelIdx";

        public static int NextIndex(RhinoDoc doc)
        {
            // Starts at -1 so a document without labelled objects hands out 0; hidden and locked
            // objects are scanned too.
            int max = -1;
            ObjectEnumeratorSettings s = new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = true, HiddenObjects = true };
            foreach (RhinoObject o in doc.Objects.GetObjectList(s))
            {
                if (int.TryParse(o.Attributes.GetUserString(Key), out int v) && v > max) max = v;
            }
            return max + 1;
        }

        public static void Ensure(RhinoDoc doc, ObjectAttributes attr)
        {
            if (string.IsNullOrEmpty(attr.GetUserString(Key)))
                attr.SetUserString(Key, NextIndex(doc).ToString());
        }

        /// <summary>
        /// Missing or non-numeric values read as 0.
        /// </summary>
        public static int Read(ObjectAttributes a)
            => int.TryParse(a.GetUserString(Key), out int v) ? v : 0;

        public static string Letter(int idx)
        {
            // Bijective base 26 where 0 is A, 25 is Z and negatives read as A; 26 gives AA: 27
            // steps to 26, remainder 0 is A, then 1 steps to 0, another A.
            if (idx < 0) idx = 0;
            StringBuilder sb = new StringBuilder();
            idx += 1;
            while (idx > 0)
            {
                idx -= 1;
                sb.Insert(0, (char)('A' + (idx % 26)));
                idx /= 26;
            }
            return sb.ToString();
        }
    }
}
