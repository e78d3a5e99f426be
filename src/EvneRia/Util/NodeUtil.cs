/*
 * Static helpers that match, deduplicate and merge structural nodes by coordinate, and that order
 * polygon corners. Most matching scans a list linearly with a per-axis box test and a fixed 0.12
 * tolerance, and returns the first hit. The Dictionary overload of GetExistingID works
 * differently: it snaps coordinates to a grid and looks up a string key from MakeKey, so stored
 * ids and lookups must use the same tolerance. CleanNodes and CollapseNodeClusters rewrite node
 * dictionaries in place, and CollapseNodeClusters also repoints member ends. SortCornersClockwise
 * reads the shared static ReferencePoint, which must be assigned before that comparer is used.
 */
using SkyCivAPI.Models;
using EvneRia.Models;
using System;
using System.Collections.Generic;
using System.Linq;


namespace EvneRia.Util
{
    public class NodeUtil
    {
        #region "Properties"
        /// <summary>
        /// Centre used by SortCornersClockwise. It is global static state, so every sort using that
        /// comparer sees whatever value was last assigned.
        /// </summary>
        public static XYZ ReferencePoint { get; set; }
        #endregion

        #region "Constructor"
        private NodeUtil() { }
        #endregion

        #region "Methods"

        /// <summary>
        /// Keeps the first node of each group whose coordinates fall strictly within 0.12 per axis
        /// of an already kept node, preserving input order. The passed-in nodes are modified: their
        /// coordinates are rounded to 5 decimals even when the node is dropped. The result depends
        /// on order. With X values 0, 0.1 and 0.2, the 0.1 node is dropped against 0, but 0.2 is
        /// kept because it is compared only with kept nodes and differs from 0 by 0.2.
        /// </summary>
        public static List<Node> removeDuplicates(List<Node> nodesList)
        {
            List<Node> newList = new List<Node>();
            foreach (var n in nodesList)
            {
                // Round coordinates to 5 decimal places for consistent comparison.
                n.X = Math.Round(n.X, 5);
                n.Y = Math.Round(n.Y, 5);
                n.Z = Math.Round(n.Z, 5);
                if (!containsID(Math.Round(n.X, 5), Math.Round(n.Y, 5), Math.Round(n.Z, 5), newList))
                {
                    newList.Add(n);
                }
            }
            return newList;
        }



        /// <summary>
        /// Linear scan that returns true on the first node lying strictly within 0.12 of the point
        /// on every axis. The test is a box, not a sphere, so a point 0.1 off on all three axes
        /// still matches.
        /// </summary>
        public static bool containsID(double x, double y, double z, List<Node> nodes)
        {
            double unit_factor = 1;

            double tol = 0.12;
            int nodeId = 0;
            bool doesContains = false;

            for (int k = 0; k < nodes.Count(); k++)
            {
                Node node = nodes[k];

                if (Math.Abs(node.X - x * unit_factor) < tol && Math.Abs(node.Y - y * unit_factor) < tol && Math.Abs(node.Z - z * unit_factor) < tol)
                {
                    nodeId = node.Index;
                    doesContains = true;
                    break;
                }
            }

            return  doesContains;

        }

        /// <summary>
        /// Same box test as the Node overload, applied to plain points, for dropping near-repeated
        /// vertices from a point list.
        /// </summary>
        public static bool containsID(double x, double y, double z, List<XYZ> nodes)
        {
            double unit_factor = 1;

            double tol = 0.12;
            bool doesContains = false;

            for (int k = 0; k < nodes.Count(); k++)
            {
                XYZ node = nodes[k];

                if (Math.Abs(node.X - x * unit_factor) < tol && Math.Abs(node.Y - y * unit_factor) < tol && Math.Abs(node.Z - z * unit_factor) < tol)
                {
                    doesContains = true;
                    break;
                }
            }

            return doesContains;

        }

        /// <summary>
        /// Returns the first node within 0.12 on each axis of the query point scaled by
        /// unit_factor, or null when none matches. Unlike containsID, the bounds are inclusive, so
        /// a difference of exactly the tolerance counts as a match.
        /// </summary>
        public static Node GetNodeFromCoords(List<Node> nodeList, double X, double Y, double Z, double unit_factor = 1)
        {
            double tol = 0.12;

            Node reqNode = null;

            foreach (var node in nodeList)
            {
                if (Math.Abs(node.X - X * unit_factor) <= tol && Math.Abs(node.Y - Y * unit_factor) <= tol && Math.Abs(node.Z - Z * unit_factor) <= tol)
                {
                    reqNode = node;
                    break;
                }
            }

            return reqNode;
        }


