using Newtonsoft.Json;

namespace SkyCivAPI.Models
{
    /// <summary>A plate of the SkyCiv model (s3d_model "plates", keyed by Index).</summary>
    public class Plate
    {
        [JsonIgnore]
        public int Index { get; set; }

        /// <summary>What the plate is, e.g. "floor".</summary>
        [JsonIgnore]
        public string Name { get; set; }

        [JsonIgnore]
        public string nodesStr { get; set; }

        [JsonProperty("nodes")]
        public int[] nodes { get; set; }

        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }

        public Plate(int index, string name)
        {
            Index = index;
            Name = name;
        }
    }
}
