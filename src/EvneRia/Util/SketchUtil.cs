/*
 * Converts SolidWorks models into a frame of Node and Member records, and gathers features of a
 * named type from the feature list, the FeatureManager tree and, in assemblies, every nested
 * component. ProcessSketchFeature binds the static fields to one ExtractionContext, and
 * GetOrAddNode and the anchor helpers then read those fields, so it must run before them;
 * ResetStatics clears them between runs. Nodes are shared through a key of coordinates rounded to
 * six decimals. Most member paths also skip a pair already recorded as "smaller-larger" node IDs.
 * The rest are vector, angle and view-axis helpers.
 */
namespace EvneRia.Util
{
    using EvneRia.Models;
    using SkyCivAPI.Models;
    using SolidWorks.Interop.sldworks;
    using SolidWorks.Interop.swconst;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    /// <summary>
    /// Static-only helpers; the static fields carry the state of the extraction currently in
    /// progress, so two extractions can't run at once.
    /// </summary>
    public class SketchUtil
    {
        /// <summary>
        /// Node by ID; ProcessSketchFeature assigns ctx.NodeDict here, so this is the same
        /// dictionary object and nodes added through it show up in the context.
        /// </summary>
        public static Dictionary<int, Node> NodeDict = null;
        /// <summary>
        /// Members appended here take ID Count + 1, so IDs run 1..n as long as the list is only
        /// appended to.
        /// </summary>
        public static List<Member> MemberList = null;
        /// <summary>
        /// Maps a "x_y_z" key, each value formatted F6, to a node ID; GetOrAddNode reads it
        /// directly, so it must be bound before any node lookup.
        /// </summary>
        public static Dictionary<string, int> CoordKeyToId = null; // Reverse lookup
        /// <summary>
        /// Same tuple shape as ExtractionContext.AnchorPlates: box holds minimum x, y, z at 0–2 and
        /// maximum at 3–5, as IsInsideAnchor reads it.
        /// </summary>
        public static List<(double[] box, double[] centroid, int centroidId)> _anchorPlates; // pre-computed geometry
        /// <summary>
        /// GetOrAddNode and FindNearestCentroid take AnchorPlates from here rather than from their
        /// ctx argument.
        /// </summary>
        public static ExtractionContext _extractionContext;

        /// <summary>
        /// Gathers features whose type name equals TypeName ignoring case; OwnerFeature true keeps
        /// only features that have an owner feature, false only those without one. A first pass
        /// walks the document's flat feature list; a second walks either every component
        /// recursively (assembly) or the top FeatureManager pane (part). The Contains checks keep a
        /// feature found by both passes from being added twice, so the result is in first-found
        /// order.
        /// </summary>
        public static List<Feature> GetAllFeaturesByType(ModelDoc2 model, string TypeName, bool OwnerFeature = false)
        {
            FeatureManager swFM;
            TreeControlItem swFeat;

            //Create an empty collection to populate
            List<Feature> feats = new List<Feature>();

            // Runs for parts and assemblies alike; in an assembly this covers the top-level
            // document's own features before any component is visited.
            TraverseModelFeatures(model, TypeName, OwnerFeature, feats); // part or assembly

            //Is this an Assembly?
            if (model is AssemblyDoc)
            {
                //Get the root component in the assembly
                Configuration swConfig = model.ConfigurationManager.ActiveConfiguration;
                // Walking from the root component reaches parts inside subassemblies too, since
                // TraverseComponent recurses into each child.
                Component2 rootComponent = swConfig.GetRootComponent3(true);
                TraverseComponent(TypeName, OwnerFeature, feats, rootComponent);
            }
            else
            {
                swFM = model.FeatureManager;
                // The tree walk also selects what it adds; features already found by the first
                // pass fail its Contains check, so only ones new to this walk get selected.
                swFeat = (TreeControlItem)swFM.GetFeatureTreeRootItem2((int)swFeatMgrPane_e.swFeatMgrPaneTop); // only look at the top features
                if (swFeat != null)
                {
                    // A null root item leaves the list as the first pass built it.
                    TraverseFeatureNode(swFeat, TypeName, feats, OwnerFeature);
                }
            }

            return feats;
        }

        /// <summary>
        /// Hands the document's first feature to TraverseFeature, which follows the chain of next
        /// features from there.
        /// </summary>
        private static void TraverseModelFeatures(ModelDoc2 model, string TypeName, bool OwnerFeature, List<Feature> feats)
        {
            Feature swFeat = (Feature)model.FirstFeature();
            TraverseFeature(swFeat, TypeName, feats, OwnerFeature);
        }

        /// <summary>
        /// Same as TraverseModelFeatures but starting from a component's first feature.
        /// </summary>
        private static void TraverseComponentFeatures(Component2 swComp, string TypeName, bool OwnerFeature, List<Feature> feats)
        {
            Feature swFeat = (Feature)swComp.FirstFeature();

            TraverseFeature(swFeat, TypeName, feats, OwnerFeature);
        }

        /// <summary>
        /// Depth-first: each child's own features are gathered before that child's children, so the
        /// list follows the assembly tree order.
        /// </summary>
        private static void TraverseComponent(string TypeName, bool OwnerFeature, List<Feature> feats, Component2 rootComponent)
        {
            //Get the children of the component
            object[] vChildComp = null;

            //Get the first child component
            vChildComp = (object[])rootComponent.GetChildren();
            // A leaf component has no children array, which ends the recursion on that branch.
            if (vChildComp != null)
            {
                Component2 childComp = default(Component2);

                for (int i = 0; i <= vChildComp.Length - 1; i++)
                {
                    childComp = (Component2)vChildComp[i];

                    TraverseComponentFeatures(childComp, TypeName, OwnerFeature, feats);

                    TraverseComponent(TypeName, OwnerFeature, feats, childComp);
                } // Next i
            }
        }

