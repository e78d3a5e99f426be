using System.Collections.Generic;
using Newtonsoft.Json;

namespace SkyCivAPI.Models
{
    /// <summary>A section of the SkyCiv model (s3d_model "sections", keyed by Index).</summary>
    public class Section
    {
        [JsonIgnore]
        public int Index { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>SkyCiv's library path (string[]: country, library, shape group, designation) or a name.</summary>
        [JsonProperty("load_section", NullValueHandling = NullValueHandling.Ignore)]
        public object LoadSection { get; set; }

        [JsonProperty("material_id")]
        public int MaterialId { get; set; }

        /// <summary>The shape and dimensions, for a section that SkyCiv builds from dimensions.</summary>
        [JsonProperty("info", NullValueHandling = NullValueHandling.Ignore)]
        public SectionSubItem SectionSubItem { get; set; }

        public Section()
        {
        }

        public Section(int index, string name)
        {
            Index = index;
            Name = name;
        }
    }

    /// <summary>A section built from its shape and named dimensions.</summary>
    public class SectionSubItem
    {
        [JsonProperty("shape")]
        public string Shape { get; set; }

        [JsonProperty("dimensions")]
        public Dictionary<string, double> Dimensions { get; set; }
    }
}