        /// <summary>
        /// Inclusive per-axis test with tolerance 0.12. The double overload below uses a strict
        /// comparison, so the two disagree at exactly the tolerance.
        /// </summary>
        public static bool IsEqual(XYZ a, XYZ b)
        {
            double tol = 0.12;

            bool isEqual = false;

            if (Math.Abs( a.X - b.X) <= tol && Math.Abs(a.Y - b.Y) <= tol && Math.Abs(a.Z - b.Z) <= tol)
            {
                isEqual = true;
            }

            return isEqual;
        }

        public static bool IsEqual(double a, double b)
        {
            double tol = 0.12;

            bool isEqual = false;

            if (Math.Abs(a - b) < tol)
            {
                isEqual = true;
            }

            return isEqual;
        }


        /// <summary>
        /// Each coordinate uses the default ToString, so the decimal separator follows the current
        /// culture; the slash separates the three values.
        /// </summary>
        public static string PointString(XYZ a)
        {
            return a.X.ToString() + "/" + a.Y.ToString() + "/" + a.Z.ToString();
        }

        /// <summary>
        /// Rounds the query to 5 decimals, as removeDuplicates does to stored nodes, then returns
        /// the first node within 0.12 inclusive on each axis, or null.
        /// </summary>
        public static Node IsExists(XYZ findXYZ, List<Node> nodeList)
        {
            bool doesExist = false;
            double tol = 0.12;
            double unit_factor = 1;

            foreach (var node in nodeList)
            {
                if (Math.Abs(node.X - Math.Round(findXYZ.X * unit_factor, 5)) <= tol && Math.Abs(node.Y - Math.Round(findXYZ.Y * unit_factor, 5)) <= tol && Math.Abs(node.Z - Math.Round(findXYZ.Z * unit_factor, 5)) <= tol)
                {
                    doesExist = true;
                    return node;
                }
            }

            return null;
        }

        /// <summary>
        /// Check which ID(index) a node possesses by supplying it's corresponding coordinates and returns the id if found else returns 0
        /// </summary>
        /// <param name="x">X Coordinate of the node</param>
        /// <param name="y">Y Coordinate of the node</param>
        /// <param name="z">Z Coordinate of the node</param>
        /// <param name="nodes">List of current nodes with IDs</param>
        /// <param name="tol">Tolerance for matching</param>
        /// <returns></returns>
        public static int GetExistingID(double x, double y, double z, List<Node> nodes, double tol = 0.01)
        {
            // Returns the Index of the first node lying strictly within tol on every axis, or 0
            // when none matches, so a node whose Index is 0 cannot be told apart from a miss.
            // Because the comparison is strict, tol must be positive for anything to match.
            double unit_factor = 1;

            int nodeId = 0;
            bool doesContains = false;

            for (int k = 0; k < nodes.Count(); k++)
            {
                Node node = nodes[k];

                if (Math.Abs(node.X - x * unit_factor) < tol && Math.Abs(node.Y - y * unit_factor) < tol && Math.Abs(node.Z - z * unit_factor) < tol)
                {
                    nodeId = node.Index;
                    doesContains = true;
                    break;
                }
            }

            return nodeId;
        }

        /// <summary>
        /// Snaps v to the nearest multiple of tol. Math.Round defaults to banker's rounding, so
        /// exact halves go to the even multiple. Example: v = 0.12346 with tol = 0.0001 gives
        /// Math.Round(1234.6) = 1235, times 0.0001 = 0.1235.
        /// </summary>
        public static double round(double v, double tol) => Math.Round(v / tol) * tol;

        /// <summary>
        /// Builds the key for the Dictionary overload of GetExistingID: each coordinate is snapped
        /// with round, then printed with four decimals in the current culture. With tol = 0.0001,
        /// (1.00004, 2, 3) and (0.99996, 2, 3) both snap to 1.0000 and share the key
        /// 1.0000_2.0000_3.0000. Two close points on either side of a half-step boundary get
        /// different keys.
        /// </summary>
        public static string MakeKey(double x, double y, double z, double tol) =>
          $"{round(x, tol):F4}_{round(y, tol):F4}_{round(z, tol):F4}";

        /// <summary>
        /// Constant-time counterpart of the list overload. It returns the id stored under the
        /// snapped point's key, or 0 when absent. The key must be built with the same tol used when
        /// the ids were stored, or equal points will miss.
        /// </summary>
        public static int GetExistingID(double x, double y, double z, Dictionary<string, int> nodeDict, double tol)
        {
            string key = MakeKey(x, y, z, tol);
            if (nodeDict.TryGetValue(key, out int id)) return id;
            return 0;
        }

