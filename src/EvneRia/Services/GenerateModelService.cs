/*
 * Builds a SkyCivModelObject (nodes, members, materials, sections, plates and settings) from the
 * active SolidWorks document. GenerateModel walks sketch, pattern and extrusion features and
 * matches coordinates against existing nodes through NodeUtil.GetExistingID. It also copies
 * members for body patterns. GenerateModelV2 clears the static collections and reads materials and
 * sections. It then has ExtractCenterlinesAndMembers fill the static NodeDict and MemberList
 * through GetOrAddNode and the plate anchors, after which it passes the graph through the NodeUtil
 * and MemberUtil steps, deduplicates and renumbers it. Both ask the user through Yes/No message
 * boxes when sections are unmatched or no material exists, and return null on No; the static
 * fields tie each call to ResetTransientState and to _App being set first.
 */
using EvneRia.Util;
using SkyCivAPI.Models;
using SkyCivAPI.Services;
using EvneRia.Models;
using System;
using Xarial.XCad.SolidWorks;
using SolidWorks.Interop.sldworks;
using System.Linq;
using System.Diagnostics;
using SolidWorks.Interop.swconst;
using System.Collections.Generic;
using System.Windows.Forms;

namespace EvneRia.Services
{
    /// <summary>
    /// Only OnCloud is per instance; unit_system, _App, mathUtil and the node, member, coordinate
    /// and plate collections are static, so every instance and every call shares them.
    /// </summary>
    public class GenerateModelService
    {
        /// <summary>
        /// Stays false with the parameterless constructor; only the second constructor sets it.
        /// </summary>
        public bool OnCloud = false;
        public GenerateModelService()
        {
            // do nothing
        }

        public GenerateModelService(bool OnCloud)
        {
            this.OnCloud = OnCloud;
        }

        /// <summary>
        /// Written by GenerateModel only, and only when GetUserUnit returns a unit; otherwise
        /// SkyCivModelObject and APIUnits receive the value left by an earlier call, or null on the
        /// first call. GenerateModelV2 uses a local of the same name and leaves this field
        /// untouched.
        /// </summary>
        public static string unit_system;
        /// <summary>
        /// Set at the start of GenerateModelV2; ExtractCenterlinesAndMembers reads it to get a
        /// MathUtility, so calling that method directly needs this field assigned first.
        /// </summary>
        public static ISldWorks _App;

