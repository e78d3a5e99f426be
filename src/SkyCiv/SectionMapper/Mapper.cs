using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SkyCiv;

namespace cs_section_mapper
{
    public class SectionMatch
    {
        // The SkyCiv designation; null when nothing matches, "NotSupported" when the standard has no SkyCiv library here.
        public string SectionName { get; }

        // Country, library and shape group: the first three parts of SkyCiv's load_section.
        public (string MatchedSectionType, string OriginalProfile, string SectionName) MatchInfo { get; }

        public SectionMatch(string sectionName, (string, string, string) matchInfo)
        {
            SectionName = sectionName;
            MatchInfo = matchInfo;
        }
    }

    // Finds the SkyCiv library section for a SolidWorks weldment profile.
    public class Mapper
    {
        public const string NotSupported = "NotSupported";

        // Shape kinds recognised in profile type folders ("c channel", "angle iron", "square tube"...) and shape groups ("W shapes", "SHS"...).
        private static readonly (string Kind, Regex Pattern)[] Kinds =
        {
            ("angle", new Regex(@"angle|^l\b")),
            ("channel", new Regex(@"channel|pfc|^m?c\b")),
            ("hollow", new Regex(@"tube|pipe|hollow|hss|shs|rhs|chs")),
            ("beam", new Regex(@"beam|column|flange|^(w|s|hp)\b|\bu[bc]\b"))
        };

        private readonly List<SectionLibraryEntry> _library;

        public Mapper()
        {
            _library = SectionLibrary.Load();
        }

        public SectionMatch ClosestSection(SolidWorksHelper helper, string sectionName)
        {
            var candidates = _library.Where(e => e.Standards.Contains(helper._region)).ToList();
            if (candidates.Count == 0)
            {
                return new SectionMatch(NotSupported, ("", "", ""));
            }

            string kind = KindOf(helper.ProfileType);
            if (kind != null)
            {
                candidates = candidates.Where(e => KindOf(e.ShapeGroup) == kind).ToList();
            }

            string name = string.IsNullOrEmpty(sectionName) ? helper.SizeName : sectionName;
            string key = SectionNames.Key(name);
            var match = candidates.FirstOrDefault(e => SectionNames.Key(e.Designation) == key);

            // Within a known shape group the size alone may name the section ("c channel\3 x 5.0" -> C3x5).
            if (match == null && kind != null)
            {
                string bare = SectionNames.Bare(name);
                match = candidates.FirstOrDefault(e => SectionNames.Bare(e.Designation) == bare);
            }

            return match == null
                ? new SectionMatch(null, (null, null, null))
                : new SectionMatch(match.Designation, (match.Country, match.Library, match.ShapeGroup));
        }

        private static string KindOf(string name)
        {
            string lower = (name ?? "").ToLowerInvariant();
            return Kinds.Where(k => k.Pattern.IsMatch(lower)).Select(k => k.Kind).FirstOrDefault();
        }
    }
}
