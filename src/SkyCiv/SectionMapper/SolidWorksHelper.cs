/*
 * Splits a backslash-separated path from its end. For example, "...\ansi inch\c channel\3 x
 * 5.0.sldlfp" gives SizeName "3 x 5.0", ProfileType "c channel" and _region "ansi inch". Parts
 * that are missing become "".
 */
using System.Text.RegularExpressions;

namespace cs_section_mapper
{
    // Splits a weldment profile path "...\weldment profiles\<standard>\<profile type>\<size>.sldlfp".
    public class SolidWorksHelper
    {
        public string _region;

        public string ProfileType { get; }

        public string SizeName { get; }

        public SolidWorksHelper(string swProfilePath)
        {
            string[] parts = (swProfilePath ?? "").Split('\\');
            int n = parts.Length;

            SizeName = Regex.Replace(parts[n - 1], @"\.sldlfp$", "", RegexOptions.IgnoreCase).Trim();
            ProfileType = n > 1 ? parts[n - 2].Trim().ToLowerInvariant() : "";
            // Lowercased, so Mapper can compare it with SectionLibrary's lowercased Standards.
            _region = n > 2 ? parts[n - 3].Trim().ToLowerInvariant() : "";
        }
    }
}
