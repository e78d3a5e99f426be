/*
 * Tests MemberUtil.SnapNodesOntoBeams, which moves nodes within the tolerance onto a member and
 * may split that member, changing the node dictionary and the member list in place. Members are
 * compared as ordered node pairs so that direction does not matter.
 */
using System.Collections.Generic;
using System.Linq;
using EvneRia.Util;
using SkyCivAPI.Models;
using Xunit;

namespace EvneRia.Tests
{
    /// <summary>Joining the exported geometry: nodes beside a member are snapped onto it and split it.</summary>
    public class SnapTests
    {
        [Fact]
        public void A_node_just_off_a_member_moves_onto_it_and_splits_it_one_further_off_does_not()
        {
            var nodes = new Dictionary<int, Node>
            {
                [1] = new Node(1, 0, 0, 0),
                [2] = new Node(2, 4, 0, 0),
                [3] = new Node(3, 1, 0.005, 0),   // 5 mm off the member
                [4] = new Node(4, 3, 0.05, 0),    // 50 mm off
                [5] = new Node(5, 4.005, 0, 0)    // beyond its end
            };
            var members = new List<Member> { new Member(1, 1, 2, 7) };

            // Node 3 is 0.005 from the member and within the 0.01 tolerance, so it snaps to
            // (1,0,0) and splits 1–2 into 1–3 and 3–2. Node 4, 0.05 away, stays where it is. Node
            // 5 lies beyond the end and is not moved.
            MemberUtil.SnapNodesOntoBeams(nodes, members, tol: 0.01, doSplit: true);

            Assert.Equal(0, nodes[3].Y, 9);
            Assert.Equal(1, nodes[3].X, 9);
            Assert.Equal(0.05, nodes[4].Y, 9);
            Assert.Equal(4.005, nodes[5].X, 9);
            Assert.Equal(new[] { (1, 3), (2, 3) }, members.Select(m => (System.Math.Min(m.NodeA, m.NodeB), System.Math.Max(m.NodeA, m.NodeB))).OrderBy(p => p));
            // Both pieces of the split member keep section 7.
            Assert.All(members, m => Assert.Equal(7, m.SectionId));
        }

        [Fact]
        public void Without_split_the_node_moves_but_the_member_stays_whole()
        {
            var nodes = new Dictionary<int, Node>
            {
                [1] = new Node(1, 0, 0, 0),
                [2] = new Node(2, 0, 4, 0),
                [3] = new Node(3, 0.004, 2, 0)
            };
            var members = new List<Member> { new Member(1, 1, 2, 1) };

            MemberUtil.SnapNodesOntoBeams(nodes, members, tol: 0.01, doSplit: false);

            Assert.Equal(0, nodes[3].X, 9);
            Assert.Single(members);
        }

        [Fact]
        public void A_member_on_a_missing_node_is_passed_over_and_the_others_still_split()
        {
            var nodes = new Dictionary<int, Node>
            {
                [1] = new Node(1, 0, 0, 0),
                [2] = new Node(2, 4, 0, 0),
                [3] = new Node(3, 2, 0.005, 0)
            };
            // Member 1 refers to node 9, which is not in the dictionary; it is expected to stay
            // 9–2 while member 2 splits at node 3.
            var members = new List<Member> { new Member(1, 9, 2, 1), new Member(2, 1, 2, 1) };

            MemberUtil.SnapNodesOntoBeams(nodes, members, tol: 0.01, doSplit: true);

            Assert.Equal(new[] { (1, 3), (2, 3), (2, 9) }, members.Select(m => (System.Math.Min(m.NodeA, m.NodeB), System.Math.Max(m.NodeA, m.NodeB))).OrderBy(p => p));
        }
    }
}