        /// <summary>
        /// Recursive tree walk with no depth limit, unlike TraverseFeature. A node whose feature is
        /// a HistoryFolder returns before its children are visited, so its whole subtree is
        /// skipped; non-feature items are not tested but their children still are.
        /// </summary>
        private static void TraverseFeatureNode(TreeControlItem featNode, string typeName, List<Feature> feats, bool OwnerFeature)
        {
            //Is this a feature
            if (featNode.ObjectType == (int)swTreeControlItemType_e.swFeatureManagerItem_Feature)
            {
                Feature swFeat = (Feature)featNode.Object;

                //Part Feature
                if (swFeat.GetTypeName2() == "HistoryFolder")
                    return;

                //if its the one we want and with an OwnerFeature(True)
                if (!feats.Contains(swFeat) & OwnerFeature == true
                                    && swFeat.GetTypeName2().ToLower() == typeName.ToLower()
                                    && swFeat.GetOwnerFeature() != null)
                                    {
                    // Don't add duplicate features.
                    swFeat.Select2(true, -1);
                    // In the condition above, & binds tighter than && and == tighter than &, so it
                    // reads (not yet listed and OwnerFeature) and name matches and has an owner;
                    // both operands of & are evaluated. Select2 with append true adds to the
                    // current selection rather than replacing it.
                    feats.Add(swFeat);

                }

                // OwnerFeature true and false make the two branches exclusive, so one tree node
                // adds at most once.
                if (!feats.Contains(swFeat) & OwnerFeature == false
                                    && swFeat.GetTypeName2().ToLower() == typeName.ToLower()
                                    && swFeat.GetOwnerFeature() == null)
                {
                    // Don't add duplicate features.
                    swFeat.Select2(true, -1);
                    feats.Add(swFeat);

                }
            }

            //only work with the child
            TreeControlItem swItemChild = featNode.GetFirstChild();

            //traverse the array
            while ((swItemChild != null))
            {
                //send child back to top
                TraverseFeatureNode(swItemChild, typeName, feats, OwnerFeature);

                //get the next child in the array
                swItemChild = swItemChild.GetNext();
            } // End Do While
        }

        /// <summary>
        /// Walks the feature chain and sub-features down to three nested levels; sub-features below
        /// the third level are never read. The HistoryFolder test covers only the starting feature:
        /// if the first feature is one, nothing in the chain is visited.
        /// </summary>
        private static void TraverseFeature(Feature swFeat, string typeName, List<Feature> feats, bool OwnerFeature)
        {
            //Begin main feature loop

            Feature swSubFeat = default(Feature);
            Feature swSubSubFeat = default(Feature);
            Feature swSubSubSubFeat = default(Feature);

            if (swFeat != null)
            {
                if (swFeat.GetTypeName2() == "HistoryFolder")
                    //if we have a history folder, skip it
                    return;
            }

            // Each pass ends with IGetNextFeature, which gives null after the last feature and
            // stops the loop.
            while ((swFeat != null))
            {
                //Main Feature
                AddToFeatureList(swFeat, typeName, feats, OwnerFeature);

                //get the first subfeature
                swSubFeat = swFeat.IGetFirstSubFeature();

                //Begin main subfeature loop
                while ((swSubFeat != null))
                {
                    AddToFeatureList(swSubFeat, typeName, feats, OwnerFeature);

                    //get the first subfeature
                    swSubSubFeat = swSubFeat.IGetFirstSubFeature();

                    //Begin main subfeature loop
                    while ((swSubSubFeat != null))
                    {
                        AddToFeatureList(swSubSubFeat, typeName, feats, OwnerFeature);

                        //get the first subfeature
                        swSubSubSubFeat = swSubSubFeat.IGetFirstSubFeature();

                        // Features at this level are tested but their own sub-features are not
                        // fetched.
                        while ((swSubSubSubFeat != null))
                        {
                            AddToFeatureList(swSubSubSubFeat, typeName, feats, OwnerFeature);

                            //cycle to next sub-sub-subfeature
                            swSubSubSubFeat = swSubSubSubFeat.IGetNextSubFeature();
                        } //End Do While

                        //if swSubSubSubFeat is nothing, cycle to next swSubSubFeature
                        swSubSubFeat = swSubSubFeat.IGetNextSubFeature();
                    }

                    //if swSubSubFeature is nothing, cycle to next swSubFeature
                    swSubFeat = swSubFeat.IGetNextSubFeature();
                }

                //main feature cycle to next feature
                //if swSubFeature is nothing, cycle to next swFeat
                swFeat = swFeat.IGetNextFeature();
            } //end main featureloop
        }

        /// <summary>
        /// Same filter as the tree walk, without selecting. Example: OwnerFeature false and a
        /// feature of the right type that has an owner fails both branches and is left out.
        /// </summary>
        private static void AddToFeatureList(Feature swFeat, string typeName, List<Feature> feats, bool OwnerFeature)
        {
            if (swFeat.GetTypeName2().ToLower() == typeName.ToLower()
                    && feats.Contains(swFeat) == false
                    && OwnerFeature
                    && swFeat.GetOwnerFeature() != null
                    )
            {
                feats.Add(swFeat);
            }
            else if (swFeat.GetTypeName2().ToLower() == typeName.ToLower()
                    && feats.Contains(swFeat) == false
                    && !OwnerFeature
                    && swFeat.GetOwnerFeature() == null
                    )
            {
                feats.Add(swFeat);
            }
        }

