// Stand-in for SolidWorks (not the real API): bodies, faces, loops, edges, curves and vertices, in metres.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public interface IBody2
    {
        string Name { get; }
        object GetFaces();
        object GetEdges();
        object GetBodyBox();
        object GetMassProperties(double Density);
        object GetFeatures();
        string GetMaterialIdName2();
    }

    public class Body2 : IBody2
    {
        internal readonly List<Face2> Faces = new List<Face2>();
        internal readonly List<Edge> Edges = new List<Edge>();           // distinct edges of the faces, first seen first
        internal readonly List<Feature> Features = new List<Feature>();  // the features that made the body
        internal double[] BoxMin, BoxMax;                                // set when the body is a box
        private readonly string _material;                               // "database|name" or "database|name|id"
        private readonly Dictionary<string, Vertex> _vertices = new Dictionary<string, Vertex>();
        private readonly Dictionary<string, Edge> _edgeByKey = new Dictionary<string, Edge>();

        internal Body2(string name, string material)
        {
            Name = name;
            _material = material;
        }

        public string Name { get; }

        public object GetFaces() => Com.ArrayOf(Faces);

        public object GetEdges() => Com.ArrayOf(Edges);

        public object GetFeatures() => Com.ArrayOf(Features);

        /// <summary>"database|material name|id" (id from the materials database, 0 if it is not there); "" without material.</summary>
        public string GetMaterialIdName2()
        {
            if (string.IsNullOrEmpty(_material)) return "";
            string[] parts = _material.Split('|');
            return parts.Length >= 3 ? _material : _material + "|" + MaterialDatabase.IdOf(parts.Length > 1 ? parts[1] : parts[0]);
        }

        /// <summary>[xmin, ymin, zmin, xmax, ymax, zmax].</summary>
        public object GetBodyBox()
        {
            if (BoxMin != null) return BoxMin.Concat(BoxMax).ToArray();
            var pts = Edges.SelectMany(e => e.Samples()).ToList();
            if (pts.Count == 0) return null;
            return Enumerable.Range(0, 3).Select(i => pts.Min(p => p[i]))
                .Concat(Enumerable.Range(0, 3).Select(i => pts.Max(p => p[i]))).ToArray();
        }

        /// <summary>
        /// [centroid x, y, z, volume, surface area, mass]. Exact for a box; for a body given by faces the centroid
        /// is the mean of its vertices and volume/area are those of its bounding box.
        /// </summary>
        public object GetMassProperties(double Density)
        {
            var box = (double[])GetBodyBox();
            if (box == null) return null;
            double dx = box[3] - box[0], dy = box[4] - box[1], dz = box[5] - box[2];
            double[] c = { (box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2 };
            if (BoxMin == null && _vertices.Count > 0)
                c = Enumerable.Range(0, 3).Select(i => _vertices.Values.Average(v => v.P[i])).ToArray();
            double volume = dx * dy * dz;
            return new[] { c[0], c[1], c[2], volume, 2 * (dx * dy + dy * dz + dz * dx), volume * Density };
        }

        internal Vertex VertexAt(double[] p)
        {
            string key = V.Key(p);
            if (!_vertices.TryGetValue(key, out Vertex v)) _vertices[key] = v = new Vertex(p);
            return v;
        }

        /// <summary>The body's edge with these ends/curve, made once and shared by the faces that use it.</summary>
        internal Edge EdgeFor(Curve curve, double[] start, double[] end)
        {
            string curveKey = curve.IsLine() ? "L" : "A" + V.Key(curve.Center) + V.Key(curve.Axis) + V.Key(new[] { curve.Radius, 0, 0 });
            string key = curveKey + (start == null ? "" : V.Key(start) + V.Key(end));
            // The same edge walked the other way (a line backwards, an arc about the opposite axis)
            string reverse = curve.IsLine() ? curveKey + V.Key(end) + V.Key(start)
                : "A" + V.Key(curve.Center) + V.Key(V.Scale(curve.Axis, -1)) + V.Key(new[] { curve.Radius, 0, 0 }) + (start == null ? "" : V.Key(end) + V.Key(start));
            if (_edgeByKey.TryGetValue(key, out Edge e) || _edgeByKey.TryGetValue(reverse, out e)) return e;
            e = new Edge(curve, start == null ? null : VertexAt(start), end == null ? null : VertexAt(end));
            _edgeByKey[key] = e;
            Edges.Add(e);
            return e;
        }
    }

    public class Face2
    {
        internal readonly List<Loop2> Loops = new List<Loop2>();

        public object GetLoops() => Com.ArrayOf(Loops);

        /// <summary>The edges of all its loops, outer loop first.</summary>
        public object GetEdges() => Com.ArrayOf(Loops.SelectMany(l => l.Edges).Distinct());
    }

    public class Loop2
    {
        internal readonly List<Edge> Edges = new List<Edge>();
        private readonly bool _outer;

        internal Loop2(bool outer) { _outer = outer; }

        public bool IsOuter() => _outer;

        public object GetEdges() => Com.ArrayOf(Edges);
    }

    public interface IEdge
    {
        Curve IGetCurve();
        object GetStartVertex();
        object GetEndVertex();
    }

    public class Edge : IEdge
    {
        private readonly Curve _curve;
        private readonly Vertex _start, _end;

        internal Edge(Curve curve, Vertex start, Vertex end)
        {
            _curve = curve;
            _start = start;
            _end = end;
        }

        public Curve IGetCurve() => _curve;

        /// <summary>Null for a closed circle, which has no vertices.</summary>
        public object GetStartVertex() => _start;

        public object GetEndVertex() => _end;

        public Vertex IGetStartVertex() => _start;

        public Vertex IGetEndVertex() => _end;

        /// <summary>Points along the edge (its ends for a line, 33 points for an arc), for bounding boxes.</summary>
        internal IEnumerable<double[]> Samples()
        {
            if (_curve.IsLine()) return new[] { _start.P, _end.P };
            double[] u = _start != null ? V.Unit(V.Sub(_start.P, _curve.Center)) : V.Unit(V.AnyPerpendicular(_curve.Axis));
            double[] v = V.Cross(_curve.Axis, u);
            double sweep = 2 * Math.PI;
            if (_start != null && V.Key(_start.P) != V.Key(_end.P))
            {
                double[] d = V.Sub(_end.P, _curve.Center);
                sweep = Math.Atan2(V.Dot(d, v), V.Dot(d, u));
                if (sweep <= 0) sweep += 2 * Math.PI;
            }
            return Enumerable.Range(0, 33).Select(i => i * sweep / 32)
                .Select(a => V.Add(_curve.Center, V.Add(V.Scale(u, _curve.Radius * Math.Cos(a)), V.Scale(v, _curve.Radius * Math.Sin(a))))).ToList();
        }
    }

    public class Curve
    {
        internal readonly double[] Center, Axis;   // null for a line
        internal readonly double Radius;

        internal Curve() { }

        internal Curve(double[] center, double[] axis, double radius)
        {
            Center = center;
            Axis = V.Unit(axis);
            Radius = radius;
        }

        public bool IsLine() => Center == null;

        /// <summary>Centre xyz, axis xyz, radius for a circle or arc; DBNull.Value for any other curve.</summary>
        public object CircleParams => IsLine() ? (object)DBNull.Value : Center.Concat(Axis).Concat(new[] { Radius }).ToArray();
    }

    public interface IVertex
    {
        object GetPoint();
    }

    public class Vertex : IVertex
    {
        internal readonly double[] P;

        internal Vertex(double[] p) { P = new[] { p[0], p[1], p[2] }; }

        public object GetPoint() => (double[])P.Clone();
    }

    internal static class Com
    {
        /// <summary>A list as the real API answers it: an object[] of the items, or null when there are none.</summary>
        internal static object ArrayOf<T>(IEnumerable<T> items)
        {
            object[] array = items.Cast<object>().ToArray();
            return array.Length == 0 ? null : array;
        }
    }

    /// <summary>Small vector helpers for the stand-in.</summary>
    internal static class V
    {
        internal static double[] Add(double[] a, double[] b) => new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] };

        internal static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };

        internal static double[] Scale(double[] a, double s) => new[] { a[0] * s, a[1] * s, a[2] * s };

        internal static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        internal static double[] Cross(double[] a, double[] b) => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

        internal static double Length(double[] a) => Math.Sqrt(Dot(a, a));

        internal static double[] Unit(double[] a)
        {
            double l = Length(a);
            if (l == 0) throw new FormatException("zero-length direction vector");
            return Scale(a, 1 / l);
        }

        internal static double[] AnyPerpendicular(double[] n) => Math.Abs(n[0]) < 0.9 ? Cross(n, new double[] { 1, 0, 0 }) : Cross(n, new double[] { 0, 1, 0 });

        /// <summary>A key equal for points that agree to 1e-9 m.</summary>
        internal static string Key(double[] p) =>
            string.Join(",", p.Select(x => (Math.Round(x, 9) + 0.0).ToString("R", System.Globalization.CultureInfo.InvariantCulture))) + ";";
    }
}
