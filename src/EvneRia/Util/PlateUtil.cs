/*
 * Turns faces of a SolidWorks model into plates and edge members, adding new nodes to a node
 * dictionary shared with the caller. The ModelDoc2 overload reads the first face of each
 * distinctly named feature of three type names. It turns edge intermediate points and end vertices
 * into nodes and members, sorts the face's vertices with NodeUtil.SortVerticies, and chains
 * consecutive ones into members. The IPartDoc overload walks the outer loop of every face of each
 * solid body, finds nodes through MakeKey grid keys, and closes each loop with members. Both
 * overloads give each new member the id MemberList.Count + 1 at the time it is added.
 */
using SkyCivAPI.Models;
using EvneRia.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace EvneRia.Util
{
    public static class PlateUtil
    {
        //each face will create an array of nodes and create a plate out of them.
        public static List<Plate> GetPlates(SolidWorks.Interop.sldworks.ModelDoc2 modelDoc2, int NodeID, Dictionary<int, Node> NodeDict, List<Member> MemberList)
        {

            // NodeID is passed by value: nodes added here take ids above the caller's value, but
            // the caller's own counter does not advance. NodeDict and MemberList are changed in
            // place.
            var platesList = new List<Plate>();

            // The results of the three type-name queries are concatenated into this first list, in
            // the order ICE, Extrusion, ExtruRefSurface; AddRange changes that list itself.
            var first_features = SketchUtil.GetAllFeaturesByType(modelDoc2, "ICE", false);

            // 额外查询 "Extrusion"
            var second_features = SketchUtil.GetAllFeaturesByType(modelDoc2, "Extrusion", false);
            var third_features = SketchUtil.GetAllFeaturesByType(modelDoc2, "ExtruRefSurface", false);

            // 合并三个特征数组
            first_features.AddRange(second_features);
            first_features.AddRange(third_features);

            var plateCount = 1;

            // Names of features already handled. A later feature with a repeated name is skipped,
            // so only its first occurrence can produce a plate.
            var prev_edge_names = new List<string>() { };

            /* for lines generated out of surface intersection */
            List<XYZ> line_nodes = null;

            //iterate through feature list
            for (int i = 0; i < first_features.Count; i++)
            {
                var feature = first_features[i];

                var faces = feature.GetFaces();
                if (faces != null)
                {
                    if (!prev_edge_names.Contains(feature.Name))
                    {
                        prev_edge_names.Add(feature.Name);

                    }
                    else
                    {
                        continue;
                    }
                    // Runs once, so only the first face returned for each feature becomes a plate.
                    for (int j = 0; j < 1; j++)
                    {
                        var face = (SolidWorks.Interop.sldworks.Face2)((object[])faces)[j];

                        Plate plate = new Plate(plateCount, "floor");

                        /* collection of points for bound box function */
                        List<XYZ> boundBoxPts = new List<XYZ>();
                        // plateCount advances for every face examined, so plate ids have gaps
                        // where a face is later rejected for having fewer than two nodes.
                        plateCount++;

                        List<int> nodeIds = new List<int>();

                        /* all the edges */
                        var edgeObjects = (object[])face.GetEdges();

                        var hasIntermediatePoints = false;

                        foreach (var edgeObject in edgeObjects)
                        {
                            // Reset per edge, so an edge's intermediate points reach boundBoxPts
                            // only while that edge is handled. line_nodes itself still holds the
                            // previous edge's points when the current curve is null.
                            hasIntermediatePoints = false;
                            var edge = (SolidWorks.Interop.sldworks.Edge)edgeObject;

                            if (edge.IGetCurve() != null)
                            {

                                /* Check for intermediate points */
                                line_nodes = EdgeUtil.GetIntermediatePoints(edge);
                                XYZ[] nodes_pts_cur_edge = line_nodes.ToArray();

                                if (line_nodes != null && line_nodes.Count > 0)
                                {
                                    hasIntermediatePoints = true;
                                    // Each consecutive pair of intermediate points becomes a
                                    // member. A point becomes a new node only when no node lies
                                    // strictly within 0.12 on every axis. GetExistingID then
                                    // applies the same strict 0.12 box to the same nodes, so it
                                    // returns the matched node or the one just added.
                                    for (int k = 0; k + 1 < nodes_pts_cur_edge.Count(); k++)
                                    {

                                        XYZ point1 = nodes_pts_cur_edge[k];
                                        if (!NodeUtil.containsID(point1.X, point1.Y, point1.Z, NodeDict.Values.ToList()))
                                        {

                                            NodeID += 1;

                                            Node n = new Node(NodeID, point1.X, point1.Y, point1.Z);
                                            NodeDict.Add(NodeID, n);
                                        }
                                        int id1 = NodeUtil.GetExistingID(point1.X, point1.Y, point1.Z, NodeDict.Values.ToList(), 0.12);

                                        XYZ point2 = nodes_pts_cur_edge[k + 1];
                                        if (!NodeUtil.containsID(point2.X, point2.Y, point2.Z, NodeDict.Values.ToList()))
                                        {
                                            NodeID += 1;

                                            Node n = new Node(NodeID, point2.X, point2.Y, point2.Z);
                                            NodeDict.Add(NodeID, n);
                                        }
                                        int id2 = NodeUtil.GetExistingID(point2.X, point2.Y, point2.Z, NodeDict.Values.ToList(), 0.12);

                                        /* Add members accordingly */
                                        if (point1 != null && point2 != null && id1 != id2)
                                        {
                                            Member m = new Member(MemberList.Count + 1, id1, id2, 1) { RotationAngle = 0 };
                                            if (!MemberList.Contains(m))
                                            {
                                                MemberList.Add(m);
                                            }
                                        }
                                    }
                                }


                            }



                            // End vertices enter boundBoxPts only when no stored point lies within
                            // 0.12 on every axis. An edge's intermediate points are appended
                            // between its two vertices without that check, which is why the loop
                            // below skips coincident neighbours.
                            if (edge.IGetStartVertex() != null)
                            {
                                /* start vertex */
                                double[] vertex1 = (double[])edge.IGetStartVertex().GetPoint();
                                XYZ point1 = new XYZ(vertex1[0], vertex1[1], vertex1[2]);

                                if (!NodeUtil.containsID(point1.X, point1.Y, point1.Z, boundBoxPts))
                                {
                                    boundBoxPts.Add(point1);
                                }

                                if (hasIntermediatePoints == true)
                                {
                                    boundBoxPts.AddRange(line_nodes);
                                }

                                /* end vertex */
                                double[] vertex2 = (double[])edge.IGetEndVertex().GetPoint();
                                XYZ point2 = new XYZ(vertex2[0], vertex2[1], vertex2[2]);

                                if (!NodeUtil.containsID(point2.X, point2.Y, point2.Z, boundBoxPts))
                                {
                                    boundBoxPts.Add(point2);
                                }

                            }

                        }

                        /* now sort the array in the correct order */

                        boundBoxPts = NodeUtil.SortVerticies(boundBoxPts);

                        // boundBoxPts has been reordered in place by angle around its centroid if
                        // all its points share one coordinate; otherwise it keeps edge order.
                        if (boundBoxPts != null && boundBoxPts.Count > 0)
                        {
                            XYZ[] boundBoxPointsArr = boundBoxPts.ToArray();

                            // Each sorted point is joined to the next, running k to k + 1 only, so
                            // no member joins the last point back to the first. The ids found or
                            // created here are collected once each in nodeIds, in sorted order,
                            // and become the plate's corner list.
                            for (int k = 0; k + 1 < boundBoxPointsArr.Count(); k++)
                            {
                                /* an arc's end comes twice, as vertex and as intermediate point: no member between them */
                                if (NodeUtil.GetDistance(boundBoxPointsArr[k], boundBoxPointsArr[k + 1]) < 1e-6) continue;

                                Node node1 = null;
                                Node node2 = null;
                                int id1 = 0;
                                int id2 = 0;

                                /* get upper left node */
                                var nodeId = NodeUtil.GetExistingID(boundBoxPointsArr[k].X, boundBoxPointsArr[k].Y, boundBoxPointsArr[k].Z, NodeDict.Values.ToList(), 0);

                                // A result of 0 means no node matched, so a new node takes the
                                // next NodeID and is recorded for the plate.
                                if (nodeId == 0)
                                {
                                    NodeID++;
                                    node1 = new Node(NodeID, boundBoxPointsArr[k].X, boundBoxPointsArr[k].Y, boundBoxPointsArr[k].Z);
                                    id1 = node1.Index;

                                    nodeIds.Add(NodeID);
                                    NodeDict.Add(NodeID, node1);
                                }
                                else
                                {
                                    id1 = nodeId;
                                    if (!nodeIds.Contains(nodeId))
                                    {
                                        nodeIds.Add(nodeId);
                                    }
                                }

                                /* get lower right node */
                                nodeId = NodeUtil.GetExistingID(boundBoxPointsArr[k + 1].X, boundBoxPointsArr[k + 1].Y, boundBoxPointsArr[k + 1].Z, NodeDict.Values.ToList(), 0);
                                if (nodeId == 0)
                                {
                                    NodeID++;
                                    node2 = new Node(NodeID, boundBoxPointsArr[k + 1].X, boundBoxPointsArr[k + 1].Y, boundBoxPointsArr[k + 1].Z);
                                    id2 = node2.Index;

                                    NodeDict.Add(NodeID, node2);
                                    nodeIds.Add(NodeID);
                                }
                                else
                                {
                                    id2 = nodeId;
                                    if (!nodeIds.Contains(nodeId))
                                    {
                                        nodeIds.Add(nodeId);
                                    }
                                }

                                if (id1 != 0 && id2 != 0)
                                {
                                    Member member = new Member(MemberList.Count + 1, id1, id2, 1) { RotationAngle = 0 };
                                    if (!MemberList.Contains(member))
                                    {
                                        MemberList.Add(member);
                                    }
                                }


                            }
                        }


                        // nodeIds round-trips through the comma-joined nodesStr, and empty entries
                        // are skipped. For [3, 4, 5] this gives "3,4,5" and nodes {3, 4, 5}. For
                        // an empty list, Join gives an empty string, Split returns one empty
                        // entry, and nodes becomes a one-element array holding 0.
                        plate.nodesStr = string.Join(",", nodeIds.ToArray());

                        int[] nodes = new int[plate.nodesStr.Split(',').Length];
                        int ctr = 0;
                        foreach (string a in plate.nodesStr.Split(','))
                        {
                            if (a != null && a != "")
                            {
                                nodes[ctr] = int.Parse(a);
                                ctr++;
                            }

                        }
                        plate.nodes = nodes;
                        
                        //Set default plate type
                        if (nodes != null && nodes.Length > 1)
                        {
                            plate.Type = "mindlin";
                            platesList.Add(plate);
                        }
                    }
                }
            }

            return platesList;
        }
        /* 从实体module里提取的plate信息 */
        public static List<Plate> GetPlates(SolidWorks.Interop.sldworks.IPartDoc partDoc, ref int NodeID,Dictionary<int, Node> NodeDict, List<Member> MemberList, Dictionary<string, int> nodeCoordDict, double tol = 1e-4)
        {
            // NodeID is passed by ref, so every node created here advances the caller's counter.
            // nodeCoordDict must hold keys built with NodeUtil.MakeKey and this same tol, so
            // vertices shared with earlier faces or calls resolve to their existing ids.
            List<Plate> platesList = new List<Plate>();
            // Edge pairs are stored as (smaller id, larger id), so a member is added once per
            // undirected edge. The set lives for this call only and does not look at members
            // already in MemberList.
            HashSet<(int A, int B)> alreadyExportedPairs = new HashSet<(int A, int B)>();

            // 获取实体中的面
            object[] bodyObjs = partDoc.GetBodies2((int)SolidWorks.Interop.swconst.swBodyType_e.swSolidBody, true) as object[];
            int plateCount = 1;
            if (bodyObjs == null) return platesList;
            foreach (SolidWorks.Interop.sldworks.IBody2 body in bodyObjs)
            {
                object[] bodyFaces = body.GetFaces() as object[];
                if (bodyFaces == null)
                {
                    continue;
                }
                foreach (SolidWorks.Interop.sldworks.Face2 face in bodyFaces)
                {
                    // Each face takes the next plate id before any check, so faces without loops
                    // or with fewer than three nodes leave gaps. Numbering restarts at 1 on every
                    // call.
                    Plate plate = new Plate(plateCount++, "floor");
                    List<int> nodeIds = new List<int>();
                    List<XYZ> boundBoxPts = new List<XYZ>();
                    // 收 Outer Loop、这一步是为了让plate带有从身体那里提取出来的顶点数据
                    object[] loops = face.GetLoops() as object[];
                    if (loops == null) { continue; }
                    foreach (SolidWorks.Interop.sldworks.Loop2 loop in loops)
                    {
                        // Inner loops, such as hole boundaries, are skipped, so only the outer
                        // boundary's vertices define the plate.
                        if (!loop.IsOuter())
                        {
                            continue;
                        }
                        object[] loopEdges = loop.GetEdges() as object[];
                        if (loopEdges == null)
                        {
                            continue;
                        }
                        foreach (SolidWorks.Interop.sldworks.Edge edge in loopEdges)
                        {
                            SolidWorks.Interop.sldworks.Vertex v1 = edge.GetStartVertex() as SolidWorks.Interop.sldworks.Vertex;
                            SolidWorks.Interop.sldworks.Vertex v2 = edge.GetEndVertex() as SolidWorks.Interop.sldworks.Vertex;

                            // An edge lacking either vertex contributes no nodes.
                            if (v1 != null && v2 != null)
                            {
                                double[] xyz1 = v1.GetPoint() as double[];  // .GetPoint() –> x1,y1,z1 (meters)
                                double[] xyz2 = v2.GetPoint() as double[];

                                // 转成自定义 XYZ 结构
                                XYZ pt1 = new XYZ(xyz1[0], xyz1[1], xyz1[2]);
                                XYZ pt2 = new XYZ(xyz2[0], xyz2[1], xyz2[2]);
                                // A vertex is found by its snapped-grid key. A new node is stored
                                // both under its id in NodeDict and under its key in
                                // nodeCoordDict, so the matching end of the next edge, and any
                                // later face sharing the vertex, reuse it. With tol = 0.0001, a
                                // vertex at (0.10003, 0, 0.2) gets key 0.1000_0.0000_0.2000, and a
                                // neighbouring face's (0.1, 0, 0.2) finds the same id.
                                int id1 = NodeUtil.GetExistingID(pt1.X, pt1.Y, pt1.Z, nodeCoordDict, tol);
                                if (id1 == 0){ 
                                    NodeID++;
                                    NodeDict[NodeID] = new Node(NodeID, pt1.X, pt1.Y, pt1.Z);
                                    nodeCoordDict[NodeUtil.MakeKey(pt1.X, pt1.Y, pt1.Z, tol)] = NodeID;
                                    id1 = NodeID;
                                }
                                // nodeIds keeps each id once, in the order the vertices first
                                // appear while walking the loop's edges. That order serves both as
                                // the plate's corner list and as the chain used for members.
                                if (!nodeIds.Contains(id1)) nodeIds.Add(id1);

                                int id2 = NodeUtil.GetExistingID(pt2.X, pt2.Y, pt2.Z, nodeCoordDict, tol);
                                if (id2 == 0){
                                    NodeID++;
                                    NodeDict[NodeID] = new Node(NodeID, pt2.X, pt2.Y, pt2.Z);
                                    nodeCoordDict[NodeUtil.MakeKey(pt2.X, pt2.Y, pt2.Z, tol)] = NodeID;
                                    id2 = NodeID;
                                }
                                if (!nodeIds.Contains(id2)) nodeIds.Add(id2);

                            }
                        }
                    }

                    // 创建对应的 Plate（参考 Extrusion 版）
                    if (nodeIds.Distinct().Count() >= 3)
                    {
                        plate.nodes = nodeIds.ToArray();
                        platesList.Add(plate);
                    }

                    // 组成杆件，防止重复
                    for (int i = 0; i < nodeIds.Count; i++)
                    {
                        int idA = nodeIds[i];
                        int idB = nodeIds[(i + 1) % nodeIds.Count];
                        var key = (System.Math.Min(idA, idB), System.Math.Max(idA, idB));
                        if (!alreadyExportedPairs.Contains(key))
                        {
                            MemberList.Add(new Member(MemberList.Count + 1, idA, idB, 1) { RotationAngle = 0 });
                            alreadyExportedPairs.Add(key);
                        }
                    }
                }
            }
            return platesList;
        }

    }
}
