/*
 * Turns a size name into a shape and named dimensions, using substrings of the lowercased
 * profile-type folder. The rules are tried in order and the first one that fits wins. Each rule
 * also checks how many numbers there are, and for hollow shapes that twice the wall is less than
 * the smallest outer size. Any other size name gives null.
 */
using System.Collections.Generic;
using System.Linq;
using cs_section_mapper;

namespace SkyCiv.Sections
{
    // Builds shape-and-dimension sections from SolidWorks size names, in the standard's unit ("mm" or "in").
    public class SectionHelper
    {
        /// <summary>
        /// Set by SectionTypeFactory ("in" for "ansi inch", else "mm"); the dimensions built here
        /// are not converted.
        /// </summary>
        public string Unit { get; }

        public SectionHelper(string unit)
        {
            Unit = unit;
        }

        // "50 x 30 x 2.6" in "rectangular tube" -> hollow rectangle, height 50, width 30, thickness 2.6; null when not buildable.
        public DimensionInfo GetSectionWiseDims(string sectionName, string unused, string profileTypeFolder)
        {
            // Null when any x-separated part is not a number, e.g. "W8x31", whose "W8" part fails.
            double[] n = SectionNames.Numbers(sectionName);
            if (n == null)
            {
                return null;
            }

            string type = (profileTypeFolder ?? "").ToLowerInvariant();

            // "50 x 30 x 2.6": 2 × 2.6 = 5.2 < min(50, 30), so this gives a hollow rectangle 50 ×
            // 30 with wall 2.6.
            if ((type.Contains("rectangular tube") || type.Contains("rhs")) && n.Length == 3 && 2 * n[2] < n.Take(2).Min())
            {
                return Dims("hollow rectangle", ("height", n[0]), ("width", n[1]), ("thickness", n[2]));
            }
            // Both "40 x 3" and "40 x 40 x 3" give a 40 × 40 square with wall 3, since 6 < 40. "40
            // x 30 x 3" is rejected here.
            if ((type.Contains("square tube") || type.Contains("shs")) && (n.Length == 2 || (n.Length == 3 && n[0] == n[1])) && 2 * n.Last() < n[0])
            {
                return Dims("hollow rectangle", ("height", n[0]), ("width", n[0]), ("thickness", n.Last()));
            }
            // Two numbers, diameter then wall, e.g. "60.3 x 3.9".
            if ((type.Contains("pipe") || type.Contains("chs") || type.Contains("round tube")) && n.Length == 2 && 2 * n[1] < n[0])
            {
                return Dims("hollow circle", ("diameter", n[0]), ("thickness", n[1]));
            }
            if (type.Contains("round bar") && n.Length == 1)
            {
                return Dims("circle", ("diameter", n[0]));
            }
            if ((type.Contains("flat bar") || type.Contains("rectangular bar")) && n.Length == 2)
            {
                return Dims("rectangle", ("height", n[0]), ("width", n[1]));
            }
            if (type.Contains("square bar") && n.Length == 1)
            {
                return Dims("rectangle", ("height", n[0]), ("width", n[0]));
            }
            return null;
        }

        /// <summary>
        /// The dimension names must be distinct, since ToDictionary throws on a duplicate key.
        /// </summary>
        private static DimensionInfo Dims(string shape, params (string Name, double Value)[] dims)
        {
            return new DimensionInfo { Shape = shape, DimsDict = dims.ToDictionary(d => d.Name, d => d.Value) };
        }
    }
}
