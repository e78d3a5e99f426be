using System;
using cs_section_mapper;

namespace SkyCiv.Sections.factory
{
    public static class SectionTypeFactory
    {
        // Any standard gets a helper: inches for "ansi inch", millimetres for the metric ones.
        public static SectionHelper GetSectionHelper(string region, string path)
        {
            if (string.IsNullOrEmpty(region))
            {
                region = new SolidWorksHelper(path)._region;
            }
            return new SectionHelper(string.Equals(region, "ansi inch", StringComparison.OrdinalIgnoreCase) ? "in" : "mm");
        }
    }
}
