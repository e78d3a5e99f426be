/*
 * Tidies a frame model made of a node dictionary and a member list in place before export.
 * ClosestPointOnLineSegment and GetSegmentParameter project a node onto a member.
 * SnapNodesOntoBeams moves nearby nodes onto member lines and can call
 * InsertSnappedNodesIntoBeams, which splits each member at the interior nodes on it and then
 * removes duplicate node pairs. RenumberNodesAndMembers can then compact node indices to 1..n and
 * rewrite the ends of each member to match.
 */
using SkyCivAPI.Constant.Constant;
using SkyCivAPI.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvneRia.Util
{
    public class MemberUtil
    {
        /// <summary>
        /// The closest point is found by projecting AP onto AB to get t, then clamping t to [0,1].
        /// For example, A=(0,0,0), B=(10,0,0) and P=(4,1,0) give t=0.4 and the point (4,0,0), while
        /// P=(12,1,0) gives t=1.2, which is clamped to 1 and returns B.
        /// </summary>
        public static double[] ClosestPointOnLineSegment(double px, double py, double pz,
                                                     double ax, double ay, double az,
                                                     double bx, double by, double bz)
        {
            double[] A = new[] { ax, ay, az };
            double[] B = new[] { bx, by, bz };
            double[] P = new[] { px, py, pz };

            double[] AB = { B[0] - A[0], B[1] - A[1], B[2] - A[2] };
            double[] AP = { P[0] - A[0], P[1] - A[1], P[2] - A[2] };

            double ab2 = AB[0] * AB[0] + AB[1] * AB[1] + AB[2] * AB[2];
            if (ab2 == 0) return A; // degenerate segment

            double t = (AB[0] * AP[0] + AB[1] * AP[1] + AB[2] * AP[2]) / ab2;

            // Clamp to segment
            t = Math.Max(0, Math.Min(1, t));

            return new double[] { A[0] + t * AB[0], A[1] + t * AB[1], A[2] + t * AB[2] };
        }

        /// <summary>
        /// Moves every node that lies within tol of a member it does not end onto that member;
        /// with doSplit the members are then split at those nodes.
        /// </summary>
        public static void SnapNodesOntoBeams(Dictionary<int, Node> nodeDict, List<Member> memberList, double tol, bool doSplit)
        {
            // Nodes are moved in place and in list order, so a node already snapped to one member
            // can be moved again by a later member.
            foreach (var m in memberList)
            {
                // Members whose end nodes are not in the dictionary are skipped.
                if (!nodeDict.TryGetValue(m.NodeA, out var A) || !nodeDict.TryGetValue(m.NodeB, out var B)) continue;

                foreach (var node in nodeDict.Values)
                {
                    if (node.Index == A.Index || node.Index == B.Index) continue;

                    double[] P = ClosestPointOnLineSegment(node.X, node.Y, node.Z, A.X, A.Y, A.Z, B.X, B.Y, B.Z);
                    // Because P is clamped, t is 0 or 1 for nodes past the ends, and the open
                    // interval test below rejects them.
                    double t = GetSegmentParameter(P, new[] { A.X, A.Y, A.Z }, new[] { B.X, B.Y, B.Z });
                    double dx = node.X - P[0];
                    double dy = node.Y - P[1];
                    double dz = node.Z - P[2];

                    // Only nodes beside the member, not beyond its ends
                    if (t > 1e-6 && t < 0.999999 && Math.Sqrt(dx * dx + dy * dy + dz * dz) < tol)
                    {
                        node.X = P[0];
                        node.Y = P[1];
                        node.Z = P[2];
                    }
                }
            }

            if (doSplit)
            {
                // Splitting uses the same tol, so every node snapped above is within tolerance of
                // its member.
                InsertSnappedNodesIntoBeams(nodeDict, memberList, tol);
            }
        }

        /// <summary>
        /// For each member, the interior nodes within snapTol are sorted by t and chained. For
        /// example, member 1–2 with node 5 at t=0.3 and node 7 at t=0.7 becomes 1–5, 5–7 and 7–2,
        /// and every piece keeps the original SectionId.
        /// </summary>
        public static void InsertSnappedNodesIntoBeams(
        Dictionary<int, Node> nodeDict,
        List<Member> memberList,
        double snapTol = 1e-2)
        {
            var newMembers = new List<Member>();
            var membersToRemove = new List<Member>();

            // The loop runs over a copy, and removals and additions wait until after it, so the
            // list is not changed while it is being iterated.
            foreach (var m in memberList.ToList())
            {
                if (!nodeDict.TryGetValue(m.NodeA, out var A) || !nodeDict.TryGetValue(m.NodeB, out var B)) continue;

                var nodesOnBeam = new List<(int idx, double t)>();

                foreach (var node in nodeDict.Values)
                {
                    if (node.Index == A.Index || node.Index == B.Index) continue;

                    double[] P = ClosestPointOnLineSegment(
                        node.X, node.Y, node.Z,
                        A.X, A.Y, A.Z,
                        B.X, B.Y, B.Z);

                    double dx = node.X - P[0];
                    double dy = node.Y - P[1];
                    double dz = node.Z - P[2];
                    double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);

                    if (dist < snapTol)
                    {
                        double t = GetSegmentParameter(P, new[] { A.X, A.Y, A.Z }, new[] { B.X, B.Y, B.Z });
                        if (t > 1e-6 && t < 0.999999)
                            nodesOnBeam.Add((node.Index, t));
                    }
                }

                if (nodesOnBeam.Count > 0)
                {
                    // Sort along the beam axis
                    nodesOnBeam.Sort((a, b) => a.t.CompareTo(b.t));

                    int prev = A.Index;
                    foreach (var (idx, _) in nodesOnBeam)
                    {
                        if (prev == idx) continue; //  skip duplicates / self-link

                        // New member piece
                        newMembers.Add(new Member(newMembers.Count + memberList.Count + 1, prev, idx, m.SectionId));
                        prev = idx;
                    }

                    // Last piece to B
                    if (prev != B.Index)
                        newMembers.Add(new Member(newMembers.Count + memberList.Count + 1, prev, B.Index, m.SectionId));

                    // A member is replaced only when at least one interior node was found, and
                    // members with none stay as they are.
                    membersToRemove.Add(m);
                }
            }

            // Replace old members
            foreach (var m in membersToRemove)
                memberList.Remove(m);

            memberList.AddRange(newMembers);

            // Final cleanup - remove exact duplicates
            var distinctMembers = memberList
                .GroupBy(m => new
                {
                 a = Math.Min(m.NodeA, m.NodeB),
                 b = Math.Max(m.NodeA, m.NodeB)
                 }) //  both orders handled
                 .Select(g => g.First())
                 .ToList();
            // The list is cleared and refilled, not reassigned, so the caller's list instance
            // holds the result.
            memberList.Clear();
            memberList.AddRange(distinctMembers);
        }

        /// <summary>
        /// Returns the unclamped projection parameter. A member shorter than 1e-6 in length gives
        /// 0, which falls outside the (1e-6, 0.999999) window, so no node is placed on it.
        /// </summary>
        private static double GetSegmentParameter(double[] pt, double[] A, double[] B)
        {
            double dx = B[0] - A[0];
            double dy = B[1] - A[1];
            double dz = B[2] - A[2];
            double len2 = dx * dx + dy * dy + dz * dz;
            if (len2 < 1e-12) return 0;
            return ((pt[0] - A[0]) * dx + (pt[1] - A[1]) * dy + (pt[2] - A[2]) * dz) / len2;
        }

        /// <summary>
        /// Re-orders node indices and updates members accordingly
        /// </summary>
        public static void RenumberNodesAndMembers(
            Dictionary<int, Node> nodeDict,
            List<Member> memberList)
        {
            // Map of old index -> new index
            var indexMap = new Dictionary<int, int>();
            // New Node objects are created, so references to the old nodes held elsewhere are not
            // in the rebuilt dictionary.
            var newNodeDict = new Dictionary<int, Node>();

            // Assign new indices sequentially
            int newIndex = 1;
            // Old indices are renumbered in ascending order, so 2, 5 and 9 become 1, 2 and 3 and
            // the relative order is kept.
            foreach (var node in nodeDict.Values.OrderBy(n => n.Index))
            {
                indexMap[node.Index] = newIndex;
                newNodeDict[newIndex] = new Node(newIndex, node.X, node.Y, node.Z);
                newIndex++;
            }

            // Update all members with new node indices
            foreach (var member in memberList)
            {
                // Only the node ends are rewritten and member numbers stay as they are. A member
                // whose end is not in nodeDict makes this lookup throw KeyNotFoundException.
                member.NodeA = indexMap[member.NodeA];
                member.NodeB = indexMap[member.NodeB];
            }

            // Replace old nodeDict with new one
            nodeDict.Clear();
            // The same dictionary instance is refilled, so callers holding it see the new
            // numbering.
            foreach (var kv in newNodeDict)
                nodeDict[kv.Key] = kv.Value;
        }
    }
}
