// Stand-in for SolidWorks (not the real API): sketches and their segments and points, in sketch coordinates (metres).
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public class Sketch
    {
        internal readonly List<SketchSegment> Segments = new List<SketchSegment>();
        internal readonly List<SketchPoint> Points = new List<SketchPoint>();   // distinct, in order of first use

        internal Sketch(MathTransform sketchToModel)
        {
            ModelToSketchTransform = (MathTransform)sketchToModel.Inverse();
        }

        /// <summary>Maps model coordinates to sketch coordinates; its Inverse() places the sketch in the model.</summary>
        public MathTransform ModelToSketchTransform { get; }

        public object GetSketchSegments() => Com.ArrayOf(Segments);

        /// <summary>Every point of the sketch: segment ends, arc centres and lone points.</summary>
        public object GetSketchPoints2() => Com.ArrayOf(Points);

        public int GetLineCount2(short CrosshatchFilter) => Segments.OfType<SketchLine>().Count();

        /// <summary>12 doubles per line: color, line style (swLineStyles_e), type, width, layer, layer override (all 0 here), start xyz, end xyz.</summary>
        public object GetLines2(short CrosshatchFilter) => Segments.OfType<SketchLine>()
            .SelectMany(l => new double[6].Concat(l.Start.Xyz).Concat(l.End.Xyz)).ToArray();

        public int GetArcCount() => Segments.OfType<SketchArc>().Count();

        /// <summary>16 doubles per arc: 6 header values (0 here), start xyz, end xyz, centre xyz, direction (1 counter-clockwise, -1 clockwise).</summary>
        public object GetArcs2() => Segments.OfType<SketchArc>()
            .SelectMany(a => new double[6].Concat(a.Start.Xyz).Concat(a.End.Xyz).Concat(a.Center.Xyz).Concat(new double[] { a.Direction })).ToArray();
    }

    public class SketchPoint
    {
        internal SketchPoint(double[] p)
        {
            X = p[0];
            Y = p[1];
            Z = p[2];
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        internal double[] Xyz => new[] { X, Y, Z };
    }

    public abstract class SketchSegment
    {
        private readonly Sketch _sketch;

        internal SketchSegment(Sketch sketch) { _sketch = sketch; }

        public Sketch GetSketch() => _sketch;
    }

    public class SketchLine : SketchSegment
    {
        internal readonly SketchPoint Start, End;

        internal SketchLine(Sketch sketch, SketchPoint start, SketchPoint end) : base(sketch)
        {
            Start = start;
            End = end;
        }

        public object GetStartPoint2() => Start;

        public object GetEndPoint2() => End;
    }

    public class SketchArc : SketchSegment
    {
        internal readonly SketchPoint Center, Start, End;
        internal readonly int Direction;

        internal SketchArc(Sketch sketch, SketchPoint center, SketchPoint start, SketchPoint end, int direction) : base(sketch)
        {
            Center = center;
            Start = start;
            End = end;
            Direction = direction;
        }

        /// <summary>The centre, x y z in sketch coordinates.</summary>
        public object GetCenterPoint() => Center.Xyz;

        public double GetRadius() => V.Length(V.Sub(Start.Xyz, Center.Xyz));
    }
}