        /// <summary>
        /// Picks the nodes lying within tol of radius from center, orders them by angle about
        /// planeNormal starting from the first picked node, and links each to the next, the last
        /// back to the first. Member node IDs are the node's position in nodes plus one, from the
        /// first match IndexOf finds. With exactly two picked nodes, A-B is added at i = 0 and B-A
        /// at i = 1 is caught by the exists check, giving one member.
        /// </summary>
        public static void ConnectNodesOnArcOrCircle(List<XYZ> nodes, XYZ center, double radius, XYZ planeNormal, List<Member> members, double tol = 0.001)
        {
            // Filter nodes close to the circle perimeter
            var circleNodes = new List<XYZ>();
            foreach (var n in nodes)
            {
                double dist = Distance(n, center);
                // Band test: with radius 1 and tol 0.001, a node at distance 1.0005 is kept and
                // one at 1.002 is not.
                if (Math.Abs(dist - radius) < tol)
                    circleNodes.Add(n);
            }

            // A single node has nothing to link to, and an empty list nothing at all.
            if (circleNodes.Count < 2)
                return;

            // Sort nodes by angle around the circle
            var refVec = new XYZ(circleNodes[0].X - center.X, circleNodes[0].Y - center.Y, circleNodes[0].Z - center.Z);
            // The first node's own offset gives angle 0, so it leads the sorted order; the others
            // fall in [0, 2π).
            var sorted = circleNodes.Select(n => new
            {
                Node = n,
                Angle = VectorAngleInPlane(new XYZ(n.X - center.X, n.Y - center.Y, n.Z - center.Z), refVec, planeNormal)
            }).OrderBy(x => x.Angle).ToList();

            // Connect consecutive nodes as segments
            for (int i = 0; i < sorted.Count; i++)
            {
                var nodeA = sorted[i].Node;
                // The modulo joins the last sorted node back to the first.
                var nodeB = sorted[(i + 1) % sorted.Count].Node; // wrap around for closed circle
                // Nodes coinciding within tol would give a zero-length member, so that pair is
                // skipped.
                if (!XYZEquals(nodeA, nodeB, tol))
                {
                    // Find 1-based IDs
                    int idA = nodes.IndexOf(nodeA) + 1;
                    int idB = nodes.IndexOf(nodeB) + 1;
                    // Check if already exists
                    bool alreadyExists = members.Any(m =>
                        (m.NodeA == idA && m.NodeB == idB) ||
                        (m.NodeA == idB && m.NodeB == idA));
                    if (!alreadyExists)
                    {
                        members.Add(new Member(members.Count + 1, idA, idB, 1));
                    }
                }
            }
        }

