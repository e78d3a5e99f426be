// Stand-in for SolidWorks (not the real API): loads a JSON model file into an in-memory part document.
//
// The JSON model format (one part; every distance in metres, as the real API answers):
// {
//   "units": "millimeters",                  // document length unit: meters | centimeters | millimeters | inches | feet (default meters)
//   "material": "SOLIDWORKS Materials|AISI 1020",   // optional part material, for bodies without their own ("database|name")
//   "bodies": [                              // solid bodies, in part order (PartDoc.GetBodies2)
//     { "name": "Plate1", "material": "SOLIDWORKS Materials|ASTM A36 Steel",
//       "box": { "min": [x, y, z], "max": [x, y, z] } },        // a box: 6 faces in the order ymax, ymin, zmax, zmin, xmax, xmin
//                                                                // (one outer loop of 4 lines each), 12 edges, 8 vertices
//     { "name": "Body2", "faces": [                             // or the faces themselves
//         { "loops": [                                          // the first loop is outer unless "outer" says otherwise
//             { "outer": true, "points": [[x, y, z], ...] },    // a closed polygon of line edges
//             { "outer": false, "edges": [
//                 { "line": [[x, y, z], [x, y, z]] },
//                 { "arc": { "center": [..], "axis": [..], "start": [..], "end": [..] } },  // counter-clockwise about axis, start to end
//                 { "arc": { "center": [..], "axis": [..], "radius": r } } ] } ] } ] }   // a closed circle (no vertices)
//   ],                                                          // a body's edges are the distinct edges of its faces
//   "features": [                            // top-level features in tree order
//     { "name": "Top Plane", "type": "RefPlane",                // "type" is what GetTypeName2 answers
//       "plane": { "origin": [0, 0, 0], "normal": [0, 1, 0] } },                 // specific feature: RefPlane
//     { "name": "3DSketch1", "type": "3DProfileFeature",
//       "sketch": {                                                              // specific feature: Sketch (sketch coordinates)
//         "placement": { "origin": [..], "xAxis": [..], "yAxis": [..] },        // sketch -> model; identity if left out
//         "lines": [ [[x, y, z], [x, y, z]], ... ],
//         "arcs": [ { "center": [..], "start": [..], "end": [..], "direction": 1 } ],   // 1 counter-clockwise, -1 clockwise
//         "points": [ [x, y, z], ... ] } },                                       // lone sketch points
//     { "name": "Structural Member1", "type": "WeldMemberFeat",
//       "profile": "C:\\...\\weldment profiles\\ansi inch\\w section\\W8x31.sldlfp",  // definition: IStructuralMemberFeatureData
//       "bodies": ["Member1"] },                                // bodies the feature made: Feature.GetFaces, Body2.GetFeatures
//     { "name": "W8x31<1>", "type": "CutListFolder",
//       "folder": ["Member1"],                                   // specific feature: BodyFolder holding these bodies
//       "properties": { "Description": "W8x31",                  // custom properties in order: a value, or value + resolved value
//                       "LENGTH": { "value": "\"LENGTH@@@W8x31<1>@Part1.SLDPRT\"", "resolved": "6" } } },
//     { "name": "LPattern1", "type": "LPattern",                // definition: LinearPatternFeatureData
//       "linearPattern": { "bodies": [..], "d1": { "instances": 3, "step": [..] }, "d2": { "instances": 1, "step": [..] } } },
//     { "name": "CirPattern1", "type": "CirPattern",            // definition: CircularPatternFeatureData (spacing in radians)
//       "circularPattern": { "bodies": [..], "axis": { "origin": [..], "direction": [..] }, "instances": 4, "spacing": 1.5708,
//                            "instances2": 1, "spacing2": 0 } },
//     { ..., "subFeatures": [ features ] }                      // any feature may own sub-features
//   ]
// }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SolidWorks.Interop.sldworks
{
    internal static class ModelLoader
    {
        /// <summary>
        /// Only these five length unit names are accepted, and any other name throws. SolidWorks
        /// itself also offers units such as microns, mils and feet-and-inches as a document length
        /// unit.
        /// </summary>
        private static readonly Dictionary<string, UserUnit> Units = new Dictionary<string, UserUnit>
        {
            ["meters"] = new UserUnit("meters", "m", true),
            ["centimeters"] = new UserUnit("centimeters", "cm", true),
            ["millimeters"] = new UserUnit("millimeters", "mm", true),
            ["inches"] = new UserUnit("inches", "in", false),
            ["feet"] = new UserUnit("feet", "ft", false),
        };

        internal static PartDoc Load(string path)
        {
            JObject root = JObject.Parse(File.ReadAllText(path));
            string units = ((string)root["units"] ?? "meters").ToLowerInvariant();
            if (!Units.TryGetValue(units, out UserUnit unit)) throw new FormatException("unknown units '" + units + "'");
            var doc = new PartDoc(path, unit);

            var bodies = new Dictionary<string, Body2>();
            foreach (JObject b in Items(root, "bodies"))
            {
                Body2 body = ReadBody(b, (string)root["material"]);
                if (bodies.ContainsKey(body.Name)) throw new FormatException("two bodies are named '" + body.Name + "'");
                bodies[body.Name] = body;
                doc.Bodies.Add(body);
            }
            foreach (JObject f in Items(root, "features"))
                doc.Features.Add(ReadFeature(f, null, doc, bodies));
            return doc;
        }

        private static Body2 ReadBody(JObject j, string partMaterial)
        {
            var body = new Body2(Text(j, "name"), (string)j["material"] ?? partMaterial);
            if (j["box"] is JObject box)
            {
                double[] lo = Point(box["min"], body.Name + " box min"), hi = Point(box["max"], body.Name + " box max");
                body.BoxMin = lo;
                body.BoxMax = hi;
                double[] P(int x, int y, int z) => new[] { x == 0 ? lo[0] : hi[0], y == 0 ? lo[1] : hi[1], z == 0 ? lo[2] : hi[2] };
                var faces = new[]
                {
                    new[] { P(0, 1, 0), P(0, 1, 1), P(1, 1, 1), P(1, 1, 0) },   // ymax (top when Y is up)
                    new[] { P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1) },   // ymin
                    new[] { P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1) },   // zmax
                    new[] { P(0, 0, 0), P(0, 1, 0), P(1, 1, 0), P(1, 0, 0) },   // zmin
                    new[] { P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1) },   // xmax
                    new[] { P(0, 0, 0), P(0, 0, 1), P(0, 1, 1), P(0, 1, 0) },   // xmin
                };
                foreach (double[][] polygon in faces)
                {
                    var face = new Face2();
                    face.Loops.Add(PolygonLoop(body, polygon, true));
                    body.Faces.Add(face);
                }
                return body;
            }

            foreach (JObject f in Items(j, "faces"))
            {
                var face = new Face2();
                int n = 0;
                foreach (JObject l in Items(f, "loops"))
                {
                    bool outer = (bool?)l["outer"] ?? n++ == 0;
                    if (l["points"] != null)
                    {
                        face.Loops.Add(PolygonLoop(body, Items(l, "points").Select(p => Point(p, body.Name + " loop point")).ToArray(), outer));
                        continue;
                    }
                    var loop = new Loop2(outer);
                    foreach (JObject e in Items(l, "edges")) loop.Edges.Add(ReadEdge(body, e));
                    face.Loops.Add(loop);
                }
                body.Faces.Add(face);
            }
            return body;
        }

        private static Loop2 PolygonLoop(Body2 body, double[][] points, bool outer)
        {
            var loop = new Loop2(outer);
            for (int i = 0; i < points.Length; i++)
                loop.Edges.Add(body.EdgeFor(new Curve(), points[i], points[(i + 1) % points.Length]));
            return loop;
        }

        private static Edge ReadEdge(Body2 body, JObject e)
        {
            string what = body.Name + " edge";
            if (e["line"] is JArray line && line.Count == 2)
                return body.EdgeFor(new Curve(), Point(line[0], what), Point(line[1], what));
            if (!(e["arc"] is JObject arc)) throw new FormatException(what + ": expected \"line\": [p, q] or \"arc\": {...}");
            double[] c = Point(arc["center"], what + " center"), axis = Point(arc["axis"], what + " axis");
            if (arc["start"] == null)
                return body.EdgeFor(new Curve(c, axis, (double)arc["radius"]), null, null);
            double[] s = Point(arc["start"], what + " start"), t = Point(arc["end"], what + " end");
            double r = V.Length(V.Sub(s, c));
            if (Math.Abs(V.Length(V.Sub(t, c)) - r) > 1e-6) throw new FormatException(what + ": start and end are not on one circle");
            return body.EdgeFor(new Curve(c, axis, r), s, t);
        }

        private static Feature ReadFeature(JObject j, Feature owner, ModelDoc2 doc, Dictionary<string, Body2> bodies)
        {
            var f = new Feature(doc, Text(j, "name"), Text(j, "type"), owner);
            List<Body2> Bodies(JToken names) => (names as JArray ?? new JArray()).Select(n =>
                bodies.TryGetValue((string)n, out Body2 b) ? b : throw new FormatException("feature '" + f.Name + "' names an unknown body '" + n + "'")).ToList();

            foreach (Body2 b in Bodies(j["bodies"]))
            {
                f.Bodies.Add(b);
                b.Features.Add(f);
            }
            if (j["plane"] is JObject plane)
                f.Specific = new RefPlane(Point(plane["origin"], f.Name + " origin", new double[3]), Point(plane["normal"], f.Name + " normal"));
            if (j["sketch"] is JObject sketch)
                f.Specific = ReadSketch(sketch, f.Name);
            if (j["folder"] != null)
                f.Specific = new BodyFolder(f, Bodies(j["folder"]));
            if (j["profile"] != null)
                f.Definition = new StructuralMemberFeatureData((string)j["profile"]);
            if (j["linearPattern"] is JObject lp)
            {
                JToken d1 = lp["d1"], d2 = lp["d2"];
                f.Definition = new LinearPatternFeatureData(Bodies(lp["bodies"]),
                    (int?)d1?["instances"] ?? 1, Point(d1?["step"], f.Name + " d1 step", new double[3]),
                    (int?)d2?["instances"] ?? 1, Point(d2?["step"], f.Name + " d2 step", new double[3]));
            }
            if (j["circularPattern"] is JObject cp)
            {
                JToken axis = cp["axis"] ?? throw new FormatException(f.Name + ": circularPattern needs an axis");
                f.Definition = new CircularPatternFeatureData(Bodies(cp["bodies"]),
                    Point(axis["origin"], f.Name + " axis origin", new double[3]), Point(axis["direction"], f.Name + " axis direction"),
                    (int?)cp["instances"] ?? 1, (double?)cp["spacing"] ?? 0, (int?)cp["instances2"] ?? 1, (double?)cp["spacing2"] ?? 0);
            }
            if (j["properties"] is JObject props)
            {
                foreach (JProperty p in props.Properties())
                {
                    string value = p.Value is JObject v ? (string)v["value"] : (string)p.Value;
                    string resolved = p.Value is JObject r ? (string)r["resolved"] ?? value : value;
                    f.CustomPropertyManager.Properties.Add((p.Name, value, resolved));
                }
            }
            foreach (JObject sub in Items(j, "subFeatures"))
                f.SubFeatures.Add(ReadFeature(sub, f, doc, bodies));
            return f;
        }

        private static Sketch ReadSketch(JObject j, string name)
        {
            MathTransform placement = MathTransform.Identity;
            if (j["placement"] is JObject p)
                placement = MathTransform.FromFrame(
                    Point(p["origin"], name + " placement origin", new double[3]),
                    Point(p["xAxis"], name + " placement xAxis", new double[] { 1, 0, 0 }),
                    Point(p["yAxis"], name + " placement yAxis", new double[] { 0, 1, 0 }));
            var sketch = new Sketch(placement);
            var points = new Dictionary<string, SketchPoint>();
            SketchPoint At(JToken t)
            {
                double[] xyz = Point(t, name + " point");
                string key = V.Key(xyz);
                if (!points.TryGetValue(key, out SketchPoint sp))
                {
                    points[key] = sp = new SketchPoint(xyz);
                    sketch.Points.Add(sp);
                }
                return sp;
            }

            foreach (JToken l in Items(j, "lines"))
            {
                if (!(l is JArray ends) || ends.Count != 2) throw new FormatException(name + ": a line is [[x, y, z], [x, y, z]]");
                sketch.Segments.Add(new SketchLine(sketch, At(ends[0]), At(ends[1])));
            }
            foreach (JObject a in Items(j, "arcs"))
            {
                SketchPoint c = At(a["center"]), s = At(a["start"]), e = At(a["end"]);
                if (Math.Abs(V.Length(V.Sub(s.Xyz, c.Xyz)) - V.Length(V.Sub(e.Xyz, c.Xyz))) > 1e-6)
                    throw new FormatException(name + ": an arc's start and end are not on one circle");
                sketch.Segments.Add(new SketchArc(sketch, c, s, e, (int?)a["direction"] ?? 1));
            }
            foreach (JToken pt in Items(j, "points")) At(pt);
            return sketch;
        }

        private static IEnumerable<JToken> Items(JToken o, string key) => o[key] as JArray ?? Enumerable.Empty<JToken>();

        private static string Text(JObject o, string key) =>
            (string)o[key] ?? throw new FormatException("missing \"" + key + "\" in " + o.ToString(Newtonsoft.Json.Formatting.None));

        /// <summary>The [x, y, z] at t; fallback when t is absent and a fallback is given.</summary>
        private static double[] Point(JToken t, string what, double[] fallback = null)
        {
            if (t == null && fallback != null) return fallback;
            if (!(t is JArray a) || a.Count != 3) throw new FormatException(what + ": expected [x, y, z]");
            return a.Select(x => (double)x).ToArray();
        }
    }
}
