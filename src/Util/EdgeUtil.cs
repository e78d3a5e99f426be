using SkyCivAPI.Models;
using EvneRia.Models;
using SolidWorks.Interop.sldworks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvneRia.Util
{
    public class EdgeUtil
    {
        #region Methods

        /// <summary>
        /// Samples a circular edge that lies in a plane of constant X, Y or Z every 5 degrees, from
        /// its start vertex toward its end, and returns the points in order.
        /// </summary>
        public static List<XYZ> GetIntermediatePoints(Edge edge)
        {
            var coordinates = new List<XYZ>();

            // Holds only the two end vertices. They decide which coordinate is shared, and that
            // shared coordinate is copied into every sample.
            var edgeCoordinates = new List<XYZ>();

            double startAngle = 0, endAngle = 0;
            double sense = 0; // > 0 where the arc runs the way its angles below grow
            double y = 0, z = 0;

            if (edge.IGetCurve() != null)
            {
                if (!(edge.IGetCurve().CircleParams is DBNull))
                {
                    // CircleParams holds the centre at 0-2, the axis at 3-5 and the radius at 6.
                    double[] circleParams = (double[])edge.IGetCurve().CircleParams;
                    double radius = circleParams[6];

                    // An edge with no start vertex returns the empty list. When a start vertex
                    // exists, an end vertex is assumed too.
                    if (edge.IGetStartVertex() != null)
                    {
                        double[] vertexPoint = (double[])edge.IGetStartVertex().GetPoint();

                        var firstCoordinate = new XYZ(vertexPoint[0], vertexPoint[1], vertexPoint[2]);

                        edgeCoordinates.Add(firstCoordinate);

                        double[] endPoint = (double[])edge.IGetEndVertex().GetPoint();

                        var lastCoordinate = new XYZ(endPoint[0], endPoint[1], endPoint[2]);

                        edgeCoordinates.Add(lastCoordinate);

                        // When both ends share X exactly, the arc is treated as lying in a
                        // constant-X plane. Atan2 takes the sine side (Y) first and the cosine
                        // side (Z) second, to match the sampling below. A point at centre + (0, 0,
                        // r) gives 0 degrees.
                        if (!edgeCoordinates.Select(p => p.X).Distinct().Skip(1).Any())
                        {

                            startAngle = Math.Atan2(vertexPoint[1] - circleParams[1], vertexPoint[2] - circleParams[2]) * (180.0 / Math.PI);
                            endAngle = Math.Atan2(endPoint[1] - circleParams[1], endPoint[2] - circleParams[2]) * (180.0 / Math.PI);
                            sense = -circleParams[3];
                        }
                        // Later plane checks overwrite earlier ones, so when several coordinates
                        // match, the last matching check sets the angles and the sense.
                        if (!edgeCoordinates.Select(p => p.Y).Distinct().Skip(1).Any())
                        {
                            startAngle = Math.Atan2(vertexPoint[0] - circleParams[0], vertexPoint[2] - circleParams[2]) * (180.0 / Math.PI);
                            endAngle = Math.Atan2(endPoint[0] - circleParams[0], endPoint[2] - circleParams[2]) * (180.0 / Math.PI);
                            sense = circleParams[4];
                        }
                        if (!edgeCoordinates.Select(p => p.Z).Distinct().Skip(1).Any())
                        {
                            startAngle = Math.Atan2(vertexPoint[0] - circleParams[0], vertexPoint[1] - circleParams[1]) * (180.0 / Math.PI);
                            endAngle = Math.Atan2(endPoint[0] - circleParams[0], endPoint[1] - circleParams[1]) * (180.0 / Math.PI);
                            sense = -circleParams[5];
                        }
                        // The edge runs counter-clockwise about the curve's axis from start to end
                        int direction = 0;
                        // A sense of exactly 0 counts as the decreasing direction.
                        if (sense > 0)
                        {
                            direction = 1;
                        }
                        else
                        {
                            direction = -1;
                        }
                        // Forces the sweep to run in the chosen direction and never be empty.
                        // Example: start 170, end -170, direction 1 gives end 190, a 20 degree
                        // sweep. Equal angles give a full 360.
                        if ((endAngle - startAngle) * direction <= 0)
                        {
                            endAngle += 360 * direction; // across +/-180 degrees, or the whole circle
                        }

                        XYZ midPoint = null;
                        // Convert.ToInt16 rounds the start to a whole degree, with halves going to
                        // even. The 5 degree steps reach endAngle only when it falls on that grid,
                        // so the exact end vertex is usually not among the points. Example: start
                        // 12.4, end 30 gives 12, 17, 22, 27.
                        for (int i = Convert.ToInt16(startAngle); direction == 1 ? i <= endAngle : i >= endAngle; i = i + (5 * direction))
                        {
                            // Each sample keeps the shared coordinate of the start vertex and
                            // places the other two with sin on the first axis and cos on the
                            // second, the same way the angles were measured.
                            if (!edgeCoordinates.Select(p => p.X).Distinct().Skip(1).Any())
                            {
                                y = circleParams[1] + radius * Math.Sin(i * Math.PI / 180);
                                z = circleParams[2] + radius * Math.Cos(i * Math.PI / 180);
                                midPoint = new XYZ(edgeCoordinates.First().X, y, z);
                                coordinates.Add(midPoint);
                            }
                            if (!edgeCoordinates.Select(p => p.Y).Distinct().Skip(1).Any())
                            {
                                var x = circleParams[0] + radius * Math.Sin(i * Math.PI / 180);
                                z = circleParams[2] + radius * Math.Cos(i * Math.PI / 180);
                                coordinates.Add(new XYZ(x, edgeCoordinates.First().Y, z));
                            }
                            if (!edgeCoordinates.Select(p => p.Z).Distinct().Skip(1).Any())
                            {
                                var x = circleParams[0] + radius * Math.Sin(i * Math.PI / 180);
                                y = circleParams[1] + radius * Math.Cos(i * Math.PI / 180);
                                coordinates.Add(new XYZ(x, y, edgeCoordinates.First().Z));
                            }

                        }
                    }
                }
            }
            // Empty for edges without circle parameters, edges without a start vertex, and arcs
            // whose ends share no coordinate, because then no branch in the loop adds a point.
            return coordinates;
        }

        /// <summary>
        /// Calculates the destination coordinates of a node moved around a circle by the specified distance and angle.
        /// </summary>
        /// <param name="startingPoint">The starting coordinate of the node.</param>
        /// <param name="circleCenter">The center coordinate of the circle.</param>
        /// <param name="distanceToMove">The distance from the circle center to the destination.</param>
        /// <param name="direction">The direction of travel around the arc.</param>
        /// <param name="radius">The radius of the arc.</param>
        /// <param name="angle">The angle in degrees to determine the destination coordinates.</param>
        /// <returns>The destination coordinates of the node as an XYZ point.</returns>
        public static XYZ DestinationCoordinatesArc(XYZ startingPoint, XYZ circleCenter, double distanceToMove, string direction, double radius, double angle)
        {
            // Uses the same convention as a constant-X arc in GetIntermediatePoints: sin on Y, cos
            // on Z, X kept from startingPoint. Example: centre (0,0,0), distance 2, angle 90 gives
            // Y 2, and Z rounds from about 1e-16 to 0.
            double y = Math.Round(circleCenter.Y + distanceToMove * Math.Sin(angle * Math.PI / 180), 5);
            double z = Math.Round(circleCenter.Z + distanceToMove * Math.Cos(angle * Math.PI / 180), 5);
            XYZ destinationCoordinates = new XYZ(startingPoint.X, Math.Round(y, 5), Math.Round(z, 5));
            return destinationCoordinates;
        }

        /// <summary>
        /// Calculates the distance between two points in a 3D space, but only in the Y and Z axes.
        /// The distance is then returned to the calling code.
        /// </summary>
        /// <param name="firstPoint">The first point to use when calculating the distance between two points in a 3D space, but only in the Y and Z axes.</param>
        /// <param name="endPoint">The second point to use when calculating the distance between two points in a 3D space, but only in the Y and Z axes</param>
        /// <returns>Returns the distance between two points in a 3D space, but only in the Y and Z axes.</returns>

        public static double CalculateDistanceBetweenTwoPoints(XYZ firstPoint, XYZ endPoint)
        {
            // Example: (0,3,4) and (9,0,0) give 5. X never contributes.
            var distance = Math.Sqrt(Math.Pow(Math.Abs(firstPoint.Y - endPoint.Y), 2) + Math.Pow(Math.Abs(firstPoint.Z - endPoint.Z), 2));

            return distance;


        }

        /// <summary>
        /// Adds a node for each edge end that has no existing node within 0.01, and a member with
        /// section 1 between the two end nodes. NodeDict keys must be exactly 1..Count, because new
        /// keys are Count + 1 and Add throws on a key that already exists.
        /// </summary>
        static public void AddNodesFromBody(Body2 body, ref Dictionary<int, Node> NodeDict, ref List<Member> MemberList)
        {
            var edges = (object[])body.GetEdges();
            {
                // Scale factor applied to every coordinate. 1.0 leaves them as returned.
                var length = 1.0;

                //Get all relevant nodes
                var iCount = 0;
                for (int i = 0; i < edges.Length; i++)
                {
                    var edge = (Edge)edges[i];


                    // Edges without a start vertex add neither nodes nor a member.
                    if (edge.IGetStartVertex() != null)
                    {
                        double[] vertexPoint = (double[])edge.IGetStartVertex().GetPoint();
                        // Coordinates are rounded to 5 decimals before matching, and stored nodes
                        // keep the rounded values.
                        var startCoordinate = new XYZ(Math.Round(vertexPoint[0] * length, 5), Math.Round(vertexPoint[1] * length, 5), Math.Round(vertexPoint[2] * length, 5));
                        // A result of 0 is taken to mean no node is within 0.01, so node ids must
                        // start at 1.
                        var startID = NodeUtil.GetExistingID(startCoordinate.X, startCoordinate.Y, startCoordinate.Z, NodeDict.Values.ToList(), 0.01);
                        iCount = NodeDict.Count;
                        //If there ain't a node here, add one
                        if (startID == 0)
                        {
                            iCount++;
                            startID = iCount;
                            NodeDict.Add(iCount, new Node(iCount, startCoordinate.X, startCoordinate.Y, startCoordinate.Z));
                        }

                        double[] endPoint = (double[])edge.IGetEndVertex().GetPoint();
                        var endCoordinate = new XYZ(Math.Round(endPoint[0] * length, 5), Math.Round(endPoint[1] * length, 5), Math.Round(endPoint[2] * length, 5));
                        var endID = NodeUtil.GetExistingID(endCoordinate.X, endCoordinate.Y, endCoordinate.Z, NodeDict.Values.ToList(), 0.01);
                        if (endID == 0)
                        {
                            iCount++;
                            endID = iCount;
                            NodeDict.Add(iCount, new Node(iCount, endCoordinate.X, endCoordinate.Y, endCoordinate.Z));
                        }

                        // Ids follow the list count. The Contains check relies on Member's own
                        // equality.
                        var newMemberA = new Member(MemberList.Count + 1, startID, endID, 1) { RotationAngle = 0 };
                        if (!MemberList.Contains(newMemberA))
                        {
                            MemberList.Add(newMemberA);

                        }
                    }

                }
            }
        }
        #endregion
    }
}
