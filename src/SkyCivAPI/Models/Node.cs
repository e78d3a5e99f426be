using Newtonsoft.Json;

namespace SkyCivAPI.Models
{
    /// <summary>A node of the SkyCiv model (s3d_model "nodes", keyed by Index).</summary>
    public class Node
    {
        [JsonIgnore]
        public int Index { get; set; }

        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("z")]
        public double Z { get; set; }

        public Node(int index, double x, double y, double z)
        {
            Index = index;
            X = x;
            Y = y;
            Z = z;
        }
    }
}