        /// <summary>
        /// Builds the model in one pass over the feature list. Nodes are found or created by
        /// coordinate through NodeUtil.GetExistingID, which returns 0 for no match, and each member
        /// gets Index = memberList.Count + 1 at insertion, so indices run 1..n. Sketch lines and
        /// arcs come first, then body patterns copy the members that already exist. After the
        /// geometry, section and material gaps are confirmed with the user: a No returns null,
        /// otherwise the collections go into a new SkyCivModelObject.
        /// </summary>
        public SkyCivModelObject GenerateModel(ISldWorks App)
        {
            // Stored in the static field, so the MathUtility from the latest call is what every
            // other user of mathUtil sees.
            mathUtil = (IMathUtility)App.GetMathUtility();  // Gets the math utility from SolidWorks

            var id = string.Empty;
            // ActiveDoc is the document in focus; the method reads its selection manager, sketch
            // manager and feature tree, so a document has to be open.
            var model = (ModelDoc2)App.ActiveDoc;
            var selMgr = (SelectionMgr)model.SelectionManager;
            Body2 solidBody = null;


            Curve[] curves = new Curve[1];

            // Incremented before each new node, so ids start at 1 and 0 is free to mean "no node"
            // in the GetExistingID checks below.
            int nodeIdCounter = 0;
            List<Node> nodeList = new List<Node>();
            List<Member> memberList = new List<Member>();
            // Materials are read before any geometry; the same dictionary is later passed by ref
            // to SectionUtil.GetSections, which may replace or extend it.
            Dictionary<int, Material> materialDict = MaterialUtil.GetMaterials(App, model, solidBody);
            Dictionary<int, Node> nodeDict = new Dictionary<int, Node>();

            Sketch skMember = null;
            SketchManager swSkMgr = null;
            Sketch swSketch = null;

            swSkMgr = model.SketchManager;
            ModelDocExtension skWdExt = model.Extension;

            // get the active sketch
            swSketch = model.SketchManager.ActiveSketch;

            // Get unit system from SolidWorks
            var userUnit = (UserUnit)model.GetUserUnit((int)swUserUnitsType_e.swLengthUnit);

            // Multiplier applied to every coordinate read below; at 1.0 the coordinates stay in
            // the meters the SolidWorks API reports, whatever the document's display units.
            double meterConversion = 1.00d;
            string unit = userUnit.GetUnitsString(true);

            // Only the metric/imperial flag comes from the document unit; it selects the unit
            // system of the exported model and does not scale coordinates.
            if (userUnit != null)
            {
                if (userUnit.IsMetric())
                {
                    unit_system = "metric";
                }
                else
                {
                    unit_system = "imperial";
                }
            }

            // Plates are built first and may add nodes to nodeDict and members to memberList;
            // those nodes then take part in the coordinate matching for every sketch point below.
            List<Plate> plates = PlateUtil.GetPlates(model, nodeIdCounter, nodeDict, memberList);
            // Resyncs the counter so new ids follow the plate nodes; e.g. 8 plate nodes with ids
            // 1..8 make the next sketch node 9. This keeps ids unique only while the plate nodes
            // are numbered contiguously from 1.
            nodeIdCounter = nodeDict.Count;

            Dictionary<Edge, double> pEdgeLengths = new Dictionary<Edge, double>();

            // The five feature kinds are joined in this order: 3D sketches, 2D sketches, linear
            // patterns, circular patterns, extrusions. As a result, every sketch has produced its
            // members before any pattern tries to copy them.
            List<Feature> allFeatures = SketchUtil.GetAllFeaturesByType(model, "3DProfileFeature");
            List<Feature> planeProfileFeatures = SketchUtil.GetAllFeaturesByType(model, "ProfileFeature");
            List<Feature> planeLinearPatternFeatures = SketchUtil.GetAllFeaturesByType(model, "LPattern");
            List<Feature> planeCircularPatternFeatures = SketchUtil.GetAllFeaturesByType(model, "CirPattern");
            List<Feature> planeExtrudeFeatures = SketchUtil.GetAllFeaturesByType(model, "Extrusion");

            allFeatures.AddRange(planeProfileFeatures);
            allFeatures.AddRange(planeLinearPatternFeatures);
            allFeatures.AddRange(planeCircularPatternFeatures);
            allFeatures.AddRange(planeExtrudeFeatures);

            LinearPatternFeatureData linearPattern = null;
            CircularPatternFeatureData circularPattern = null;

            // Holds the names already processed; a feature met again under the same name is
            // skipped, so each named feature is handled once even if it appears in more than one
            // list.
            List<string> FeatNames = new List<string>();

            int k = 0;

            // k is advanced on every path: at the end of the body, or inside the duplicate-name
            // branch just before its continue.
            while (k < allFeatures.Count)
            {
                Feature pFeature = allFeatures[k];

                if (!FeatNames.Contains(pFeature.Name))
                {
                    FeatNames.Add(pFeature.Name);
                }
                else
                {
                    k++;
                    continue;
                }

                skMember = null;
                // Only sketch features yield a Sketch here; pattern and extrusion features fall
                // through to the pattern checks with skMember left null.
                if (pFeature.GetSpecificFeature2() is Sketch)
                {
                    skMember = (Sketch)pFeature.GetSpecificFeature2();
                }

                if (skMember != null)
                {
                    // GetLines2 packs 12 doubles per line. The code reads offsets 6..8 as the
                    // start point and 9..11 as the end point, and skips any line whose value at
                    // offset 1 equals 6.
                    int lineCountCalculated = skMember.GetLineCount2(1);
                    double[] Lines = (double[])skMember.GetLines2(1);

                    SkyCivAPI.Models.Node tempNode = null;
                    SkyCivAPI.Models.Node tempNode2 = null;

                    // ModelToSketchTransform maps model space to sketch space, so its inverse
                    // carries sketch-local line endpoints into model coordinates before they are
                    // matched against nodes.
                    MathTransform transform = skMember.ModelToSketchTransform.Inverse() as MathTransform;
                    MathUtility swMathUtil = App.GetMathUtility() as MathUtility;

                    for (int i = 0; i < lineCountCalculated; i++)
                    {
                        int linestyle;
                        int.TryParse(swLineStyles_e.swLineCENTER.ToString(), out linestyle);
                        if (Lines[12 * i + 1] != 6)
                        {
                            XYZ tempXYZ1 = (new XYZ(Lines[12 * i + 6] * meterConversion, Lines[12 * i + 7] * meterConversion, Lines[12 * i + 8] * meterConversion));
                            XYZ tempXYZ2 = (new XYZ(Lines[12 * i + 9] * meterConversion, Lines[12 * i + 10] * meterConversion, Lines[12 * i + 11] * meterConversion));

                            // Sketch-local endpoints are wrapped as MathPoints so the SolidWorks
                            // transform can be applied to them.
                            MathPoint localptStart = (MathPoint)swMathUtil.CreatePoint(new double[] { tempXYZ1.X, tempXYZ1.Y, tempXYZ1.Z });
                            MathPoint localptEnd = (MathPoint)swMathUtil.CreatePoint(new double[] { tempXYZ2.X, tempXYZ2.Y, tempXYZ2.Z });

                            MathPoint globalptStart = localptStart.MultiplyTransform(transform) as MathPoint;
                            MathPoint globalptEnd = localptEnd.MultiplyTransform(transform) as MathPoint;

                            double[] globalStartPt = (double[])globalptStart.ArrayData;
                            XYZ nodeLocationStart = (new XYZ(globalStartPt[0], globalStartPt[1], globalStartPt[2]));

                            double[] globalEndPt = (double[])globalptEnd.ArrayData;
                            XYZ nodeLocationEnd = (new XYZ(globalEndPt[0], globalEndPt[1], globalEndPt[2]));


                            // A start point that matches an existing node reuses that node;
                            // otherwise a new node is added, so the shared endpoint of two
                            // connected lines ends up as one node.
                            int existingID = (NodeUtil.GetExistingID(nodeLocationStart.X, nodeLocationStart.Y, nodeLocationStart.Z, nodeDict.Values.ToList()));

                            if (existingID == 0)
                            {

                                nodeIdCounter++;

                                tempNode = new Node(nodeIdCounter, nodeLocationStart.X, nodeLocationStart.Y, nodeLocationStart.Z);
                                nodeDict.Add(nodeIdCounter, tempNode);
                            }
                            else
                            {
                                // Reuses the matched node, so the member below connects to it
                                // rather than to a second node at the same spot.
                                nodeDict.TryGetValue(existingID, out tempNode);
                            }

                            existingID = (NodeUtil.GetExistingID(nodeLocationEnd.X, nodeLocationEnd.Y, nodeLocationEnd.Z, nodeDict.Values.ToList()));
                            if (existingID == 0)
                            {

                                nodeIdCounter++;

                                tempNode2 = new Node(nodeIdCounter, nodeLocationEnd.X, nodeLocationEnd.Y, nodeLocationEnd.Z);
                                nodeDict.Add(nodeIdCounter, tempNode2);
                            }
                            else
                            {
                                nodeDict.TryGetValue(existingID, out tempNode2);
                            }

                            // TryGetValue leaves the node null when the id is missing from
                            // nodeDict; such a line then produces no member.
                            if (tempNode != null && tempNode2 != null)
                            {
                                // Both endpoints resolving to the same node would make a
                                // zero-length member, which is not added.
                                if (tempNode.Index != tempNode2.Index)
                                {

                                    // Index is Count + 1 at creation, with section id 1 and
                                    // rotation 0; the Contains check uses Member's own equality to
                                    // reject repeats.
                                    Member tempMember = new Member(memberList.Count + 1, tempNode.Index, tempNode2.Index, 1)
                                    {
                                        RotationAngle = 0,
                                    };

                                    if (!memberList.Contains(tempMember))
                                    {
                                        memberList.Add(tempMember);
                                    }
                                }
                            }
                        }
                    }




                    // Arcs are packed as 16 doubles each; offsets 6..8 are read as the start,
                    // 9..11 as the end and 12..14 as the center.
                    int arcCountCalculated = skMember.GetArcCount();
                    double[] arcPropArray = (double[])skMember.GetArcs2();


                    for (int i = 0; i < arcCountCalculated; i++)
                    {
                        // Arc coordinates are read straight from the packed array and used as they
                        // are.
                        var startPt = new XYZ(arcPropArray[16 * i + 6] * meterConversion, arcPropArray[16 * i + 7] * meterConversion, arcPropArray[16 * i + 8] * meterConversion);
                        var endPt = new XYZ(arcPropArray[16 * i + 9] * meterConversion, arcPropArray[16 * i + 10] * meterConversion, arcPropArray[16 * i + 11] * meterConversion);
                        var centerPt = new XYZ(arcPropArray[16 * i + 12] * meterConversion, arcPropArray[16 * i + 13] * meterConversion, arcPropArray[16 * i + 14] * meterConversion);
                        // get magnitude of arc and radius
                        var xdiff = startPt.X - centerPt.X;
                        var ydiff = startPt.Y - centerPt.Y;
                        var zdiff = startPt.Z - centerPt.Z;
                        // Radius is the start-to-center distance; e.g. start (3,4,0) and center
                        // (0,0,0) give 5.
                        double radius = Math.Sqrt(xdiff * xdiff + ydiff * ydiff + zdiff * zdiff);

                        // Filter points in nodeDictionary that are with (delta) of the radius,
                        Dictionary<int, Node> filteredNodeDict = new Dictionary<int, Node>();
                        List<Node> nodeList1 = new List<Node>();
                        foreach (KeyValuePair<int, Node> node in nodeDict)
                        {
                            var nodeDistance = NodeUtil.GetDistance(centerPt, new XYZ(node.Value.X, node.Value.Y, node.Value.Z));
                            // Any node already in nodeDict, from any sketch or plate, counts as
                            // lying on the arc when its distance from the center is within 0.12 of
                            // the radius. E.g. with radius 5, a node at distance 5.1 is kept and
                            // one at 5.2 is not.
                            if (Math.Abs(nodeDistance - radius) <= 0.12)
                            {
                                if (!filteredNodeDict.ContainsKey(node.Key))
                                {
                                    filteredNodeDict.Add(node.Key, node.Value);
                                    nodeList1.Add(node.Value);
                                }
                            }
                        }

                        // Sort points clockwise or counter-clockwise
                        NodeUtil.ReferencePoint = centerPt;
                        // NodeUtil.ReferencePoint is a static field read by the comparator, so it
                        // has to hold this arc's center before Sort runs.
                        nodeList1.Sort(NodeUtil.SortCornersClockwise);
                        var points = nodeList1.ToArray();

                        // Get XYZ 
                        for (var j = 0; j < points.Count(); j++)
                        {
                            if (j + 1 < points.Count())
                            {
                                var curr = points.ElementAt(j);
                                // The two ids are compared below so that a pair whose points match
                                // the same node is not joined.
                                var existingID1 = (NodeUtil.GetExistingID(curr.X, curr.Y, curr.Z, nodeDict.Values.ToList()));

                                Node next = null;
                                next = points.ElementAt(j + 1);
                                var existingID2 = (NodeUtil.GetExistingID(next.X, next.Y, next.Z, nodeDict.Values.ToList()));


                                Member circlemember = new Member(memberList.Count + 1, curr.Index, next.Index, 1)
                                {
                                    RotationAngle = 0
                                };

                                if (!memberList.Contains(circlemember))
                                {
                                    if (existingID1 != existingID2)
                                    {
                                        memberList.Add(circlemember);
                                    }
                                }
                            }
                        }
                    }

                }

                // Linear patterns are handled only when they pattern bodies; copies are built only
                // from sketch nodes that the seed bodies' vertices match.
                if (pFeature.GetDefinition() is LinearPatternFeatureData)
                {
                    linearPattern = pFeature.GetDefinition() as LinearPatternFeatureData;

                    if (linearPattern != null)
                    {
                        // A linear pattern that does not pattern bodies produces nothing here.
                        if (linearPattern.BodyPattern)
                        {

                            MathTransform patTrans = null;
                            int incD1 = (linearPattern.D1TotalInstances);
                            int incD2 = (linearPattern.D2TotalInstances);
                            // The transform search runs over D1 + D2 instance numbers, starting at
                            // 1, but stops at the first non-null transform; that transform's
                            // translation becomes the one-step pattern offset.
                            int maxInst = incD1 + incD2;
                            XYZ patternDir = null;
                            for (int i = 1; i <= maxInst; i++)
                            {
                                patTrans = linearPattern.GetTransform(i);

                                if (patTrans != null)
                                {
                                    double[] patPara = (double[])patTrans.ArrayData;
                                    // ArrayData of a MathTransform holds the 3x3 rotation in
                                    // elements 0..8 and the translation in 9..11; the translation
                                    // is rounded to 5 decimals.
                                    patternDir = new XYZ(Math.Round(patPara[9] * meterConversion, 5), Math.Round(patPara[10] * meterConversion, 5), Math.Round(patPara[11] * meterConversion, 5));
                                    break;
                                }
                            }

                            object[] patBodArr = (object[])linearPattern.PatternBodyArray;

                            // Maps a seed node id to the ids of its copies in step order, e.g.
                            // node 5 -> [copy one step away, copy two steps away].
                            Dictionary<int, List<int>> tempDict = new Dictionary<int, List<int>>();

                            List<XYZ> tempStartPt = new List<XYZ>();
                            List<XYZ> tempEndPt = new List<XYZ>();

                            foreach (var vPat in patBodArr)
                            {
                                // A null entry in the seed body array is skipped.
                                Body2 bod = (Body2)vPat;
                                if (bod != null)
                                {
                                    int nodeID = 0;
                                    int nodeID_1 = 0;
                                    var edgeArr = (object[])bod.GetEdges();
                                    var doOnce = false;
                                    // The start and end vertex of each edge are handled the same
                                    // way: the rounded vertex is matched to an existing node and,
                                    // if one is found, copied along the pattern direction.
                                    for (int i = 0; i < edgeArr.Length; i++)
                                    {
                                        doOnce = false;
                                        var currEdge = (Edge)edgeArr[i];
                                        // Edges that report no start vertex are skipped, along
                                        // with their end point.
                                        if (currEdge.IGetStartVertex() != null)
                                        {
                                            var startptArr = (double[])currEdge.IGetStartVertex().GetPoint();
                                            // Vertex coordinates are rounded to 5 decimals before
                                            // matching, the same rounding applied to the pattern
                                            // offset.
                                            var startPt = new XYZ(Math.Round(startptArr[0] * meterConversion, 5), Math.Round(startptArr[1] * meterConversion, 5), Math.Round(startptArr[2] * meterConversion, 5));
                                            tempStartPt.Add(startPt);

                                            var duplicateID = (NodeUtil.GetExistingID(startPt.X, startPt.Y, startPt.Z, nodeDict.Values.ToList()));

                                            // Only vertices that coincide with a node already
                                            // built from the sketches are copied; other body
                                            // vertices are ignored.
                                            if (duplicateID > 0)
                                            {
                                                List<int> memberStartNodes = new List<int>();
                                                // Copies are made along direction 1 only: j runs
                                                // from 1 to D1TotalInstances - 1, since instance 0
                                                // is the seed. E.g. D1 = 3, step (0,0,2) and a seed
                                                // node at (0,0,0) give nodes at (0,0,2) and (0,0,4),
                                                // and a node already sitting at either spot is
                                                // reused.
                                                for (int j = 1; j < incD1; j++)
                                                {
                                                    var patDistMulti = new XYZ(patternDir.X * j, patternDir.Y * j, patternDir.Z * j);
                                                    var existingID1 = (NodeUtil.GetExistingID(startPt.X + patDistMulti.X, startPt.Y + patDistMulti.Y, startPt.Z + patDistMulti.Z, nodeDict.Values.ToList()));
                                                    if (existingID1 == 0)
                                                    {

                                                        nodeIdCounter++;

                                                        nodeID = nodeIdCounter;

                                                        nodeDict.Add(nodeIdCounter, new Node(nodeIdCounter, startPt.X + patDistMulti.X, startPt.Y + patDistMulti.Y, startPt.Z + patDistMulti.Z));
                                                    }
                                                    else
                                                    {
                                                        nodeID = existingID1;
                                                    }

                                                    // The first copy creates the list; later copies are
                                                    // appended only when not already present, so the
                                                    // list stays in step order without repeats.
                                                    if (!tempDict.ContainsKey(duplicateID))
                                                    {
                                                        memberStartNodes.Add(nodeID);
                                                        tempDict.Add(duplicateID, memberStartNodes);
                                                    }
                                                    else
                                                    {
                                                        List<int> existingNodes = null;
                                                        tempDict.TryGetValue(duplicateID, out existingNodes);
                                                        if (!existingNodes.Contains(nodeID))
                                                        {
                                                            existingNodes.Add(nodeID);
                                                            tempDict.Remove(duplicateID);
                                                            tempDict.Add(duplicateID, existingNodes);
                                                        }
                                                    }
                                                }
                                            }

                                            // The end point is handled inside the same
                                            // start-vertex check, in the same way as the start
                                            // point.
                                            var endptArr = (double[])currEdge.IGetEndVertex().GetPoint();
                                            var endPt = new XYZ(Math.Round(endptArr[0] * meterConversion, 5), Math.Round(endptArr[1] * meterConversion, 5), Math.Round(endptArr[2] * meterConversion, 5));
                                            tempEndPt.Add(endPt);
                                            var duplicateID1 = (NodeUtil.GetExistingID(endPt.X, endPt.Y, endPt.Z, nodeDict.Values.ToList()));

                                            if (duplicateID1 > 0)
                                            {
                                                List<int> memberEndNodes = new List<int>();
                                                for (int j = 1; j < incD1; j++)
                                                {
                                                    var patDistMulti = new XYZ(patternDir.X * j, patternDir.Y * j, patternDir.Z * j);
                                                    var existingID1 = (NodeUtil.GetExistingID(endPt.X + patDistMulti.X, endPt.Y + patDistMulti.Y, endPt.Z + patDistMulti.Z, nodeDict.Values.ToList()));
                                                    if (existingID1 == 0)
                                                    {

                                                        nodeIdCounter++;

                                                        nodeID = nodeIdCounter;

                                                        nodeDict.Add(nodeIdCounter, new Node(nodeIdCounter, endPt.X + patDistMulti.X, endPt.Y + patDistMulti.Y, endPt.Z + patDistMulti.Z));
                                                    }
                                                    else
                                                    {
                                                        nodeID = existingID1;
                                                    }

                                                    if (!tempDict.ContainsKey(duplicateID1))
                                                    {
                                                        memberEndNodes.Add(nodeID);
                                                        tempDict.Add(duplicateID1, memberEndNodes);
                                                    }
                                                    else
                                                    {
                                                        List<int> existingNodes = null;
                                                        tempDict.TryGetValue(duplicateID1, out existingNodes);
                                                        if (!existingNodes.Contains(nodeID))
                                                        {
                                                            existingNodes.Add(nodeID);
                                                            tempDict.Remove(duplicateID1);
                                                            tempDict.Add(duplicateID1, existingNodes);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // ival starts at the member count before any copies are added, so the
                            // backward walk visits only existing members; copies appended during
                            // the walk sit beyond it and are not copied again.
                            int ival = (memberList.Count - 1);
                            while (ival >= 0)
                            {
                                Member clone = memberList[ival];
                                int startNodeID = clone.NodeA;
                                int endNodeID = clone.NodeB;

                                // If start node from list of node then get 
                                List<int> startNodes = null;
                                List<int> endNodes = null;
                                // TryGetValue leaves the list null for a node that has no copies.
                                tempDict.TryGetValue(startNodeID, out startNodes);
                                tempDict.TryGetValue(endNodeID, out endNodes);

                                if (startNodes == null && endNodes == null)
                                {
                                    // It may be reverse then change it.
                                    tempDict.TryGetValue(endNodeID, out startNodes);
                                    tempDict.TryGetValue(startNodeID, out endNodes);
                                }

                                // Copies are paired by position: the j-th copy of the start node
                                // joins the j-th copy of the end node. E.g. member 5-6 with
                                // tempDict[5] = [10,12] and tempDict[6] = [11,13] adds 10-11 and
                                // 12-13. Pairing stops at the shorter list.
                                if (startNodes != null && startNodes.Count > 0 && endNodes != null && endNodes.Count > 0)
                                {
                                    for (int j = 0, x = 0; (j < startNodes.Count && x < endNodes.Count); j++, x++)
                                    {
                                        var patternMemberlocal = new Member(memberList.Count + 1, startNodes[j], endNodes[x], 1)
                                        {
                                            RotationAngle = 0
                                        };

                                        // Skips repeats and any pair whose copies landed on one
                                        // node.
                                        if (!memberList.Contains(patternMemberlocal) && startNodes[j] != endNodes[x])
                                        {
                                            memberList.Add(patternMemberlocal);
                                        }
                                    }
                                }

                                ival--;
                            }

                        }
                    }
                }

                // Circular body patterns are rebuilt one instance at a time. For each instance
                // number the seed nodes are rotated and then matched or added, and the seed
                // members are copied onto the rotated nodes.
                if (pFeature.GetDefinition() is CircularPatternFeatureData)
                {
                    circularPattern = pFeature.GetDefinition() as CircularPatternFeatureData;
                    if (circularPattern != null)
                    {
                        if (circularPattern.BodyPattern)
                        {

                            MathTransform patTrans = null;
                            int inst1 = (circularPattern.TotalInstances);
                            double spac = circularPattern.Spacing2;
                            double radialspac = circularPattern.Spacing;
                            int inst2 = (circularPattern.TotalInstances2);
                            XYZ patternDir = null;
                            // Instance numbers 1..TotalInstances are tried; an instance whose
                            // transform is null contributes nothing.
                            for (int i = 1; i <= inst1; i++)
                            {
                                patTrans = circularPattern.GetTransform(i);
                                if (patTrans != null)
                                {
                                    double[] patPara = (double[])patTrans.ArrayData;
                                    // Elements 0..8 are the transform's 3x3 rotation part;
                                    // TransformUtil.GetRotationAxis turns them into the axis name
                                    // passed to GetRotationalMatrix.
                                    double[] arrMatDouble = new double[] { patPara[0], patPara[1], patPara[2], patPara[3], patPara[4], patPara[5], patPara[6], patPara[7], patPara[8] };
                                    string dir = TransformUtil.GetRotationAxis(arrMatDouble);
                                    // Spacing is taken in radians, converted to degrees, divided
                                    // by the instance count and scaled by the instance number.
                                    // E.g. Spacing = 2π with 4 instances gives 90°, 180°, 270° and
                                    // 360° for i = 1..4.
                                    double angle = (radialspac * 180) / Math.PI / inst1 * i;
                                    double[,] matrix1 = TransformUtil.GetRotationalMatrix(dir, angle);
                                    patternDir = new XYZ(Math.Round(patPara[9] * meterConversion, 5), Math.Round(patPara[10] * meterConversion, 5), Math.Round(patPara[11] * meterConversion, 5));
                                    // The seed bodies are the same for every instance; only the
                                    // rotation changes.
                                    object[] patBodArr = (object[])circularPattern.PatternBodyArray;


                                    // Maps a seed node id to its single rotated copy for this
                                    // instance; a fresh dictionary per instance keeps instances
                                    // from mixing.
                                    Dictionary<int, int> tempDict = new Dictionary<int, int>();

                                    List<XYZ> tempStartPt = new List<XYZ>();
                                    List<XYZ> tempEndPt = new List<XYZ>();
                                    foreach (var vPat in patBodArr)
                                    {
                                        Body2 bod = (Body2)vPat;
                                        int nodeID = 0;
                                        int nodeID_1 = 0;
                                        // Every start and end vertex of each seed body is
                                        // considered; only those matching existing nodes are
                                        // rotated.
                                        var edgeArr = (object[])bod.GetEdges();
                                        bool doOnce = false;
                                        for (int l = 0; l < edgeArr.Length; l++)
                                        {
                                            doOnce = false;
                                            var currEdge = (Edge)edgeArr[l];
                                            if (currEdge.IGetStartVertex() != null)
                                            {
                                                var startptArr = (double[])currEdge.IGetStartVertex().GetPoint();
                                                var startPt = new XYZ(Math.Round(startptArr[0] * meterConversion, 5), Math.Round(startptArr[1] * meterConversion, 5), Math.Round(startptArr[2] * meterConversion, 5));
                                                tempStartPt.Add(startPt);
                                                var duplicateID = (NodeUtil.GetExistingID(startPt.X, startPt.Y, startPt.Z, nodeDict.Values.ToList()));

                                                // Only vertices that coincide with existing nodes
                                                // are rotated; the rest of the body's vertices are
                                                // ignored.
                                                if (duplicateID > 0)
                                                {
                                                    double[,] startPointDouble = new double[,] { { startPt.X }, { startPt.Y }, { startPt.Z } };
                                                    // Rotation is a plain matrix product on the column
                                                    // vector, with no translation added, so points turn
                                                    // about an axis through the model origin.
                                                    double[,] productMat = TransformUtil.Multiply(matrix1, startPointDouble);
                                                    var existingID1 = (NodeUtil.GetExistingID(productMat[0, 0], productMat[1, 0], productMat[2, 0], nodeDict.Values.ToList()));
                                                    if (existingID1 == 0)
                                                    {
                                                        nodeIdCounter = nodeIdCounter + 1;
                                                        nodeID = nodeIdCounter;
                                                        nodeDict.Add(nodeIdCounter, new Node(nodeIdCounter, productMat[0, 0], productMat[1, 0], productMat[2, 0]));
                                                    }
                                                    else
                                                    {
                                                        nodeID = existingID1;
                                                    }

                                                    // Only the first rotated copy of each seed node is
                                                    // kept for this instance.
                                                    if (!tempDict.ContainsKey(duplicateID))
                                                    {
                                                        tempDict.Add(duplicateID, nodeID);
                                                    }
                                                }

                                                var endptArr = (double[])currEdge.IGetEndVertex().GetPoint();
                                                var endPt = new XYZ(Math.Round(endptArr[0] * meterConversion, 5), Math.Round(endptArr[1] * meterConversion, 5), Math.Round(endptArr[2] * meterConversion, 5));
                                                tempEndPt.Add(endPt);
                                                var duplicateID1 = (NodeUtil.GetExistingID(endPt.X, endPt.Y, endPt.Z, nodeDict.Values.ToList()));

                                                if (duplicateID1 > 0)
                                                {

                                                    double[,] startPointDouble = new double[,] { { endPt.X }, { endPt.Y }, { endPt.Z } };
                                                    double[,] productMat = TransformUtil.Multiply(matrix1, startPointDouble);

                                                    // The rotated point is matched first, so an instance
                                                    // that lands on existing nodes reuses them; e.g. the
                                                    // 360° instance of a full-circle pattern rotates
                                                    // back onto the seed nodes.
                                                    var existingID1 = (NodeUtil.GetExistingID(productMat[0, 0], productMat[1, 0], productMat[2, 0], nodeDict.Values.ToList()));
                                                    if (existingID1 == 0)
                                                    {
                                                        nodeIdCounter++;
                                                        nodeID_1 = nodeIdCounter;
                                                        nodeDict.Add(nodeIdCounter, new Node(nodeIdCounter, productMat[0, 0], productMat[1, 0], productMat[2, 0]));
                                                    }
                                                    else
                                                    {
                                                        nodeID_1 = existingID1;
                                                    }

                                                    if (!tempDict.ContainsKey(duplicateID1))
                                                    {
                                                        tempDict.Add(duplicateID1, nodeID_1);
                                                    }
                                                }
                                            }
                                        }

                                        // Runs after each body's edges. It walks the members
                                        // backwards from the current last one and copies each
                                        // member whose ends both have rotated copies.
                                        int ival = (memberList.Count - 1);
                                        while (ival >= 0)
                                        {
                                            Member clone = memberList[ival];
                                            int startNodeID = clone.NodeA;
                                            int endNodeID = clone.NodeB;

                                            // If start node from list of node then get 
                                            int startNodes = 0;
                                            int endNodes = 0;
                                            tempDict.TryGetValue(startNodeID, out startNodes);
                                            tempDict.TryGetValue(endNodeID, out endNodes);

                                            // TryGetValue yields 0 for a missing key and node ids
                                            // start at 1, so 0 here means "no copy".
                                            if (startNodes == 0 && endNodes == 0)
                                            {
                                                // It may be reverse then change it.
                                                tempDict.TryGetValue(endNodeID, out startNodes);
                                                tempDict.TryGetValue(startNodeID, out endNodes);
                                            }

                                            // A copy is made only when both ends rotated to
                                            // distinct nodes, which also keeps a member from
                                            // collapsing onto a single node.
                                            if (startNodes != 0 && endNodes != 0 && startNodes != endNodes)
                                            {
                                                var patternMemberlocal = new Member(memberList.Count + 1, startNodes, endNodes, 1)
                                                {
                                                    RotationAngle = 0
                                                };

                                                if (!memberList.Contains(patternMemberlocal))
                                                {
                                                    memberList.Add(patternMemberlocal);
                                                }
                                            }

                                            ival--;
                                        }
                                    }
                                }
                            }

                        }
                    }
                }

                k++;
            }

            SkyCivWebClient _APIService = new SkyCivWebClient("https://api.skyciv.com:8085/v3");
            var skyCivModel = new SkyCivModelObject(unit_system);

            // Sections are read after the geometry; materialDict is passed by ref, so the material
            // check below sees whatever GetSections left in it.
            SectionData sectionData = SectionUtil.GetSections(model, App, ref materialDict);
            bool modelStatus = true;
            // Unmatched section names are listed one per line; answering No makes the method
            // return null.
            if (sectionData.MissedNameList != null && sectionData.MissedNameList.Count > 0)
            {
                var names = string.Join(Environment.NewLine, sectionData.MissedNameList);
                names = "Some of the Sections did not find match at SkyCiv End or not Supported. You can change them on S3D or change them at Solidworks End before exporting. Do you want to Continue ? " + Environment.NewLine + " Missed Sections are as below " + Environment.NewLine + Environment.NewLine + names;
                // Blocks until the user answers; only Yes keeps modelStatus true.
                var result = MessageBox.Show(names, "", MessageBoxButtons.YesNo);
                if (result == DialogResult.Yes)
                {
                    modelStatus = true;
                }
                else
                {
                    modelStatus = false;
                }
            }

            // Asked only when the user has not already declined, so a single No is enough to stop.
            if (modelStatus && (materialDict == null || materialDict.Count == 0))
            {
                var result = MessageBox.Show("No Material has been assigned. You can still export and assign the material at S3D end or go back and assign the material before exporting. Do you want to continue ?", "", MessageBoxButtons.YesNo);
                if (result == DialogResult.Yes)
                {
                    modelStatus = true;
                }
                else
                {
                    modelStatus = false;
                }
            }

            

            if (modelStatus)
            {
                // For geometry issues and validate 
                var removedDuplicateNodes = NodeUtil.removeDuplicates(nodeDict.Values.ToList());

                // ToDictionary throws on a repeated key; indices stay unique here because each
                // member took Count + 1 when appended and none were removed.
                skyCivModel.Nodes = nodeDict;
                skyCivModel.Members = memberList.ToDictionary(m => m.Index, m => m);
                skyCivModel.Materials = materialDict;
                skyCivModel.Sections = sectionData.sectionsDict;
                // Here the vertical axis comes from the user's settings, while GenerateModelV2
                // derives it from the model.
                skyCivModel.Settings.VerticalAxis = SolidworksApp.box_settings.vertical_axis;
                skyCivModel.Plates = plates.ToDictionary(p => p.Index, p => p);
                skyCivModel.Settings.Units = new APIUnits(unit_system);
                return skyCivModel;
            }
            else
            {
                // A null result means the user answered No to one of the prompts.
                return null;
            }
        }

        /// <summary>
        /// Shows four modal boxes in a row: the message, a general warning header, the message
        /// again with a prefix, and an empty box; each blocks until dismissed.
        /// </summary>
        public void ErrorMsg(object swApp, string Message)
        {
            MessageBox.Show(Message);
            MessageBox.Show("'*** WARNING - General");
            MessageBox.Show("'*** " + Message);
            MessageBox.Show("");
        }

        /// <summary>
        /// Builds the graph from weldment paths, profile sketches and pattern bodies through
        /// ExtractCenterlinesAndMembers. It then passes the graph through
        /// NodeUtil.CollapseNodeClusters with node_tol and the MemberUtil snap and insert steps,
        /// drops zero-length and repeated members, and renumbers nodes and members from 1, with
        /// plate node lists remapped to match. Returns null when the user declines at the section
        /// or material prompt.
        /// </summary>
        public SkyCivModelObject GenerateModelV2(ISldWorks App)
        {
            // Clear state so repeated calls on different models don't share data
            ResetTransientState();
            // Must precede ExtractCenterlinesAndMembers, which gets its MathUtility from _App.
            _App = App;
            mathUtil = (IMathUtility)App.GetMathUtility();
            var model = (ModelDoc2)App.ActiveDoc;

            var userUnit = (UserUnit)model.GetUserUnit((int)swUserUnitsType_e.swLengthUnit);
            // A local that hides the static unit_system: metric unless the document's length unit
            // reports non-metric, and metric as well when no unit is returned.
            string unit_system = "metric";
            if (userUnit != null && !userUnit.IsMetric()) unit_system = "imperial";

            int nodeIdCounter = 0;
            // Both tolerances come from user settings. node_tol goes to cluster collapsing and
            // snap_tol to the snap step, while the insert step uses its own fixed 1e-2.
            double nodeTol = SolidworksApp.box_settings.node_tol;
            double snapTol = SolidworksApp.box_settings.snap_tol; // configurable

            // 1) Seed materials (values only; dict maps index→Material)
            var materialDict = MaterialUtil.GetMaterials(App, model, null);

            // Sections and their feature maps must exist before extraction, which resolves
            // weldment profile paths through sectionData and queries SectionMemberCorrelator for
            // profile sketches. Resolving can add new sections to sectionData.sectionsDict.
            SectionData sectionData = SectionUtil.GetSections(model, App, ref materialDict);
            SectionMemberCorrelator.BuildSectionMaps(model, sectionData);
            // Set to false only by a No answer below.
            bool modelStatus = true;

            // 2) Build base geometry from sketches/bodies
            ExtractCenterlinesAndMembers(
                model,
                coordKeyToId,
                NodeDict,
                MemberList,
                sectionData,
                ref nodeIdCounter);

            // 3) Collapse node clusters
            EvneRia.Util.NodeUtil.CollapseNodeClusters(NodeDict, MemberList, nodeTol);

            // Snap Nearby Nodes onto the Beams
            EvneRia.Util.MemberUtil.SnapNodesOntoBeams(NodeDict, MemberList, tol: snapTol, doSplit: true);

            // Now insert nodes into beams to split members
            EvneRia.Util.MemberUtil.InsertSnappedNodesIntoBeams(NodeDict, MemberList, snapTol: 1e-2);

            // Zero length cleanup
            MemberList.RemoveAll(m => m.NodeA == m.NodeB);

            // Dedupe again after splits
            MemberList = MemberList
                .GroupBy(m => new { A = Math.Min(m.NodeA, m.NodeB), B = Math.Max(m.NodeA, m.NodeB) })
                .Select(g => g.First())
                .ToList();

            // 4) Plates
            List<Plate> plates = PlateUtil.GetPlates(model, nodeIdCounter, NodeDict, MemberList);

            // These prompts come after the geometry is built; a No on either one returns null
            // before any cleanup or renumbering below.
            if (sectionData.MissedNameList != null && sectionData.MissedNameList.Count > 0)
            {
                var names = "Some of the Sections did not find match at SkyCiv End or not Supported. " +
                            "You can change them on S3D or change them at SolidWorks End before exporting. Do you want to Continue?\n\nMissed Sections are as below\n\n" +
                            string.Join(Environment.NewLine, sectionData.MissedNameList);

                var result = MessageBox.Show(names, "", MessageBoxButtons.YesNo);
                modelStatus = (result == DialogResult.Yes);
            }

            if (modelStatus && (materialDict == null || materialDict.Count == 0))
            {
                var result = MessageBox.Show("No Material has been assigned. You can still export and assign the material at S3D end or go back and assign the material before exporting. Do you want to continue?", "", MessageBoxButtons.YesNo);
                modelStatus = (result == DialogResult.Yes);
            }

            // Returning here leaves the static NodeDict and MemberList in their extracted state
            // until the next ResetTransientState.
            if (!modelStatus) return null;

            // Decide the “up” axis from the sketch plane
            var verticalAtt = SketchUtil.GetModelVerticalAxisByTopPlane(model); // ("Y" or "Z", dominanceIndex)
            // Item1 is the axis string later written to Settings.VerticalAxis.
            string modelVerticalAxis = verticalAtt.Item1; // "Y" for X-Z ground, else "Z"


            // Remove bad data
            var seenEdges = new HashSet<string>();
            // The key ignores direction, so members 7-3 and 3-7 both map to "3-7" and only the
            // first one met is kept.
            var cleanMembers = new List<Member>();

            foreach (var m in MemberList)
            {
                // Build a unique key for this member regardless of NodeA/NodeB order
                var key = m.NodeA < m.NodeB
                    ? $"{m.NodeA}-{m.NodeB}"
                    : $"{m.NodeB}-{m.NodeA}";

                if (!seenEdges.Contains(key))
                {
                    seenEdges.Add(key);
                    cleanMembers.Add(m);
                }
            }

            // Replaces the static list with the filtered copy; later steps read the new list.
            MemberList = cleanMembers;

            // Clean Nodes/Members for NodeDict and MemberList
            var cleanNodeDict = NodeUtil.CleanNodes(NodeDict, out var remap);

            // rebuild members with cleaned nodes
            var cleanMemberList = new List<Member>();
            // Members are renumbered from 1 in list order, replacing the Count + 1 indices given
            // during extraction.
            int memberCounter = 1;

            foreach (var m in MemberList)
            {
                // Coordinates come from the pre-clean NodeDict; a member whose end node is missing
                // there is dropped.
                if (!NodeDict.TryGetValue(m.NodeA, out var nA) ||
                    !NodeDict.TryGetValue(m.NodeB, out var nB))
                    continue;

                // build key based on coordinates (not index)
                string keyA = $"{nA.X:0.000000},{nA.Y:0.000000},{nA.Z:0.000000}";
                string keyB = $"{nB.X:0.000000},{nB.Y:0.000000},{nB.Z:0.000000}";

                // remap is keyed by coordinates in this six-decimal format, so the string must
                // match the one NodeUtil.CleanNodes built; e.g. a node at (1.5, 0, 2) looks up
                // "1.500000,0.000000,2.000000". A member with either end missing from remap is
                // dropped.
                if (remap.TryGetValue(keyA, out int newA) &&
                    remap.TryGetValue(keyB, out int newB))
                {
                    // The Member objects are changed in place, so the instances still referenced
                    // elsewhere carry the new index and node ids as well.
                    m.Index = memberCounter++;
                    m.NodeA = newA;
                    m.NodeB = newB;
                    // Only members with both ends remapped are kept, in their original order.
                    cleanMemberList.Add(m);
                }
            }

            // the plates' nodes follow the cleaned nodes too
            foreach (var p in plates)
                p.nodes = p.nodes.Select(id => NodeDict.TryGetValue(id, out var n) && remap.TryGetValue($"{n.X:0.000000},{n.Y:0.000000},{n.Z:0.000000}", out int newId) ? newId : id).Distinct().ToArray();

            // Build and return final model
            var skyCivModel = new SkyCivModelObject(unit_system)
            {
                Nodes = cleanNodeDict,
                Members = cleanMemberList.ToDictionary(m => m.Index, m => m),
                Materials = materialDict,
                Sections = sectionData.sectionsDict,
                Plates = plates.ToDictionary(p => p.Index, p => p),
            };
            // Axis taken from the model geometry rather than from the settings box.
            skyCivModel.Settings.VerticalAxis = modelVerticalAxis;
            skyCivModel.Settings.Units = new APIUnits(unit_system);

            return skyCivModel;
        }

        /// <summary>
        /// Extracts centerlines and members from a SolidWorks part with integrated plate processing.
        /// First identifies plates and their centroids, then processes structural members,
        /// removing nodes inside plates and replacing them with centroids.
        /// </summary>
        public static void ExtractCenterlinesAndMembers(SolidWorks.Interop.sldworks.ModelDoc2 modelDoc2,
            Dictionary<string, int> coordKeyToId,
            Dictionary<int, SkyCivAPI.Models.Node> nodeDict,
            List<SkyCivAPI.Models.Member> memberList,
            EvneRia.Models.SectionData sectionData,
            ref int NodeID, 
            double tol = 1e-4)
        {
            // Phase 1: Process plates first
            // Only small, thin bodies (at most 0.5 m across and 25 mm thick) are treated as plates
            var partDoc = modelDoc2 as SolidWorks.Interop.sldworks.IPartDoc;
            // Only part documents give bodies. For any other document partDoc is null, bodies
            // stays null and no plates are recorded; the true argument limits the list to visible
            // bodies.
            var bodies = (partDoc?.GetBodies2((int)SolidWorks.Interop.swconst.swBodyType_e.swAllBodies, true)) as object[];
            SolidWorks.Interop.sldworks.Body2[] solidBody = null;
            if (bodies != null)
            {
                foreach (SolidWorks.Interop.sldworks.IBody2 body in bodies)
                {
                    // GetBodyBox returns min x, y, z followed by max x, y, z, which the extents
                    // below subtract pairwise.
                    double[] box = (double[])body.GetBodyBox();
                    // A body without a usable box is skipped and never becomes a plate.
                    if (box == null || box.Length != 6) continue;

                    double lenx = System.Math.Abs(box[3] - box[0]);
                    double lenz = System.Math.Abs(box[5] - box[2]);
                    double leny = System.Math.Abs(box[4] - box[1]);
                    // Thickness is measured along model Y only, so a plate qualifies only when it
                    // lies flat in the X-Z plane. E.g. (x, y, z) extents (0.3, 0.02, 0.4) are
                    // kept, while (0.3, 0.4, 0.02) are not.
                    if (lenx > 0.5 || lenz > 0.5 || leny > 0.025)
                        continue; // skip if plate too thick or too large

                    // The mass properties serve only as a validity check; the centroid itself is
                    // taken from the box.
                    double[] props = (double[])body.GetMassProperties(1.0);
                    if (props == null || props.Length < 4)
                        continue; // skip invalid

                    if (props != null && props.Length >= 4)
                    {
                        // centroid from the bounding box
                        double cx = 0.5 * (box[0] + box[3]);
                        // Box centers per axis; e.g. x from 0.2 to 0.5 gives cx 0.35.
                        double cy = 0.5 * (box[1] + box[4]);
                        double cz = 0.5 * (box[2] + box[5]);
                        double[] centroid = new double[] {cx, cy, cz};

                        // Add centroid to node list if it hasn't been added yet
                        if (!coordKeyToId.ContainsKey(CoordKey(centroid[0], centroid[1], centroid[2])))
                        {
                            // Centroid nodes go into both nodeDict and coordKeyToId, and take
                            // their ids before any member node does.
                            NodeID++;
                            SkyCivAPI.Models.Node centroidNode = new SkyCivAPI.Models.Node(NodeID, centroid[0], centroid[1], centroid[2]);
                            nodeDict[NodeID] = centroidNode;
                            coordKeyToId[CoordKey(centroid[0], centroid[1], centroid[2])] = NodeID;
                            // anchorPlates is the static list that GetOrAddNode consults, so from
                            // here on any point inside this box resolves to a centroid node
                            // instead of a new node.
                            anchorPlates.Add((box, centroid, NodeID));
                        }
                    }
                }
            }

            // Phase 2: Process structural members
            HashSet<string> seenEdges = new HashSet<string>();
            var feature = modelDoc2.FirstFeature() as SolidWorks.Interop.sldworks.Feature;
            while (feature != null)
            {
                // Weldment structural member features: the section id comes from the weldment
                // profile, and the path sketches are found among the feature's sub-features.
                if (feature.GetTypeName2() == "WeldMemberFeat")
                {
                    int currentSectionId = 0;
                    SolidWorks.Interop.sldworks.IStructuralMemberFeatureData weldDef = feature.GetDefinition() as IStructuralMemberFeatureData;
                    // A weldment whose definition is not structural-member data still has its
                    // sketches read.
                    if (weldDef != null)
                    {
                        // Access selections to trigger metadata resolution
                        weldDef.AccessSelections(modelDoc2, null);

                        // Get profile path and resolve corresponding section
                        string profilePath = weldDef.WeldmentProfilePath;
                        // Resolution may add a new section to sectionData.sectionsDict when the
                        // profile has no match.
                        currentSectionId = ResolveSectionIdFromProfilePath(profilePath, sectionData);
                        // Closes the access opened by AccessSelections once the profile path has
                        // been read and resolved, keeping the two calls paired.
                        weldDef.ReleaseSelectionAccess();
                    }

                    else
                    {
                        // currentSectionId stays 0 in this case, and every member from this
                        // feature carries section 0.
                        System.Diagnostics.Debug.Print("We will have 0 section id which is wrong.Please Check!!");
                    }

                    var subFeature = feature.GetFirstSubFeature() as SolidWorks.Interop.sldworks.Feature;
                    while (subFeature != null)
                    {
                        var typeName = subFeature.GetTypeName2();
                        // Only sketch sub-features are read, and the same section id is applied to
                        // every line and arc member they yield.
                        if (typeName == "3DProfileFeature" || typeName == "ProfileFeature")
                        {

                            // A sub-feature whose specific feature is not a Sketch is passed over.
                            var sketch = subFeature.GetSpecificFeature2() as SolidWorks.Interop.sldworks.Sketch;

                            if (sketch != null)
                            {
                                // get the transform from sketch space to model space
                                var transform = ((sketch.ModelToSketchTransform as SolidWorks.Interop.sldworks.IMathTransform)?.Inverse()) as SolidWorks.Interop.sldworks.MathTransform;
                                // Math utility to create SW math points
                                var mathUtil = _App.GetMathUtility() as SolidWorks.Interop.sldworks.MathUtility;

                                // Linear segments
                                var segs = sketch.GetSketchSegments() as object[];


                                if (segs != null)
                                {

                                    // line segments transformed into model coordinates
                                    foreach (var seg in segs)
                                    {
                                        if (seg is SolidWorks.Interop.sldworks.SketchLine line)
                                        {
                                            var sp = line.GetStartPoint2() as SolidWorks.Interop.sldworks.SketchPoint;
                                            var ep = line.GetEndPoint2() as SolidWorks.Interop.sldworks.SketchPoint;

                                            // raw coordinates 
                                            var raw0 = new[] { sp.X, sp.Y, sp.Z };
                                            var raw1 = new[] { ep.X, ep.Y, ep.Z };
                                            var p0 = raw0;
                                            var p1 = raw1;

                                            // Node and member creation sits inside this block, so
                                            // a line is dropped when either the transform or the
                                            // math utility is missing.
                                            if (transform != null && mathUtil != null)
                                            {
                                                var mp0 = mathUtil.CreatePoint(raw0) as SolidWorks.Interop.sldworks.MathPoint;
                                                var mp1 = mathUtil.CreatePoint(raw1) as SolidWorks.Interop.sldworks.MathPoint;

                                                var mpTrans0 = mp0.MultiplyTransform(transform) as SolidWorks.Interop.sldworks.MathPoint;
                                                var mpTrans1 = mp1.MultiplyTransform(transform) as SolidWorks.Interop.sldworks.MathPoint;

                                                p0 = mpTrans0.ArrayData as double[];
                                                p1 = mpTrans1.ArrayData as double[];

                                                // get or add nodes
                                                int idA = GetOrAddNode(p0, ref NodeID);
                                                // GetOrAddNode returns -1 when a point falls inside
                                                // a plate box but no plate centroid is registered.
                                                if (idA == -1)
                                                {
                                                    // skip this segment if no node could be resolved
                                                    continue;
                                                }
                                                // Same rule for the end point; a node already
                                                // created for the start point stays even when the
                                                // end is skipped.
                                                int idB = GetOrAddNode(p1, ref NodeID);
                                                if (idB == -1)
                                                {
                                                    // skip this segment if no node could be resolved
                                                    continue;
                                                }

                                                // Direction-free key; e.g. ids 9 and 4 give "4-9"
                                                // either way.
                                                string edgeKey = (idA < idB)
                                                    ? $"{idA}-{idB}"
                                                    : $"{idB}-{idA}";

                                                // add member if not seen and points are distinct
                                                if (idA != idB && !seenEdges.Contains(edgeKey))
                                                {
                                                    // Index is Count + 1 at insertion; the final
                                                    // renumbering happens in GenerateModelV2.
                                                    memberList.Add(new SkyCivAPI.Models.Member(memberList.Count + 1, idA, idB, currentSectionId));
                                                    seenEdges.Add(edgeKey);
                                                }
                                            }
                                        }
                                    }
                                    // arc segments transformed into model coordinates
                                    foreach (var seg in segs)
                                    {
                                        if (seg is SolidWorks.Interop.sldworks.SketchArc arc)
                                        {
                                            var sbd = feature.GetDefinition() as SolidWorks.Interop.sldworks.SketchBlockDefinition;

                                            // Every point of the sketch is tested, not only this
                                            // arc's endpoints; the radius filter below keeps the
                                            // ones on the circle.
                                            var pts = sketch.GetSketchPoints2() as object[];
                                            // get center point, in model coordinates
                                            var center = ((mathUtil.CreatePoint(arc.GetCenterPoint()) as SolidWorks.Interop.sldworks.MathPoint).MultiplyTransform(transform) as SolidWorks.Interop.sldworks.MathPoint).ArrayData as double[];
                                            var centerPt = new EvneRia.Models.XYZ(center[0], center[1], center[2]);
                                            // get radius
                                            double radius = arc.GetRadius();
                                            List<SkyCivAPI.Models.Node> arcNodes = new List<SkyCivAPI.Models.Node>();
                                            foreach (var vPt in pts)
                                            {
                                                if (vPt is SolidWorks.Interop.sldworks.SketchPoint sp)
                                                {
                                                    // transform to model coordinates
                                                    var raw = new[] { sp.X, sp.Y, sp.Z };
                                                    var mp = mathUtil.CreatePoint(raw) as SolidWorks.Interop.sldworks.MathPoint;
                                                    var mpTrans = mp.MultiplyTransform(transform) as SolidWorks.Interop.sldworks.MathPoint;

                                                    var p0 = mpTrans.ArrayData as double[];
                                                    // only the points on this arc
                                                    if (Math.Abs(EvneRia.Util.NodeUtil.GetDistance(centerPt, new EvneRia.Models.XYZ(p0[0], p0[1], p0[2])) - radius) > tol)
                                                        continue;
                                                    // Arc points are registered directly under the same
                                                    // key format as CoordKey, bypassing GetOrAddNode, so
                                                    // they are not redirected to a plate centroid.
                                                    int idA;
                                                    // check if exists in dict
                                                    var localcoordKey = $"{p0[0]:F6}_{p0[1]:F6}_{p0[2]:F6}";
                                                    var isKeyExist = coordKeyToId.TryGetValue(localcoordKey, out idA);
                                                    if (!isKeyExist)
                                                    {
                                                        NodeID++;
                                                        idA = NodeID;
                                                        coordKeyToId[localcoordKey] = idA;
                                                        nodeDict[idA] = new SkyCivAPI.Models.Node(idA, p0[0], p0[1], p0[2]);
                                                        // arcNodes receives its own Node object with the
                                                        // same id and coordinates; it is used only for
                                                        // sorting and for its ids.
                                                        arcNodes.Add(new SkyCivAPI.Models.Node(idA, p0[0], p0[1], p0[2]));
                                                    }
                                                    else
                                                    {
                                                        SkyCivAPI.Models.Node localOut;
                                                        nodeDict.TryGetValue(idA, out localOut);
                                                        arcNodes.Add(localOut);
                                                    }
                                                }
                                            }
                                            // angles about the center, in the arc's plane, from the first point
                                            EvneRia.Util.SketchUtil.SortAroundCenter(arcNodes, centerPt);

                                            // Add members by looping through sorted list
                                            for (int x = 0; x < arcNodes.Count; x++)
                                            {
                                                int currentNodeID = arcNodes[x].Index;
                                                // The modulo wraps the last point back to the first,
                                                // so the points form a closed ring. E.g. A, B, C
                                                // give A-B, B-C and C-A, while two points give a
                                                // single member because B-A repeats A-B's key.
                                                int nextNodeID = arcNodes[(x + 1) % arcNodes.Count].Index;

                                                string edgeKey = (currentNodeID < nextNodeID)
                                                    ? $"{currentNodeID}-{nextNodeID}"
                                                    : $"{nextNodeID}-{currentNodeID}";

                                                // Same-id pairs and keys already used by any earlier
                                                // phase are skipped.
                                                if (currentNodeID != nextNodeID && !seenEdges.Contains(edgeKey))
                                                {
                                                    memberList.Add(new SkyCivAPI.Models.Member(memberList.Count + 1, currentNodeID, nextNodeID, currentSectionId));
                                                    seenEdges.Add(edgeKey);
                                                }
                                            }
                                        }
                                    }

                                }
                            }

                        }

                        // Moves to the next sub-feature whether or not this one was a sketch.
                        subFeature = subFeature.GetNextSubFeature() as SolidWorks.Interop.sldworks.Feature;
                    }
                }

                // Walks top-level features only; sub-features of other features are not visited by
                // this loop.
                feature = feature.GetNextFeature() as SolidWorks.Interop.sldworks.Feature;
            }


            // Profile sketches and body patterns
            feature = modelDoc2.FirstFeature() as SolidWorks.Interop.sldworks.Feature;
            string[] targets = new string[] {
            "description","desc","profile","profile name","cut list description","part number","section","section name","designation"
        };
            while (feature != null)
            {
                var tn = feature.GetTypeName2();

                // Top-level profile sketches: their endpoints share nodes with the weldment
                // sketches through coordKeyToId, and seenEdges keeps members already made from
                // being added twice.
                if (tn == "3DProfileFeature" || tn == "ProfileFeature")
                {

                    var sketch = feature.GetSpecificFeature2() as SolidWorks.Interop.sldworks.Sketch;

                    if (sketch != null)
                    {
                        // get the transform from sketch space to model space
                        var transform = ((sketch.ModelToSketchTransform as SolidWorks.Interop.sldworks.IMathTransform)?.Inverse()) as SolidWorks.Interop.sldworks.MathTransform;
                        // Math utility to create SW math points
                        var mathUtil = _App.GetMathUtility() as SolidWorks.Interop.sldworks.MathUtility;

                        // Linear segments
                        var segs = sketch.GetSketchSegments() as object[];


                        if (segs != null)
                        {
                            // line segments transformed into model coordinates
                            foreach (var seg in segs)
                            {
                                if (seg is SolidWorks.Interop.sldworks.SketchLine line)
                                {
                                    var sp = line.GetStartPoint2() as SolidWorks.Interop.sldworks.SketchPoint;
                                    var ep = line.GetEndPoint2() as SolidWorks.Interop.sldworks.SketchPoint;

                                    // raw coordinates 
                                    var raw0 = new[] { sp.X, sp.Y, sp.Z };
                                    var raw1 = new[] { ep.X, ep.Y, ep.Z };
                                    var p0 = raw0;
                                    var p1 = raw1;

                                    if (transform != null && mathUtil != null)
                                    {
                                        var mp0 = mathUtil.CreatePoint(raw0) as SolidWorks.Interop.sldworks.MathPoint;
                                        var mp1 = mathUtil.CreatePoint(raw1) as SolidWorks.Interop.sldworks.MathPoint;

                                        var mpTrans0 = mp0.MultiplyTransform(transform) as SolidWorks.Interop.sldworks.MathPoint;
                                        var mpTrans1 = mp1.MultiplyTransform(transform) as SolidWorks.Interop.sldworks.MathPoint;

                                        p0 = mpTrans0.ArrayData as double[];
                                        p1 = mpTrans1.ArrayData as double[];

                                        // get or add nodes
                                        int idA = GetOrAddNode(p0, ref NodeID);
                                        if (idA == -1)
                                        {
                                            // skip this segment if no node could be resolved
                                            continue;
                                        }
                                        int idB = GetOrAddNode(p1, ref NodeID);
                                        if (idB == -1)
                                        {
                                            // skip this segment if no node could be resolved
                                            continue;
                                        }

                                        // The section id is looked up per line, first by feature
                                        // through SectionMemberCorrelator. When that gives less
                                        // than 1, it is looked up again by the line's model-space
                                        // endpoints.
                                        int currentSectionId = SectionMemberCorrelator.GetSectionIdForFeature(feature);

                                        if (currentSectionId < 1)
                                        {
                                            currentSectionId = SectionMemberCorrelator.GetSectionIdForMemberGeometry(p0, p1, modelDoc2);
                                        }

                                        string edgeKey = (idA < idB)
                                            ? $"{idA}-{idB}"
                                            : $"{idB}-{idA}";

                                        // add member if not seen and points are distinct
                                        if (idA != idB && !seenEdges.Contains(edgeKey))
                                        {
                                            memberList.Add(new SkyCivAPI.Models.Member(memberList.Count + 1, idA, idB, currentSectionId));
                                            seenEdges.Add(edgeKey);
                                        }
                                    }
                                }
                            }
                            // arc segments transformed into model coordinates
                            foreach (var seg in segs)
                            {
                                if (seg is SolidWorks.Interop.sldworks.SketchArc arc)
                                {

                                    var sbd = feature.GetDefinition() as SolidWorks.Interop.sldworks.SketchBlockDefinition;

                                    var pts = sketch.GetSketchPoints2() as object[];
                                    // get center point, in model coordinates
                                    var center = ((mathUtil.CreatePoint(arc.GetCenterPoint()) as SolidWorks.Interop.sldworks.MathPoint).MultiplyTransform(transform) as SolidWorks.Interop.sldworks.MathPoint).ArrayData as double[];
                                    var centerPt = new EvneRia.Models.XYZ(center[0], center[1], center[2]);
                                    // get radius
                                    double radius = arc.GetRadius();
                                    List<SkyCivAPI.Models.Node> arcNodes = new List<SkyCivAPI.Models.Node>();
                                    foreach (var vPt in pts)
                                    {
                                        if (vPt is SolidWorks.Interop.sldworks.SketchPoint sp)
                                        {
                                            // transform to model coordinates
                                            var raw = new[] { sp.X, sp.Y, sp.Z };
                                            var mp = mathUtil.CreatePoint(raw) as SolidWorks.Interop.sldworks.MathPoint;
                                            var mpTrans = mp.MultiplyTransform(transform) as SolidWorks.Interop.sldworks.MathPoint;

                                            var p0 = mpTrans.ArrayData as double[];
                                            // only the points on this arc
                                            if (Math.Abs(EvneRia.Util.NodeUtil.GetDistance(centerPt, new EvneRia.Models.XYZ(p0[0], p0[1], p0[2])) - radius) > tol)
                                                continue;
                                            int idA;
                                            // check if exists in dict
                                            var localcoordKey = $"{p0[0]:F6}_{p0[1]:F6}_{p0[2]:F6}";
                                            var isKeyExist = coordKeyToId.TryGetValue(localcoordKey, out idA);
                                            if (!isKeyExist)
                                            {
                                                NodeID++;
                                                idA = NodeID;
                                                coordKeyToId[localcoordKey] = idA;
                                                nodeDict[idA] = new SkyCivAPI.Models.Node(idA, p0[0], p0[1], p0[2]);
                                                arcNodes.Add(new SkyCivAPI.Models.Node(idA, p0[0], p0[1], p0[2]));
                                            }
                                            else
                                            {
                                                SkyCivAPI.Models.Node localOut;
                                                nodeDict.TryGetValue(idA, out localOut);
                                                arcNodes.Add(localOut);
                                            }
                                        }
                                    }
                                    // angles about the center, in the arc's plane, from the first point
                                    EvneRia.Util.SketchUtil.SortAroundCenter(arcNodes, centerPt);

                                    // Add members by looping through sorted list
                                    for (int i = 0; i < arcNodes.Count; i++)
                                    {
                                        int currentNodeID = arcNodes[i].Index;
                                        int nextNodeID = arcNodes[(i + 1) % arcNodes.Count].Index;

                                        string edgeKey = (currentNodeID < nextNodeID)
                                            ? $"{currentNodeID}-{nextNodeID}"
                                            : $"{nextNodeID}-{currentNodeID}";

                                        if (currentNodeID != nextNodeID && !seenEdges.Contains(edgeKey))
                                        {
                                            // Arc members from top-level sketches always take
                                            // section id 1.
                                            memberList.Add(new SkyCivAPI.Models.Member(memberList.Count + 1, currentNodeID, nextNodeID, 1));
                                            seenEdges.Add(edgeKey);
                                        }
                                    }
                                }
                            }

                        }
                    }

                }
                // Pattern features are read from the resulting solid bodies rather than from the
                // pattern definition; a body belongs to the feature when its name contains the
                // feature name.
                if (tn == "LPattern" || tn == "CirPattern" || tn == "MirrorPattern")
                {
                    int currentSectionId = 0;

                    // The section id is resolved the same way as for weldments and stays 0 when
                    // the definition is not structural-member data.
                    SolidWorks.Interop.sldworks.IStructuralMemberFeatureData weldDef = feature.GetDefinition() as IStructuralMemberFeatureData;
                    if (weldDef != null)
                    {
                        // Access selections to trigger metadata resolution
                        weldDef.AccessSelections(modelDoc2, null);

                        // Get profile path and resolve corresponding section
                        string profilePath = weldDef.WeldmentProfilePath;
                        currentSectionId = ResolveSectionIdFromProfilePath(profilePath, sectionData);
                        weldDef.ReleaseSelectionAccess();
                    }

                    else
                    {
                        System.Diagnostics.Debug.Print("We will have 0 section id which is wrong.Please Check!!");
                    }

                    // Visible solid bodies only; body edges already carry model coordinates, so no
                    // sketch transform is applied.
                    bodies = (partDoc?.GetBodies2((int)SolidWorks.Interop.swconst.swBodyType_e.swSolidBody, true)) as object[];
                    if (bodies != null)
                    {
                        foreach (SolidWorks.Interop.sldworks.IBody2 vLpat in bodies)
                        {
                            string bodyName = vLpat.Name;
                            // A substring match, so any body whose name contains the feature name
                            // anywhere is taken.
                            if (bodyName.Contains(feature.Name))
                            {
                                var patEdgeArr = vLpat.GetEdges() as object[];
                                if (patEdgeArr != null)
                                {
                                    foreach (SolidWorks.Interop.sldworks.IEdge vEdge in patEdgeArr)
                                    {
                                        SolidWorks.Interop.sldworks.Curve crv = vEdge.IGetCurve();
                                        // Only straight edges become members; curved edges are
                                        // ignored here.
                                        if (crv != null && crv.IsLine())
                                        {

                                            SolidWorks.Interop.sldworks.IVertex startvertex = vEdge.GetStartVertex() as SolidWorks.Interop.sldworks.IVertex;
                                            SolidWorks.Interop.sldworks.IVertex endvertex = vEdge.GetEndVertex() as SolidWorks.Interop.sldworks.IVertex;
                                            if (startvertex == null || endvertex == null) continue;

                                            var p0 = startvertex.GetPoint() as double[];
                                            var p1 = endvertex.GetPoint() as double[];

                                            int idA = GetOrAddNode(p0, ref NodeID);
                                            int idB = GetOrAddNode(p1, ref NodeID);

                                            // An edge is skipped when either end resolves to no
                                            // node or both ends resolve to one, e.g. both inside
                                            // the same plate box.
                                            if (idA == -1 || idB == -1 || idA == idB) continue;

                                            string edgeKey = (idA < idB)
                                                ? $"{idA}-{idB}"
                                                : $"{idB}-{idA}";

                                            if (!seenEdges.Contains(edgeKey))
                                            {
                                                memberList.Add(new SkyCivAPI.Models.Member(memberList.Count + 1, idA, idB, currentSectionId));
                                                seenEdges.Add(edgeKey);
                                            }
                                        }
                                    }
                                }
                            }
                        }


                    }
                }

                // Same top-level walk as the weldment pass.
                feature = feature.GetNextFeature() as SolidWorks.Interop.sldworks.Feature;
            }

            // Fallback: if no sketches found, extract from solid body edges
            if (nodeDict.Count == 0 && memberList.Count == 0)
            {
                System.Diagnostics.Debug.Print("No sketches found; attempting to extract lines from solid body edges...");
                bodies = (partDoc?.GetBodies2((int)SolidWorks.Interop.swconst.swBodyType_e.swSolidBody, true)) as object[];
                if (bodies != null)
                {
                    foreach (SolidWorks.Interop.sldworks.IBody2 body in bodies)
                    {
                        var edges = body.GetEdges() as object[];
                        if (edges == null) continue;

                        foreach (SolidWorks.Interop.sldworks.IEdge edge in edges)
                        {
                            var curve = edge.IGetCurve();
                            // Curved edges are skipped in this fallback too.
                            if (curve != null && curve.IsLine())
                            {
                                // Get start and end vertices
                                var startVertex = edge.GetStartVertex() as SolidWorks.Interop.sldworks.IVertex;
                                var endVertex = edge.GetEndVertex() as SolidWorks.Interop.sldworks.IVertex;

                                if (startVertex == null || endVertex == null) continue;

                                var p0 = startVertex.GetPoint() as double[];
                                var p1 = endVertex.GetPoint() as double[];

                                if (p0 == null || p1 == null) continue;
                                // Edges shorter than 0.1 model units (meters) are skipped, e.g. a
                                // 0.05 m edge; this fallback applies the limit, the later edge
                                // pass does not.
                                if (EvneRia.Util.NodeUtil.GetDistance(new EvneRia.Models.XYZ(p0[0], p0[1], p0[2]), new EvneRia.Models.XYZ(p1[0], p1[1], p1[2])) < 0.1d)
                                {
                                    continue; // skip short lines
                                }

                                int idA = GetOrAddNode(p0, ref NodeID);
                                if (idA == -1) 
                                {
                                    continue; // skip this edge if no node could be resolved
                                }
                                int idB = GetOrAddNode(p1, ref NodeID);
                                if (idB == -1) 
                                {
                                    continue; // skip this edge if no node could be resolved
                                }

                                string edgeKey = (idA < idB)
                                    ? $"{idA}-{idB}"
                                    : $"{idB}-{idA}";

                                if (idA != idB && !seenEdges.Contains(edgeKey))
                                {
                                    memberList.Add(new SkyCivAPI.Models.Member(memberList.Count + 1, idA, idB, 1));  // Default section ID
                                    seenEdges.Add(edgeKey);
                                }
                            }
                        }
                    }
                }
            }

            // Diagnostic only; the method carries on with whatever was found.
            if (nodeDict.Count == 0 || memberList.Count == 0)
            {
                System.Diagnostics.Debug.Print("Warning: Even solid body edges yielded no valid members. Model may not be suitable for extraction.");
            }
            // Phase 3: Remove structural nodes inside plates and replace with centroid
            var processedCentroids = new HashSet<int>(); // Avoid adding duplicate centroids

            // Each recorded plate replaces the nodes inside its box, padded by 1e-3, with its
            // centroid. Members touching those nodes are redirected to the centroid, the nodes are
            // deleted and their coordinate keys are pointed at the centroid id. E.g. member 4-9,
            // with node 4 inside a plate whose centroid is node 2, becomes 2-9.
            foreach (var (box, centroid, centroidId) in anchorPlates)
            {
                double anchorTol = 1e-3;

                // The centroid is excluded both by coordinate and by id, so it is never collected
                // as an inner node.
                var nodeIDs = nodeDict.Values
                    .Where(n =>
                        n.X >= box[0] - anchorTol && n.X <= box[3] + anchorTol &&
                        n.Y >= box[1] - anchorTol && n.Y <= box[4] + anchorTol &&
                        n.Z >= box[2] - anchorTol && n.Z <= box[5] + anchorTol &&
                        (Math.Abs(n.X - centroid[0]) >= 1e-6 ||
                         Math.Abs(n.Y - centroid[1]) >= 1e-6 ||
                         Math.Abs(n.Z - centroid[2]) >= 1e-6) &&
                        n.Index != centroidId)
                    .Select(n => n.Index)
                    .ToList();

                // New members are collected here and appended after the scan, so the scan does not
                // meet members it just created.
                var newMembers = new List<SkyCivAPI.Models.Member>();

                // Iterates over a copy because members are removed from memberList inside the
                // loop.
                foreach (var m in memberList.ToList())
                {
                    if (nodeIDs.Contains(m.NodeA) || nodeIDs.Contains(m.NodeB))
                    {
                        // When both ends are inside, NodeB is taken as the other end; that node is
                        // deleted below, so the final cleanup drops the new member.
                        int otherNode = nodeIDs.Contains(m.NodeA) ? m.NodeB : m.NodeA;
                        // A member already ending at the centroid is left in place; its inner end
                        // is deleted below and the final cleanup removes the member.
                        if (otherNode == centroidId) continue;

                        string edgeKey = (centroidId < otherNode)
                            ? $"{centroidId}-{otherNode}" : $"{otherNode}-{centroidId}";

                        if (!seenEdges.Contains(edgeKey))
                        {
                            // The new member keeps the replaced member's section id; its index is
                            // provisional until GenerateModelV2 renumbers.
                            newMembers.Add(new SkyCivAPI.Models.Member(memberList.Count + newMembers.Count + 1,
                                                                        centroidId,
                                                                        otherNode,
                                                                        m.SectionId));
                            seenEdges.Add(edgeKey);
                        }
                        // The old member is removed even when its centroid edge already exists, so
                        // each redirected connection appears once.
                        memberList.Remove(m); // remove the old node-to-node link
                    }
                }

                memberList.AddRange(newMembers);
                // The inner nodes leave nodeDict; members that still reference them are removed by
                // the final cleanup.
                foreach (var nid in nodeIDs) nodeDict.Remove(nid);
                // Redirecting the keys means later lookups of those coordinates, such as
                // GetOrAddNode in the edge pass below, return the centroid id.
                foreach (var key in coordKeyToId.Where(kv => nodeIDs.Contains(kv.Value)).Select(kv => kv.Key).ToList()) coordKeyToId[key] = centroidId;
            }

            // No members from sketches or patterns: add straight edges of all solid bodies
            bodies = (partDoc?.GetBodies2((int)SolidWorks.Interop.swconst.swBodyType_e.swSolidBody, false)) as object[];
            if (bodies != null && memberList.Count == 0)
            {
                foreach (SolidWorks.Interop.sldworks.IBody2 body in bodies)
                {
                    var edges = body.GetEdges() as object[];
                    if (edges == null) continue;

                    foreach (SolidWorks.Interop.sldworks.IEdge edge in edges)
                    {
                        var curve = edge.IGetCurve();
                        if (curve != null && curve.IsLine())
                        {
                            // Get start and end vertices
                            var startVertex = edge.GetStartVertex() as SolidWorks.Interop.sldworks.IVertex;
                            var endVertex = edge.GetEndVertex() as SolidWorks.Interop.sldworks.IVertex;

                            if (startVertex == null || endVertex == null) continue;

                            var p0 = startVertex.GetPoint() as double[];
                            var p1 = endVertex.GetPoint() as double[];

                            if (p0 == null || p1 == null) continue;

                            int idA = GetOrAddNode(p0, ref NodeID);
                            int idB = GetOrAddNode(p1, ref NodeID);

                            // Ends of -1 or identical ends give no member.
                            if (idA != -1 && idB != -1 && idA != idB)
                            {
                                string edgeKey = (idA < idB)
                                    ? $"{idA}-{idB}"
                                    : $"{idB}-{idA}";

                                if (!seenEdges.Contains(edgeKey))
                                {
                                    memberList.Add(new SkyCivAPI.Models.Member(memberList.Count + 1, idA, idB, 1));  // Default section ID
                                    seenEdges.Add(edgeKey);
                                }
                            }
                        }
                    }
                }
            }

            // Final cleanup
            memberList.RemoveAll(m => !nodeDict.ContainsKey(m.NodeA) || !nodeDict.ContainsKey(m.NodeB) || m.NodeA == m.NodeB);
            // Keeps the first member for each unordered node pair. Clear and AddRange then refill
            // the caller's list instance instead of replacing it, which matters because
            // GenerateModelV2 passes its static MemberList.
            var distinctMembers = memberList.GroupBy(m => new { A = Math.Min(m.NodeA, m.NodeB), B = Math.Max(m.NodeA, m.NodeB) })
                                   .Select(g => g.First())
                                   .ToList();
            memberList.Clear();
            memberList.AddRange(distinctMembers);
        }

        /// <summary>
        /// Six-decimal key shared by nodes, centroids and arc points; e.g. (1.2345678, 0, -2) gives
        /// "1.234568_0.000000_-2.000000". Points that round to the same key become one node, while
        /// 0.0000004 and 0.0000006 stay separate because they round to different keys.
        /// </summary>
        private static string CoordKey(double x, double y, double z)
            => $"{x:F6}_{y:F6}_{z:F6}";

        /// <summary>
        /// Finds an existing node or creates a new one based on coordinates.
        /// A point inside a plate maps to the nearest plate centroid.
        /// </summary>
        private static int GetOrAddNode(double[] pt, ref int NodeID)
        {
            // Works on the static coordKeyToId and NodeDict, not on ExtractCenterlinesAndMembers'
            // parameters, so callers must pass those same static collections to keep all nodes in
            // one place. Checks run in this order: known key, plate centroid, inside a plate, new
            // node.
            string key = CoordKey(pt[0], pt[1], pt[2]);

            // Existing node
            if (coordKeyToId.TryGetValue(key, out int existingId))
                return existingId;

            // If already centroid, just return it
            if (IsCentroid(pt, anchorPlates, 0d))
                return coordKeyToId[key];

            // If point is inside a plate, use the nearest plate centroid
            if (IsInsideAnchor(pt, anchorPlates, 0d))
                return FindNearestCentroid(pt);

            // Otherwise, create a new node and register coordinates
            NodeID++;
            // NodeID is advanced through ref, so the caller's counter and every id handed out stay
            // in step.
            var node = new SkyCivAPI.Models.Node(NodeID, pt[0], pt[1], pt[2]);
            NodeDict[NodeID] = node;
            coordKeyToId[key] = NodeID;
            return NodeID;
        }

        /// <summary>
        /// True if the point lies within any plate bounding box.
        /// </summary>
        private static bool IsInsideAnchor(
            double[] pt,
            List<(double[] box, double[] centroid, int centroidId)> plates,
            double tol = 1e-4)
        {
            // Bounds are inclusive and padded by tol on every side; with the tol of 0 that
            // GetOrAddNode passes, a point exactly on a box face still counts as inside. The first
            // matching box ends the search.
            foreach (var (box, _, centroidId) in plates)
            {
                if (pt[0] >= box[0] - tol && pt[0] <= box[3] + tol &&
                    pt[1] >= box[1] - tol && pt[1] <= box[4] + tol &&
                    pt[2] >= box[2] - tol && pt[2] <= box[5] + tol)
                {
                    return true;
                }
            }
            // False when the point is in no box, including when the list is empty.
            return false;
        }


        /// <summary>
        /// True if the point is already one of the plate centroids.
        /// </summary>
        private static bool IsCentroid(
            double[] pt,
            List<(double[] box, double[] centroid, int centroidId)> plates,
            double tol = 1e-6)
        {
            // Each axis must differ from one centroid by strictly less than tol.
            foreach (var (_, centroid, centroidId) in plates)
            {
                if (Math.Abs(pt[0] - centroid[0]) < tol &&
                    Math.Abs(pt[1] - centroid[1]) < tol &&
                    Math.Abs(pt[2] - centroid[2]) < tol)
                {
                    return true;
                }
            }
            // False when the point is at no centroid, including when the list is empty.
            return false;
        }

        /// <summary>
        /// Finds the nearest plate centroid to a given point.
        /// Used for adjusting locations of nodes inside the anchor plates.
        /// </summary>
        private static int FindNearestCentroid(double[] pt)
        {
            // -1 is returned when no plate centroid is registered in coordKeyToId.
            int nearestId = -1;
            double minDist = double.MaxValue;

            foreach (var (box, centroid, centroidId) in anchorPlates)
            {
                // Only centroids still reachable by their own coordinate key are candidates.
                string centroidKey = CoordKey(centroid[0], centroid[1], centroid[2]);
                if (coordKeyToId.TryGetValue(centroidKey, out int existingId))
                {
                    double dx = pt[0] - centroid[0];
                    double dy = pt[1] - centroid[1];
                    double dz = pt[2] - centroid[2];
                    // Squared distance is enough for picking the minimum and needs no square root;
                    // e.g. offsets (1,2,2) give 9.
                    double dist = dx * dx + dy * dy + dz * dz;

                    if (dist < minDist)
                    {
                        minDist = dist;
                        nearestId = existingId;
                    }
                }
            }
            return nearestId;
        }


        /// <summary>
        /// Maps one sketch point through the given sketch-to-model transform and returns its
        /// coordinates.
        /// </summary>
        private static double[] TransformPoint(
            MathUtility mathUtil,
            SolidWorks.Interop.sldworks.MathTransform sketchToModel,
            SketchPoint pt)
        {
            double[] arr = new double[] { pt.X, pt.Y, pt.Z };
            // Returns the raw sketch coordinates unchanged when either the utility or the
            // transform is null.
            if (mathUtil == null || sketchToModel == null)
                return arr;

            var mp = (MathPoint)mathUtil.CreatePoint(arr);
            var tp = (MathPoint)mp.MultiplyTransform(sketchToModel);
            return (double[])tp.ArrayData;
        }

        // State helper so we don't carry geometry across models
        private static void ResetTransientState()
        {
            // Clears the shared collections in place, keeping the same instances. GenerateModelV2
            // calls it first so that nodes, members, plate anchors and SketchUtil caches from a
            // previous model do not carry over. _App and mathUtil are not cleared here;
            // GenerateModelV2 reassigns both.
            coordKeyToId?.Clear();
            anchorPlates?.Clear();

            // Clear the static node/member collections
            NodeDict?.Clear();
            MemberList?.Clear();

            // Reset per-model caches in SketchUtil to avoid bleed between runs
            SketchUtil.ResetStatics();
        }


        /// <summary>
        /// Maps a weldment profile file to a section id. A name listed in MatchedNameDict is split
        /// on "::" and only its last part is looked up among the section names, e.g.
        /// "Steel::W10x12" looks up "W10x12". Any other name is matched case-insensitively, and
        /// failing that a new section is created.
        /// </summary>
        private static int ResolveSectionIdFromProfilePath(string profilePath, EvneRia.Models.SectionData sectionData)
        {
            // Path.GetFileNameWithoutExtension returns null for a null path, which yields section
            // 0.
            string fileName = System.IO.Path.GetFileNameWithoutExtension(profilePath);
            if (fileName == null)
                return 0;

            // Build index for sections
            // e.g. "UB 406 x 178 x 54" -> id 7
            var nameToIdMap = sectionData.sectionsDict.ToDictionary(k => k.Value.Name, v => v.Key);

            // Check if we have a correlation
            if (sectionData.MatchedNameDict.TryGetValue(fileName, out var mapping))
            {
                // mapping.Item2 is the official SkyCiv section name
                if (mapping.Item2 is string officialName && nameToIdMap.TryGetValue(officialName.Split(new[] { "::" }, StringSplitOptions.None).Last(), out int id))
                    return id;
            }
            else
            {
                // Attempt exact key lookup on the first key/value pair whose value.Name matches
                var exact = sectionData.sectionsDict
                    .FirstOrDefault(kv => string.Equals(kv.Value?.Name, fileName, StringComparison.OrdinalIgnoreCase));
                // FirstOrDefault returns the default pair, key 0 with a null section, when no name
                // matches; this comparison detects that case.
                if (!exact.Equals(default(KeyValuePair<int, SkyCivAPI.Models.Section>)))
                {
                    return exact.Key;
                }

                // Final fallback: create a new section entry for the unmatched profile and return its id
                var newId = (sectionData.sectionsDict.Keys.DefaultIfEmpty(0).Max()) + 1;
                // The new id is one past the largest key, e.g. keys 1, 2 and 5 give 6, and an
                // empty dictionary gives 1. Storing the new section lets later profiles with the
                // same name find it through the exact match above.
                var newSec = new SkyCivAPI.Models.Section { Index = newId, Name = fileName };
                sectionData.sectionsDict[newId] = newSec;
                return newId;
            }

            // Reached when the profile is listed in MatchedNameDict but no section carries its
            // matched name.
            return 0;
        }


        /// <summary>
        /// Holds the MathUtility of the latest GenerateModel or GenerateModelV2 call.
        /// </summary>
        public static IMathUtility mathUtil = null;
        /// <summary>
        /// Maps a CoordKey coordinate key to a node id; after plate processing several keys can
        /// point to one centroid id.
        /// </summary>
        public static Dictionary<string, int> coordKeyToId = new Dictionary<string, int>();
        /// <summary>
        /// Holds each recorded plate's bounding box, box-center coordinates and centroid node id.
        /// It is filled in the first phase of ExtractCenterlinesAndMembers and read by
        /// GetOrAddNode, IsInsideAnchor, IsCentroid and FindNearestCentroid.
        /// </summary>
        public static List<(double[] box, double[] centroid, int centroidId)> anchorPlates = new List<(double[], double[], int)>();

        // Nodes and Members
        public static Dictionary<int, SkyCivAPI.Models.Node> NodeDict = new Dictionary<int, SkyCivAPI.Models.Node>();
        /// <summary>
        /// NodeDict and MemberList are the working graph of GenerateModelV2;
        /// ExtractCenterlinesAndMembers and the NodeUtil and MemberUtil steps change them in place,
        /// and GenerateModelV2 later reassigns MemberList to new lists.
        /// </summary>
        public static List<SkyCivAPI.Models.Member> MemberList = new List<SkyCivAPI.Models.Member>();

    }
}
