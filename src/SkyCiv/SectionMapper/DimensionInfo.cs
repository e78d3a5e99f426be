using System.Collections.Generic;

namespace cs_section_mapper
{
    // A section SkyCiv builds from its shape and named dimensions (in the standard's unit).
    public class DimensionInfo
    {
        public string Shape { get; set; }

        public Dictionary<string, double> DimsDict { get; set; }
    }
}
