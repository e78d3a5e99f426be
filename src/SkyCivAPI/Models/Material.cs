/*
 * Index is excluded from the JSON and only keys the material in the model. The public fields carry
 * JsonProperty attributes, so Json.NET writes them under SkyCiv's names.
 */
using Newtonsoft.Json;

namespace SkyCivAPI.Models
{
    /// <summary>A material of the SkyCiv model (s3d_model "materials", keyed by Index).</summary>
    public class Material
    {
        [JsonIgnore]
        public int Index { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("class")]
        public string Class { get; set; }

        [JsonProperty("elasticity_modulus")]
        public double Elasticity_modulus;

        [JsonProperty("poissons_ratio")]
        public double Poissons_ratio;

        [JsonProperty("yield_strength")]
        public double YieldStrength;

        [JsonProperty("ultimate_strength")]
        public double UltimateStrength;

        [JsonProperty("density")]
        public double Density;

        /// <summary>
        /// Only index and name are set here; Class stays null and the numeric properties stay 0
        /// until assigned.
        /// </summary>
        public Material(int index, string name)
        {
            Index = index;
            Name = name;
        }
    }
}