        /// <summary>
        /// Merge nodes whose distance is less than mergeTol:
        /// Return: When two nodes are merged, the new node list is passed back and the member's NodeA/NodeB is updated
        /// </summary>
        public static void CollapseNodeClusters(Dictionary<int, Node> nodeDict, List<Member> memberList, double mergeTol = 0.01)
        {
            // 复制一份节点坐标列表以变异 nodeDict
            var simpleNodes = nodeDict.Values
                                      .Select(n => (n.Index, n.X, n.Y, n.Z))
                                      .ToList();

            // 用于记录：合并后哪些 “旧 ID” 映射到新的主 ID
            var idMap = new Dictionary<int, int>();

            // 聚类：遍历所有节点坐标，找到距离小于 mergeTol 的一组
            int newCounter = 1;
            // Greedy single pass: each unused node seeds a cluster that takes every other unused
            // node within mergeTol of the seed itself, not of other members, so clusters do not
            // chain. With mergeTol 0.01 and nodes 1, 2, 3 at x = 0, 0.005, 0.012, seed 1 takes 2
            // (distance 0.005) but not 3 (0.012). Node 3 then forms its own cluster, although it
            // is only 0.007 from node 2. Seeds follow nodeDict's enumeration order, so the result
            // depends on that order.
            var usedOld = new HashSet<int>();
            foreach (var nA in simpleNodes)
            {
                if (usedOld.Contains(nA.Index)) continue;
                var cluster = new List<int> { nA.Index };
                foreach (var nB in simpleNodes)
                {
                    if (nA.Index == nB.Index || usedOld.Contains(nB.Index))
                        continue;

                    // 计算欧氏距离
                    double dx = nA.X - nB.X;
                    double dy = nA.Y - nB.Y;
                    double dz = nA.Z - nB.Z;
                    double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);

                    if (dist < mergeTol)
                    {
                        // 将 nB 也扔到同一个 cluster 里
                        cluster.Add(nB.Index);
                    }
                }

                // cluster 的第一个节点作为主节点
                var master = cluster[0];
                // 给 cluster 里的所有 old 节点，都映射到主节点
                foreach (var oldIdx in cluster)
                {
                    // Every visited node gets an idMap entry, including singletons mapped to
                    // themselves, so idMap.Values is exactly the set of surviving master ids.
                    idMap[oldIdx] = master;
                    usedOld.Add(oldIdx);
                }
                newCounter++;
            }

            // 遍历所有杆件，将 NodeA/NodeB 改到“新 ID”
            foreach (var m in memberList)
            {
                // Member ends whose id is not a key of nodeDict have no idMap entry and stay
                // unchanged.
                if (idMap.TryGetValue(m.NodeA, out int newA)) m.NodeA = newA;
                if (idMap.TryGetValue(m.NodeB, out int newB)) m.NodeB = newB;
            }
            // ---------- MASTER‑ONLY NODE DICT ----------
            // 只保留那些 Key（节点 ID）出现在 idMap.Values（即所有 master ID）里的 Node
            var masterNodeIds = new HashSet<int>(idMap.Values);
            // Masters keep their own Node object and coordinates; merged nodes are dropped rather
            // than averaged in.
            var masterOnlyNodes = nodeDict
                                  .Where(pair => masterNodeIds.Contains(pair.Key))
                                  .ToDictionary(pair => pair.Key, pair => pair.Value);

            // 用新的 Master‑Only 字典替换原来的字典
            nodeDict.Clear();
            // Refilling the same instance after Clear is how the result reaches the caller, since
            // the method returns nothing.
            foreach (var kvp in masterOnlyNodes)
                nodeDict.Add(kvp.Key, kvp.Value);
        }

        /// <summary>
        /// Find distance between two nodes
        /// </summary>
        /// <param name="firstNodePoint">Indicate First Node Point coordinates using XYZ class</param>
        /// <param name="secondNodePoint">Indicate Second Node Point coordinates using XYZ class</param>
        /// <returns></returns>
        public static double GetDistance(XYZ firstNodePoint, XYZ secondNodePoint)
        {
            //using formula D=math.sqrt((xB-xA)^+(yB-yA)^2+(zB-zA)^2)
            double a = firstNodePoint.X - secondNodePoint.X;
            double b = firstNodePoint.Y - secondNodePoint.Y;
            double c = firstNodePoint.Z - secondNodePoint.Z;

            double distance = Math.Sqrt(a * a + b * b + c * c);
            return distance;
        }


