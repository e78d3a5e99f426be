using System;
using Newtonsoft.Json;

namespace SkyCivAPI.Models
{
    /// <summary>
    /// A member of the SkyCiv model (s3d_model "members", keyed by Index). Two members are equal
    /// when they join the same two nodes, in either order.
    /// </summary>
    public class Member
    {
        [JsonIgnore]
        public int Index { get; set; }

        [JsonProperty("node_A")]
        public int NodeA { get; set; }

        [JsonProperty("node_B")]
        public int NodeB { get; set; }

        [JsonProperty("section_id")]
        public int SectionId { get; set; }

        [JsonProperty("rotation_angle")]
        public double RotationAngle { get; set; }

        public Member(int index, int nodeA, int nodeB, int sectionId)
        {
            Index = index;
            NodeA = nodeA;
            NodeB = nodeB;
            SectionId = sectionId;
        }

        public override bool Equals(object obj)
        {
            return obj is Member other
                && Math.Min(NodeA, NodeB) == Math.Min(other.NodeA, other.NodeB)
                && Math.Max(NodeA, NodeB) == Math.Max(other.NodeA, other.NodeB);
        }

        public override int GetHashCode()
        {
            return Math.Min(NodeA, NodeB) * 397 ^ Math.Max(NodeA, NodeB);
        }
    }
}
