using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SkyCivAPI.Models;

namespace EvneRia.Models
{
    /// <summary>
    /// Per-extraction scratch state, so that anything left over from a previous extraction
    /// never contaminates the next one.
    /// </summary>
    public class ExtractionContext
    {
        public Dictionary<int, Node> NodeDict { get; } = new Dictionary<int, Node>();

        /// <summary>
        /// Coordinate key -> node ID, so repeated vertices collapse onto a single node.
        /// </summary>
        public Dictionary<string, int> CoordKeyToId { get; } = new Dictionary<string, int>();

        public List<Member> MemberList { get; } = new List<Member>();
        public HashSet<string> MemberHash { get; } = new HashSet<string>();

        /// <summary>Bounding box, centroid and centroid node ID per anchor plate.</summary>
        public List<(double[] Box, double[] Centroid, int CentroidId)> AnchorPlates { get; } =
            new List<(double[], double[], int)>();

        /// <summary>Next free node ID.</summary>
        public int NodeID;

        /// <summary>Math utility for the configuration currently being extracted.</summary>
        public MathUtility MathUtil { get; set; }

        /// <summary>
        /// The arguments replace the initializer-created collections, so the caller and this
        /// context share the same instances. A null argument leaves that property null.
        /// </summary>
        public ExtractionContext(
            int startingId,
            Dictionary<int, Node> nodeDict,
            Dictionary<string, int> coordKeyToId,
            List<Member> memberList,
            HashSet<string> memberHash,
            List<(double[] Box, double[] Centroid, int CentroidId)> anchorPlates)
        {
            // Node IDs continue from the caller's sequence, which keeps IDs unique across
            // extractions that share NodeDict.
            NodeID = startingId;
            NodeDict = nodeDict;
            CoordKeyToId = coordKeyToId;
            MemberList = memberList;
            MemberHash = memberHash;
            AnchorPlates = anchorPlates;
        }
    }
}