        /// <summary>
        /// Calculate cross product between two vectors
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static XYZ Cross(XYZ a, XYZ b)
        {
            // Right-handed cross product a × b; for a = (1,0,0) and b = (0,1,0) it gives (0,0,1).
            return new XYZ(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }


        /// <summary>
        /// Comparer by polar angle around ReferencePoint in the XY plane, ignoring Z. Math.Atan2
        /// yields values in (−π, π], and ascending angle runs counterclockwise when X points right
        /// and Y points up. A point directly left of the reference (angle π) therefore sorts last.
        /// </summary>
        public static int SortCornersClockwise(Node A, Node B)
        {
            double a = Math.Atan2(A.Y - ReferencePoint.Y, A.X - ReferencePoint.X);
            double b = Math.Atan2(B.Y - ReferencePoint.Y, B.X - ReferencePoint.X);

            if (a < b) return -1;
            if (b < a) return 1;
            return 0;
        }

        /**
         * This function gets the centroid of the floor points
         **/
        public static XYZ FindCentroid(List<XYZ> points)
        {
            var centroid_x = 0.0;
            var centroid_y = 0.0;
            var centroid_z = 0.0;

            foreach (var p in points)
            {
                centroid_x += p.X;
                centroid_y += p.Y;
                centroid_z += p.Z;
            }

            // For an empty list, Count converts to double in the division, so 0.0 / 0 gives NaN
            // coordinates.
            var center = new XYZ(centroid_x / points.Count, centroid_y / points.Count, centroid_z / points.Count);

            return center;
        }

        //sorts points around a centroid so plates are defined properly
        public static List<XYZ> SortVerticies(List<XYZ> points)
        {

            var X = false;
            var Y = false;
            var Z = false;

            XYZ center = FindCentroid(points);

            List<double> normal_vector = new List<double>() { };

            // A list is reordered only when one coordinate is exactly equal for all points, with
            // no tolerance; points on an inclined plane come back in their original order. The
            // list is sorted in place and the same instance is returned.
            if (points != null && points.Count > 0)
            {
                // All points share X, so they are sorted by angle in the YZ plane, taken as
                // Atan2(dy, dz) and shifted into [0, 360). Example: dz = 0 and dy = −1 gives −90°,
                // then (−90 + 360) % 360 = 270.
                if (!points.Select(p => p.X).Distinct().Skip(1).Any())
                {
                    points.Sort((a, b) =>
                    {
                        var ang1 = (ToDegrees(Math.Atan2(a.Y - center.Y, a.Z - center.Z)) + 360) % 360;
                        var ang2 = (ToDegrees(Math.Atan2(b.Y - center.Y, b.Z - center.Z)) + 360) % 360;

                        return ang1.CompareTo(ang2);
                    });
                }

                // If more than one axis is constant, as with collinear points, each matching block
                // sorts again and the last one applied decides the order.
                if (!points.Select(p => p.Y).Distinct().Skip(1).Any())
                {
                    points.Sort((a, b) =>
                    {
                        var ang1 = (ToDegrees(Math.Atan2(a.X - center.X, a.Z - center.Z)) + 360) % 360;
                        var ang2 = (ToDegrees(Math.Atan2(b.X - center.X, b.Z - center.Z)) + 360) % 360;

                        return ang1.CompareTo(ang2);
                    });
                }

                if (!points.Select(p => p.Z).Distinct().Skip(1).Any())
                {
                    points.Sort((a, b) =>
                    {
                        var ang1 = (ToDegrees(Math.Atan2(a.X - center.X, a.Y - center.Y)) + 360) % 360;
                        var ang2 = (ToDegrees(Math.Atan2(b.X - center.X, b.Y - center.Y)) + 360) % 360;

                        return ang1.CompareTo(ang2);
                    });
                }
            }


            return points;
        }

        public static double ToDegrees(double radians)
        {
            return (180 / Math.PI) * radians;
        }

        //Remove Duplicates (mainly for combined bodies)
        public static Dictionary<int, Node> CleanNodes(
    Dictionary<int, Node> originalNodeDict,
    out Dictionary<string, int> positionToNewId)
        {
            // Keeps the first node seen at each position and renumbers the survivors 1, 2, 3… in
            // enumeration order. Positions compare as six-decimal strings in the current culture,
            // so points that round to the same six decimals collapse together. Kept Node objects
            // are the same instances as in originalNodeDict, and their Index is overwritten.
            // Example: {5: (0,0,0), 7: (1,0,0), 9: (0,0,0)} yields {1: node 5, 2: node 7} and
            // drops node 9; positionToNewId maps the two position strings to 1 and 2.
            var cleanDict = new Dictionary<int, Node>();
            positionToNewId = new Dictionary<string, int>();
            int currentId = 1;
            foreach (var kvp in originalNodeDict)
            {
                var n = kvp.Value;
                string posKey = $"{n.X:0.000000},{n.Y:0.000000},{n.Z:0.000000}";  // 构造唯一 Key

                if (!positionToNewId.ContainsKey(posKey))                                  // 用 ContainsKey 检测
                {
                    n.Index = currentId;
                    cleanDict[currentId] = n;
                    positionToNewId[posKey] = currentId;
                    currentId++;
                }
            }
            return cleanDict;
        }



    }

    #endregion
}