        /// <summary>
        /// Straight-line (Euclidean) distance in three dimensions.
        /// </summary>
        public static double Distance(XYZ a, XYZ b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Angle from refVec to vec in [0, 2π), increasing in the turning sense set by planeNormal.
        /// Acos alone gives 0..π; the sign of planeNormal·(refVec × vec) picks the side, and a
        /// negative side maps to 2π − angle, so π/2 becomes 3π/2. The clamp keeps rounding from
        /// pushing the cosine past ±1, where Acos would return NaN.
        /// </summary>
        public static double VectorAngleInPlane(XYZ vec, XYZ refVec, XYZ planeNormal)
        {
            double dot = Dot(refVec, vec);
            var cross = NodeUtil.Cross(refVec, vec);
            double sign = Dot(planeNormal, cross) >= 0 ? 1 : -1;
            double angle = Math.Acos(Math.Max(-1, Math.Min(1, dot / (Math.Sqrt(Dot(refVec, refVec)) * Math.Sqrt(Dot(vec, vec))))));
            return sign > 0 ? angle : 2 * Math.PI - angle;
        }

        /// <summary>Orders points of an arc or circle by their angle about its center, in its plane, from the first point.</summary>
        public static void SortAroundCenter(List<Node> arcNodes, XYZ center)
        {
            // Offset from the center, used both for the reference direction and for every
            // comparison.
            XYZ FromCenter(Node n) => new XYZ(n.X - center.X, n.Y - center.Y, n.Z - center.Z);
            // On an empty list refVec stays null, the Select below yields nothing, the normal
            // falls back to +Z and Sort has nothing to do, so NodeUtil.Cross is never called.
            XYZ refVec = arcNodes.Count > 0 ? FromCenter(arcNodes[0]) : null;
            // The normal is the first cross product with squared length above 1e-12, which passes
            // over points in line with the reference, such as the first point itself. Its sign,
            // set by that point, fixes which way angles grow; if all points are in line, +Z is
            // used.
            XYZ normal = arcNodes.Select(n => NodeUtil.Cross(refVec, FromCenter(n))).FirstOrDefault(v => Dot(v, v) > 1e-12) ?? new XYZ(0, 0, 1);
            // Angles are recomputed on every comparison; List.Sort is unstable, so points at equal
            // angles may come out in either order.
            arcNodes.Sort((a, b) => VectorAngleInPlane(FromCenter(a), refVec, normal).CompareTo(VectorAngleInPlane(FromCenter(b), refVec, normal)));
        }

        /// <summary>
        /// Scalar product of two vectors.
        /// </summary>
        public static double Dot(XYZ a, XYZ b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>
        /// Per-axis test, so the tolerance region is a box: points 0.0009 apart on each axis match
        /// at tol 0.001 although they are about 0.00156 apart.
        /// </summary>
        public static bool XYZEquals(XYZ a, XYZ b, double tol) =>
            Math.Abs(a.X - b.X) < tol && Math.Abs(a.Y - b.Y) < tol && Math.Abs(a.Z - b.Z) < tol;

        /// <summary>
        /// Takes every node in nodeDict within tol of the arc's radius from its center, as
        /// GetCenterPoint returns it with no transform, orders them by their XY polar angle
        /// whatever plane the arc lies in, and links them in a closed loop, skipping pairs already
        /// present in either direction.
        /// </summary>
        public static void ConnectNodesOnCircle(SketchArc arc, Dictionary<int, Node> nodeDict, List<Member> memberList, double tol = 0.001)
        {
            // 1. Get arc center and radius
            double[] center = (double[])arc.GetCenterPoint();
            double cx = center[0], cy = center[1], cz = center[2];
            double radius = arc.GetRadius();

            // 2. Generate N points on the circle
            int N = 24;
            var circlePoints = new List<double[]>();
            for (int i = 0; i < N; i++)
            {
                // With N = 24 the sample angles step by 2π/24, that is 15 degrees.
                double theta = 2 * Math.PI * i / N;
                double px = cx + radius * Math.Cos(theta);
                double py = cy + radius * Math.Sin(theta);
                double pz = cz;
                circlePoints.Add(new double[] { px, py, pz });
            }

            // 3. Find nearby nodes by distance
            var nodesNearCircle = new List<(int NodeID, double Angle)>(); // angle for sort
            foreach (var node in nodeDict)
            {
                var n = node.Value;
                // compute distance from node to center
                double dx = n.X - cx, dy = n.Y - cy, dz = n.Z - cz;
                double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (Math.Abs(dist - radius) < tol)
                {
                    // Compute polar angle for sort (in XY-plane)
                    double angle = Math.Atan2(dy, dx);
                    nodesNearCircle.Add((node.Key, angle));
                }
            }

            // 4. Sort by angle
            nodesNearCircle.Sort((a, b) => a.Angle.CompareTo(b.Angle));

            // 5. Connect sequentially
            int count = nodesNearCircle.Count;
            // Fewer than two nodes near the circle gives no loop.
            if (count < 2) return;
            for (int i = 0; i < count; i++)
            {
                int nodeA = nodesNearCircle[i].NodeID;
                int nodeB = nodesNearCircle[(i + 1) % count].NodeID; // wraps to start at end
                // With two nodes the second pass tries the reversed pair, which the Any check
                // rejects.
                if (nodeA != nodeB && !memberList.Any(m =>
                        (m.NodeA == nodeA && m.NodeB == nodeB) ||
                        (m.NodeA == nodeB && m.NodeB == nodeA)))
                {
                    memberList.Add(new Member(memberList.Count + 1, nodeA, nodeB, 1));
                }
            }
        }

        /// <summary>
        /// Samples `segments` evenly spaced points (36 by default, one per 10 degrees) round the
        /// arc's center in the sketch's X-Y at the center's Z, maps each into model space, reuses
        /// or creates a node through the F6 key, and links consecutive samples in a closed loop. It
        /// samples the full circle whatever the arc's sweep, and adds members with no duplicate
        /// check. nodeIdCounter is by ref, so the caller's counter advances with each new node.
        /// </summary>
        public static void FindNodesOnCircle(SketchSegment seg, ISldWorks swApp, Dictionary<string, int> coordKeyToId, Dictionary<int, Node> nodeDict, List<Member> memberList, ref int nodeIdCounter, int segments = 36)
        {
            SketchArc arc = seg as SketchArc;
            IMathUtility swMath = (IMathUtility)swApp.GetMathUtility();
            Sketch sketch = seg.GetSketch();
            // The null-conditional gives null when the sketch has no transform, and the method
            // then returns having added nothing.
            MathTransform swTransform = sketch.ModelToSketchTransform?.Inverse() as MathTransform; // sketch to model
            if (swTransform == null)
                return;

            double radius = arc.GetRadius();
            double[] center = (double[])arc.GetCenterPoint();
            List<int> circleNodeIds = new List<int>();

            for (int i = 0; i < segments; i++)
            {
                double theta = 2 * Math.PI * i / segments;
                // Sketch coordinates, around the arc center
                double px = center[0] + radius * Math.Cos(theta);
                double py = center[1] + radius * Math.Sin(theta);
                double pz = center[2];

                // Convert the sketch point to model coordinates
                IMathPoint swPt = (IMathPoint)swMath.CreatePoint(new double[] { px, py, pz });
                IMathPoint globalPt = (IMathPoint)swPt.MultiplyTransform(swTransform);
                // A failed transform skips that sample, so the loop may hold fewer than `segments`
                // IDs.
                if (globalPt == null) continue;
                double[] ptArr = (double[])globalPt.ArrayData;

                // F6 rounds each coordinate to six decimals, so 0.1234564 and 0.1234561 both give
                // "0.123456" and share a node.
                string key = string.Format("{0:F6}_{1:F6}_{2:F6}", ptArr[0], ptArr[1], ptArr[2]);

                int nodeId;
                if (!coordKeyToId.TryGetValue(key, out nodeId))
                {
                    // The counter is raised before use, so new IDs start at the previous counter
                    // value plus one.
                    nodeIdCounter++;
                    nodeId = nodeIdCounter;
                    coordKeyToId[key] = nodeId;
                    nodeDict[nodeId] = new Node(nodeId, ptArr[0], ptArr[1], ptArr[2]);
                }
                circleNodeIds.Add(nodeId);
            }

            // Connect segment in a loop
            for (int i = 0; i < circleNodeIds.Count; i++)
            {
                // The modulo links the last sample back to the first to close the loop.
                int a = circleNodeIds[i], b = circleNodeIds[(i + 1) % circleNodeIds.Count];
                memberList.Add(new Member(memberList.Count + 1, a, b, 1));
            }
        }


        /// <summary>
        /// Applies only the rotation part; the indices read the array as a 4×4 matrix stored column
        /// by column (0–2, 4–6 and 8–10 as the three columns), so it needs at least 11 entries and
        /// no translation is added. An identity matrix returns the vector unchanged.
        /// </summary>
        public static double[] RotateVectorWithTransform(double[] vector, double[] mat)
        {
            double x = vector[0];
            double y = vector[1];
            double z = vector[2];

            double xr = mat[0] * x + mat[4] * y + mat[8] * z;
            double yr = mat[1] * x + mat[5] * y + mat[9] * z;
            double zr = mat[2] * x + mat[6] * y + mat[10] * z;

            return new double[] { xr, yr, zr };
        }

        /// <summary>
        /// Picks the model axis that the screen's up direction is closest to, with its sign.
        /// Example: up = (0, 0.9, 0.1) gives ("y", 1), up = (0, 0, −1) gives ("z", −1). Ties keep
        /// the earlier axis because the test is strict, so up = (0.7071, 0.7071, 0) gives "x".
        /// </summary>
        public static (string axis, int direction) GetVerticalAxisAndDirection(ModelDoc2 modelDoc2)
        {
            IModelView modelView = (IModelView)modelDoc2.ActiveView;

            if (modelView != null)
            {
                // Get the transformation matrix
                MathTransform modelTransform = modelView.Transform;
                // Entries 0–8 of ArrayData hold the 3×3 rotation read below.
                double[] transformArray = (double[])modelTransform.ArrayData;
                // The rotation's columns: the screen's right, up and in directions in model coordinates
                double[] vecRight = new double[] { transformArray[0], transformArray[3], transformArray[6] };
                double[] vecUp = new double[] { transformArray[1], transformArray[4], transformArray[7] };
                double[] vecIn = new double[] { transformArray[2], transformArray[5], transformArray[8] };

                // Column index 0, 1, 2 maps to the returned axis name.
                string[] axisNames = new[] { "x", "y", "z" };
                double[,] abs = {
                    { Math.Abs(vecRight[0]), Math.Abs(vecRight[1]), Math.Abs(vecRight[2]) },
                    { Math.Abs(vecUp[0]), Math.Abs(vecUp[1]), Math.Abs(vecUp[2]) },
                    { Math.Abs(vecIn[0]), Math.Abs(vecIn[1]), Math.Abs(vecIn[2]) }
                };
                // Starting at 0 with a strict comparison means an all-zero up row leaves maxRow
                // and maxCol at 0.
                double maxVal = 0;
                int maxRow = 0, maxCol = 0;

                for (int i = 1; i < 2; i++) // only the Up row gives the vertical axis
                    for (int j = 0; j < 3; j++)
                        if (abs[i, j] > maxVal)
                        {
                            maxVal = abs[i, j];
                            maxRow = i;
                            maxCol = j;
                        }

                double direction;
                // maxRow becomes 1 as soon as any up component is non-zero; it stays 0 only for an
                // all-zero up row, and then the sign of the right vector's X is used.
                if (maxRow == 0) // "Right"
                    direction = Math.Sign(vecRight[maxCol]);
                else if (maxRow == 1) // "Up"
                    direction = Math.Sign(vecUp[maxCol]);
                else // "Towards Screen"
                    direction = Math.Sign(vecIn[maxCol]);


                // Return axis and direction
                return (axis: axisNames[maxCol], direction: (int)direction);
            }
            else
            {
                // Default to global Y if no modelView
                return ("y", 1);
            }
        }

        /// <summary>
        /// Walks the top-level feature chain for the first RefPlane whose name contains "top" in
        /// any case, reads its parameters, takes entries 3–5 as the normal and returns the dominant
        /// axis with its sign; a normal of (0, 1, 0) gives ("y", 1). A tie for the largest
        /// component, fewer than six parameters or no such plane all end at ("y", 1).
        /// </summary>
        public static (string axis, int direction) GetModelVerticalAxisByTopPlane(ModelDoc2 modelDoc2)
        {
            // Find the feature tree item for "Top" plane
            Feature topPlaneFeature = modelDoc2.FirstFeature() as Feature;
            while (topPlaneFeature != null)
            {
                if (topPlaneFeature.GetTypeName2() == "RefPlane" && topPlaneFeature.Name.ToLower().Contains("top"))
                {
                    object planeParams = ((RefPlane)topPlaneFeature.GetSpecificFeature2()).GetRefPlaneParams();
                    double[] paramsArray = planeParams as double[];
                    if (paramsArray != null && paramsArray.Length >= 6)
                    {
                        double[] normal = new double[] { paramsArray[3], paramsArray[4], paramsArray[5] };
                        double absX = Math.Abs(normal[0]);
                        double absY = Math.Abs(normal[1]);
                        double absZ = Math.Abs(normal[2]);
                        if (absX > absY && absX > absZ) return ("x", Math.Sign(normal[0]));
                        if (absY > absX && absY > absZ) return ("y", Math.Sign(normal[1]));
                        if (absZ > absX && absZ > absY) return ("z", Math.Sign(normal[2]));
                    }
                    // Only the first matching plane is inspected, even if its parameters give no
                    // answer.
                    break; // Only need the first Top plane
                }
                topPlaneFeature = topPlaneFeature.GetNextFeature() as Feature;
            }
            // Fallback to global Y
            return ("y", 1);
        }

        /// <summary>
        /// Adds a sketch feature's lines and arcs to ctx as nodes and members, then reads straight
        /// solid-body edges. Order: bind the statics to ctx, line pass, arc pass, a fallback body
        /// pass only while nothing at all has been extracted, then a body pass that runs whenever
        /// the sketch pass got this far. ctx.MemberHash, keyed "min-max" by node ID, keeps one
        /// member per node pair across all passes and calls.
        /// </summary>
        public static void ProcessSketchFeature(ModelDoc2 modelDoc, Feature sketchFeat, ExtractionContext ctx)
        {
            // Binding comes first because GetOrAddNode reads these statics rather than ctx.
            NodeDict = ctx.NodeDict;
            MemberList = ctx.MemberList;
            CoordKeyToId = ctx.CoordKeyToId;
            var memberHash = ctx.MemberHash;
            var swMath = ctx.MathUtil;
            _extractionContext = ctx;

            CoordKeyToId = ctx.CoordKeyToId; // Make sure ctx.CoordKeyToId is a populated Dictionary<string, int>

            Sketch swSketch = sketchFeat.GetSpecificFeature2() as Sketch;
            // A feature that isn't a sketch returns here, before any body pass, though the statics
            // are already bound.
            if (swSketch == null) return;
            // The inverse maps sketch coordinates to model coordinates; when there is none, line
            // points stay in sketch coordinates.
            var invTrans = swSketch.ModelToSketchTransform?.Inverse() as MathTransform;
            object[] swSegArr = swSketch.GetSketchSegments() as object[];
            // A sketch with no segments returns here, so the body passes don't run for this call
            // either.
            if (swSegArr == null) return;
            foreach (SketchSegment swSeg in swSegArr)
            {
                SketchLine swLine = swSeg as SketchLine;
                if (swLine != null)
                {
                    SketchPoint sp1 = (SketchPoint)swLine.GetStartPoint2();
                    SketchPoint sp2 = (SketchPoint)swLine.GetEndPoint2();
                    // These coordinates are in the sketch's own space until transformed below.
                    double[] arrStart = new[] { sp1.X, sp1.Y, sp1.Z };
                    double[] arrEnd = new[] { sp2.X, sp2.Y, sp2.Z };
                    double[] gStart = arrStart;
                    double[] gEnd = arrEnd;

                    if (invTrans != null && swMath != null)
                    {
                        // Transform points
                        MathPoint mpStart = (MathPoint)swMath.CreatePoint(arrStart);
                        MathPoint mpEnd = (MathPoint)swMath.CreatePoint(arrEnd);
                        MathPoint transStart = (MathPoint)mpStart.MultiplyTransform(invTrans);
                        MathPoint transEnd = (MathPoint)mpEnd.MultiplyTransform(invTrans);
                        gStart = (double[])transStart.ArrayData;
                        gEnd = (double[])transEnd.ArrayData;
                    }

                    // Node de-dup and creation
                    int iStart = GetOrAddNode(gStart, ctx);
                    if (iStart == -1){ 
                     continue; } // it's an anchor centroid = skip it!
                   
                    // If the end gives −1, a node just created for the start stays in NodeDict
                    // without a member.
                    int iEnd = GetOrAddNode(gEnd, ctx);
                    if (iEnd == -1){ 
                     continue;} // it's an anchor centroid = skip it!
                    
                    // The key ignores direction: nodes 7 and 3 give "3-7" either way round.
                    string memberKey = (iStart < iEnd) ? $"{iStart}-{iEnd}" : $"{iEnd}-{iStart}";
                    // Equal IDs occur when both ends round to one key or snap to one centroid, and
                    // a zero-length member is skipped.
                    if (iStart != iEnd && !memberHash.Contains(memberKey))
                    {
                        // Member ID is the list's size plus one; the final 1 is passed through as
                        // given.
                        MemberList.Add(new Member(MemberList.Count + 1, iStart, iEnd, 1));
                        memberHash.Add(memberKey);
                    }
                }
            }

            // --- ARC BLOCK ---
            foreach (SketchSegment swSeg in swSegArr)
            {
                // Lines run first, so arc points lying at line ends find those nodes through the
                // shared key.
                SketchArc swArc = swSeg as SketchArc;
                if (swArc != null)
                {
                    // Always use sketch points for arcs/circles for accuracy
                    object[] arcPts = swSketch.GetSketchPoints2() as object[];
                    // Its center in model coordinates, and its radius
                    double[] c = (double[])((MathPoint)((MathPoint)swMath.CreatePoint(swArc.GetCenterPoint())).MultiplyTransform(invTrans)).ArrayData;
                    // Radius as the arc reports it, compared below with distances measured in
                    // model space.
                    double radius = swArc.GetRadius();
                    List<Node> arcNodes = new List<Node>();
                    foreach (object ptObj in arcPts)
                    {
                        SketchPoint arcPt = ptObj as SketchPoint;
                        if (arcPt != null)
                        {
                            double[] localPt = new double[] { arcPt.X, arcPt.Y, arcPt.Z };
                            MathPoint swMathPt = (MathPoint)swMath.CreatePoint(localPt);
                            MathPoint globalMP = (MathPoint)swMathPt.MultiplyTransform(invTrans);
                            double[] gPt = (double[])globalMP.ArrayData;
                            // Only the points on this arc
                            if (Math.Abs(Distance(new XYZ(gPt[0], gPt[1], gPt[2]), new XYZ(c[0], c[1], c[2])) - radius) > 1e-4)
                                continue;

                            // Same format as CoordKey, but these points skip the anchor checks, so
                            // a node is made even inside an anchor box.
                            string key = $"{gPt[0]:F6}_{gPt[1]:F6}_{gPt[2]:F6}";
                            int nodeID;
                            bool found = CoordKeyToId.TryGetValue(key, out nodeID);
                            if (!found)
                            {
                                // Shares ctx.NodeID with GetOrAddNode, so IDs from both paths
                                // don't collide.
                                ctx.NodeID++;
                                nodeID = ctx.NodeID;
                                CoordKeyToId[key] = nodeID;
                                NodeDict[nodeID] = new Node(nodeID, gPt[0], gPt[1], gPt[2]);
                            }
                            Node node;
                            NodeDict.TryGetValue(nodeID, out node);
                            if (node != null)
                                arcNodes.Add(node);
                        }
                    }
                    // Connect in order around the arc/circle: angles about its center, in its plane, from the first point
                    SortAroundCenter(arcNodes, new XYZ(c[0], c[1], c[2]));
                    // The modulo joins the last sorted point back to the first. One point yields
                    // no member; two yield one, as the reverse key is already in the hash.
                    for (int i = 0; i < arcNodes.Count; i++)
                    {
                        // Index is read as the member's node ID.
                        int memberA = arcNodes[i].Index;
                        int memberB = arcNodes[(i + 1) % arcNodes.Count].Index;
                        string memberKey = (memberA < memberB) ? $"{memberA}-{memberB}" : $"{memberB}-{memberA}";
                        if (memberA != memberB && !memberHash.Contains(memberKey))
                        {
                            MemberList.Add(new Member(MemberList.Count + 1, memberA, memberB, 1));
                            memberHash.Add(memberKey);
                        }
                    }
                }
            }
            // 3. Fallback: Extract straight edges from 3D solid bodies (for plate-only/no-sketch models)
            // Only run this if *no* sketches found nodes!
            var part = modelDoc as IPartDoc;
            // NodeDict and MemberList are the shared ctx collections, so this sees everything from
            // earlier calls and runs only while the whole extraction is still empty. For a
            // document that isn't a part, part is null and nothing is read.
            if (NodeDict.Count == 0 && MemberList.Count == 0)
            {
                Debug.Print("No sketches found; attempting to extract lines from solid body edges...");
                // The true argument limits this to visible solid bodies.
                object[] bodies = part?.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[];
                if (bodies != null)
                {
                    foreach (IBody2 body in bodies)
                    {
                        object[] edges = body.GetEdges() as object[];
                        if (edges == null) continue;
                        foreach (IEdge edge in edges)
                        {
                            Curve curve = edge.IGetCurve();
                            // Only straight edges become members; curved edges are passed over.
                            if (curve != null && curve.IsLine())
                            {
                                IVertex v1 = edge.GetStartVertex() as IVertex;
                                IVertex v2 = edge.GetEndVertex() as IVertex;
                                if (v1 == null || v2 == null) continue;
                                double[] pt1 = v1.GetPoint() as double[];
                                double[] pt2 = v2.GetPoint() as double[];
                                if (pt1 == null || pt2 == null) continue;
                                // Filter for "real" matls (skip super short, e.g., gusset edges, if desired)
                                if (NodeUtil.GetDistance(new XYZ(pt1[0], pt1[1], pt1[2]), new XYZ(pt2[0], pt2[1], pt2[2])) < 0.1) continue;

                                int node1 = GetOrAddNode(pt1, ctx);
                                if (node1 == -1)
                                {
                                    continue;
                                } // it's an anchor centroid = skip it!
                                int node2 = GetOrAddNode(pt2, ctx);
                                if (node2 == -1)
                                {
                                    continue;
                                } // it's an anchor centroid = skip it!
                                string memberKey = (node1 < node2) ? $"{node1}-{node2}" : $"{node2}-{node1}";
                                if (node1 != node2 && !memberHash.Contains(memberKey))
                                {
                                    MemberList.Add(new Member(MemberList.Count + 1, node1, node2, 1));
                                    memberHash.Add(memberKey);
                                }
                            }
                        }
                    }
                }
            }
            
                // Runs on every call that gets past the sketch checks, over all solid bodies,
                // hidden ones included; edges already taken by the fallback are stopped by
                // memberHash.
                object[] bodyObjs = part?.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[];
                if (bodyObjs != null)
                {
                    foreach (IBody2 body in bodyObjs)
                    {
                        double[] bbox = body.GetBodyBox() as double[];
                        if (bbox != null && bbox.Length == 6)
                        {
                            // GetBodyBox returns minimum x, y, z then maximum x, y, z, so these
                            // are the box's extents.
                            double dx = Math.Abs(bbox[3] - bbox[0]);
                            double dy = Math.Abs(bbox[4] - bbox[1]);
                            double dz = Math.Abs(bbox[5] - bbox[2]);
                            // Skip small flat plates
                            if (dx <= 0.5 && dz <= 0.5 && dy <= 0.025) continue;
                        }
                        object[] edges = body.GetEdges() as object[];
                        if (edges == null) continue;
                        foreach (IEdge edge in edges)
                        {
                            Curve curve = edge.IGetCurve();
                            if (curve != null && curve.IsLine())
                            {
                                IVertex v1 = edge.GetStartVertex() as IVertex;
                                IVertex v2 = edge.GetEndVertex() as IVertex;
                                if (v1 == null || v2 == null) continue;
                                double[] pt1 = v1.GetPoint() as double[];
                                double[] pt2 = v2.GetPoint() as double[];
                                if (pt1 == null || pt2 == null) continue;
                                // Filter for "real" matls (skip super short, e.g., gusset edges, if desired)
                                if (NodeUtil.GetDistance(new XYZ(pt1[0], pt1[1], pt1[2]), new XYZ(pt2[0], pt2[1], pt2[2])) < 0.1) continue;

                                int node1 = GetOrAddNode(pt1, ctx);
                                int node2 = GetOrAddNode(pt2, ctx);
                                // Both endpoints are resolved before testing here, so a node made
                                // for one end stays even when the other gives −1.
                                if (node1 != -1 && node2 != -1 && node1 != node2)
                                {
                                    string memberKey = (node1 < node2) ? $"{node1}-{node2}" : $"{node2}-{node1}";
                                    if (!memberHash.Contains(memberKey))
                                    {
                                        MemberList.Add(new Member(MemberList.Count + 1, node1, node2, 1));
                                        memberHash.Add(memberKey);
                                    }
                                }
                            }
                        }
                    }
                }
            }

        /// <summary>
        /// After this, GetOrAddNode and FindNearestCentroid need ProcessSketchFeature to bind the
        /// fields again before they can be used.
        /// </summary>
        public static void ResetStatics()
        {
            NodeDict = null;
            MemberList = null;
            CoordKeyToId = null;
            _anchorPlates = null;
            _extractionContext = null;
        }


        // Coordinate key helper for node lookup
        private static string CoordKey(double x, double y, double z) =>
            $"{x:F6}_{y:F6}_{z:F6}";


        // Main helper for consistent node creation and retrieval
        private static int GetOrAddNode(double[] pt, ExtractionContext ctx)
        {
            // Checks run in order: an existing node at the key wins even inside an anchor box,
            // then the centroid test, then snapping to the nearest centroid, and only then a new
            // node. The counter comes from ctx while the maps come from the statics, which
            // ProcessSketchFeature binds to the same ctx.
            string key = CoordKey(pt[0], pt[1], pt[2]);

            int id;
            if (CoordKeyToId.TryGetValue(key, out id))
                return id;

            // Don't create anything at centroid
            if (IsCentroid(pt, _extractionContext.AnchorPlates, 0))
                return CoordKeyToId[key]; // hard stop if it's exactly at a centroid

            // With tol 0 a point on a box face counts as inside. No key is stored for the point,
            // so the same point is checked again on each later call.
            if (IsInsideAnchor(pt, _extractionContext.AnchorPlates, 0))
                return FindNearestCentroid(pt); // just return the centroid

            // The shared counter is raised first, so the new node's ID is one more than the last
            // ID handed out.
            ctx.NodeID++;
            Node newNode = new Node(ctx.NodeID, pt[0], pt[1], pt[2]);
            NodeDict[ctx.NodeID] = newNode;
            CoordKeyToId[key] = ctx.NodeID;
            return ctx.NodeID;
        }

        // Checks whether the point lies inside an anchor-plate bounding box.
        private static bool IsInsideAnchor(double[] pt, List<(double[] box, double[] centroid, int centroidId)> plates, double tol = 0.0001)
        {
            // Bounds are closed and widened by tol on every side; with box (0,0,0,1,1,1) and tol
            // 0, the point (1, 0.5, 0) is inside. An empty plate list returns false.
            foreach (var (box, centroid, centroidId) in plates)
            {
                if (pt[0] >= box[0] - tol && pt[0] <= box[3] + tol &&
                    pt[1] >= box[1] - tol && pt[1] <= box[4] + tol &&
                    pt[2] >= box[2] - tol && pt[2] <= box[5] + tol)
                    return true;
            }
            return false;
        }

        // Prevent new nodes from being created at a centroids.
        // Prevent new members from being created to or from an anchor via = IsCentroid
        private static bool IsCentroid(double[] pt, List<(double[] box, double[] centroid, int centroidId)> plates, double tol = 0.000001)
        {
            // Per-axis match within tol against each plate's centroid; an empty plate list returns
            // false.
            foreach (var (box, centroid, centroidId) in plates)
            {
                if (Math.Abs(pt[0] - centroid[0]) < tol &&
                    Math.Abs(pt[1] - centroid[1]) < tol &&
                    Math.Abs(pt[2] - centroid[2]) < tol)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Squared distances give the same ordering as distances without a square root. Only
        /// centroids that already have a node under their F6 key count, and −1 comes back when none
        /// do; on a tie the earlier plate is kept.
        /// </summary>
        private static int FindNearestCentroid(double[] pt)
        {
            int closestId = -1;
            double minDist = double.MaxValue;
            foreach (var (box, centroid, centroidId) in _extractionContext.AnchorPlates)
            {
                string key = CoordKey(centroid[0], centroid[1], centroid[2]);
                int nodeId;
                if (CoordKeyToId.TryGetValue(key, out nodeId))
                {
                    double dx = pt[0] - centroid[0];
                    double dy = pt[1] - centroid[1];
                    double dz = pt[2] - centroid[2];
                    double dist2 = dx * dx + dy * dy + dz * dz;
                    if (dist2 < minDist)
                    {
                        minDist = dist2;
                        closestId = nodeId;
                    }
                }
            }
            return closestId;
        }

        public static Feature FindMatchingCutListByBodyName(ModelDoc2 modelDoc2, List<Feature> cutListFolders, string targetBodyName)
        {
            // If a matching body name is found, return the corresponding cutListFolder.
            // Otherwise, return null.
            foreach (Feature cutListFolder in cutListFolders)
            {
                // Features whose specific feature isn't a body folder are passed over.
                IBodyFolder ifolder = cutListFolder.GetSpecificFeature2() as IBodyFolder;
                if (ifolder == null)
                    continue;

                object[] bodies = ifolder.GetBodies() as object[];
                if (bodies == null)
                    continue;

                foreach (Body2 body in bodies)
                {
                    // Name comparison is exact and case-sensitive; the first folder in list order
                    // holding a matching body is returned.
                    if (body != null && body.Name == targetBodyName)
                    {
                        return cutListFolder;
                    }
                }
            }

            // If no matches:
            return null;
        }

        /// <summary>
        /// Divides each component by the vector's length; (3, 0, 4) has length 5 and becomes (0.6,
        /// 0, 0.8).
        /// </summary>
        internal static double[] Normalize(double[] v)
        {
            double l = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
            return new double[] { v[0] / l, v[1] / l, v[2] / l };
        }
    }
}
