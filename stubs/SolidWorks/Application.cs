// Stand-in for SolidWorks (not the real API): the host application, its messages and its math utility.
using System;
using System.Collections.Generic;
using System.IO;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        object ActiveDoc { get; }
        ModelDoc2 OpenDoc6(string FileName, int Type, int Options, string Configuration, ref int Errors, ref int Warnings);
        object GetMathUtility();
        int SendMsgToUser2(string Message, int Icon, int Buttons);
        string GetExecutablePath();
    }

    /// <summary>The host: opens JSON model files (see ModelLoader) as in-memory part documents.</summary>
    public class SldWorks : ISldWorks
    {
        private readonly MathUtility _mathUtility = new MathUtility();

        /// <summary>Every message sent with SendMsgToUser2, oldest first.</summary>
        public List<string> Messages { get; } = new List<string>();

        public string LastMessage => Messages.Count == 0 ? null : Messages[Messages.Count - 1];

        public object ActiveDoc { get; private set; }

        public ModelDoc2 OpenDoc6(string FileName, int Type, int Options, string Configuration, ref int Errors, ref int Warnings)
        {
            Errors = 0;
            Warnings = 0;
            if (string.IsNullOrEmpty(FileName) || !File.Exists(FileName))
            {
                Errors = (int)swFileLoadError_e.swFileNotFoundError;
                return null;
            }
            try
            {
                PartDoc doc = ModelLoader.Load(FileName);
                ActiveDoc = doc;
                return doc;
            }
            catch (Exception e) when (e is FormatException || e is Newtonsoft.Json.JsonException || e is InvalidCastException || e is ArgumentException)
            {
                Console.Error.WriteLine("SolidWorks stand-in: cannot open " + FileName + ": " + e.Message);
                Errors = (int)swFileLoadError_e.swGenericError;
                return null;
            }
        }

        public object GetMathUtility() => _mathUtility;

        /// <summary>Keeps and prints the message; answers as if the user pressed the first button (OK for swMbOk).</summary>
        public int SendMsgToUser2(string Message, int Icon, int Buttons)
        {
            Messages.Add(Message);
            Console.WriteLine("SolidWorks message: " + Message);
            switch (Buttons) // swMessageBoxBtn_e
            {
                case 1: return (int)swMessageBoxResult_e.swMbHitAbort;
                case 4: return (int)swMessageBoxResult_e.swMbHitRetry;
                case 5: case 6: return (int)swMessageBoxResult_e.swMbHitYes;
                default: return (int)swMessageBoxResult_e.swMbHitOk;
            }
        }

        /// <summary>The stand-in's install folder: where SolidWorks.Interop.dll and lang\english\sldmaterials are (no trailing separator).</summary>
        public string GetExecutablePath()
        {
            var assembly = typeof(SldWorks).Assembly;
            string folder = Path.GetDirectoryName(assembly.Location);
            // A shadow-copying runner loads the assembly from elsewhere: then the folder it was copied from
            return Directory.Exists(Path.Combine(folder, "lang")) ? folder : Path.GetDirectoryName(new Uri(assembly.EscapedCodeBase).LocalPath);
        }
    }

    public interface IMathUtility
    {
        object CreatePoint(object ArrayData);
    }

    public class MathUtility : IMathUtility
    {
        public object CreatePoint(object ArrayData) => new MathPoint((double[])ArrayData);
    }

    public interface IMathPoint
    {
        object ArrayData { get; set; }
        object MultiplyTransform(object TransformObjIn);
    }

    public class MathPoint : IMathPoint
    {
        private double[] _p;

        internal MathPoint(double[] p) { _p = new[] { p[0], p[1], p[2] }; }

        public object ArrayData
        {
            get => (double[])_p.Clone();
            set { var p = (double[])value; _p = new[] { p[0], p[1], p[2] }; }
        }

        public object MultiplyTransform(object TransformObjIn) => new MathPoint(((MathTransform)TransformObjIn).Apply(_p));
    }

    public interface IMathTransform
    {
        object ArrayData { get; }
        object Inverse();
        object Multiply(object TransformObjIn);
    }

    /// <summary>
    /// p' = Scale * (p x R) + T with row vectors: the rows of R are the images of the x, y and z axes.
    /// ArrayData: R (9, row by row), T (3), Scale, 3 unused.
    /// </summary>
    public class MathTransform : IMathTransform
    {
        private readonly double[] _r;
        private readonly double[] _t;
        private readonly double _scale;

        internal MathTransform(double[] r, double[] t, double scale = 1.0)
        {
            _r = (double[])r.Clone();
            _t = (double[])t.Clone();
            _scale = scale;
        }

        internal static MathTransform Identity => new MathTransform(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }, new double[3]);

        /// <summary>The placement of a frame: local (x, y, z) -> origin + x*xAxis + y*yAxis + z*(xAxis x yAxis).</summary>
        internal static MathTransform FromFrame(double[] origin, double[] xAxis, double[] yAxis)
        {
            double[] x = V.Unit(xAxis), z = V.Unit(V.Cross(xAxis, yAxis)), y = V.Cross(z, x);
            return new MathTransform(new[] { x[0], x[1], x[2], y[0], y[1], y[2], z[0], z[1], z[2] }, origin);
        }

        /// <summary>Rotation by angle (radians, right hand) about the axis through origin along direction.</summary>
        internal static MathTransform Rotation(double[] origin, double[] direction, double angle)
        {
            double[] n = V.Unit(direction);
            double c = Math.Cos(angle), s = Math.Sin(angle), k = 1 - c;
            // Row i = image of axis i (Rodrigues' formula, transposed for row vectors)
            var r = new double[9];
            for (int i = 0; i < 3; i++)
            {
                double[] e = new double[3];
                e[i] = 1;
                double[] img = V.Add(V.Add(V.Scale(e, c), V.Scale(V.Cross(n, e), s)), V.Scale(n, k * V.Dot(n, e)));
                Array.Copy(img, 0, r, 3 * i, 3);
            }
            var rot = new MathTransform(r, new double[3]);
            return new MathTransform(r, V.Sub(origin, rot.Apply(origin)));
        }

        internal double[] Apply(double[] p)
        {
            var q = new double[3];
            for (int j = 0; j < 3; j++)
                q[j] = _scale * (p[0] * _r[j] + p[1] * _r[3 + j] + p[2] * _r[6 + j]) + _t[j];
            return q;
        }

        public object ArrayData
        {
            get
            {
                var a = new double[16];
                Array.Copy(_r, a, 9);
                Array.Copy(_t, 0, a, 9, 3);
                a[12] = _scale;
                return a;
            }
        }

        public object Inverse()
        {
            double[] m = _r;
            double det = m[0] * (m[4] * m[8] - m[5] * m[7]) - m[1] * (m[3] * m[8] - m[5] * m[6]) + m[2] * (m[3] * m[7] - m[4] * m[6]);
            var inv = new[]
            {
                (m[4] * m[8] - m[5] * m[7]) / det, (m[2] * m[7] - m[1] * m[8]) / det, (m[1] * m[5] - m[2] * m[4]) / det,
                (m[5] * m[6] - m[3] * m[8]) / det, (m[0] * m[8] - m[2] * m[6]) / det, (m[2] * m[3] - m[0] * m[5]) / det,
                (m[3] * m[7] - m[4] * m[6]) / det, (m[1] * m[6] - m[0] * m[7]) / det, (m[0] * m[4] - m[1] * m[3]) / det,
            };
            var rotInv = new MathTransform(inv, new double[3]);
            return new MathTransform(inv, V.Scale(rotInv.Apply(_t), -1 / _scale), 1 / _scale);
        }

        /// <summary>This transform followed by TransformObjIn (a MathTransform); anything else gives null.</summary>
        public object Multiply(object TransformObjIn)
        {
            if (!(TransformObjIn is MathTransform b)) return null;
            var r = new double[9];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[3 * i + j] = _r[3 * i] * b._r[j] + _r[3 * i + 1] * b._r[3 + j] + _r[3 * i + 2] * b._r[6 + j];
            return new MathTransform(r, b.Apply(_t), _scale * b._scale);
        }
    }
}

namespace SolidWorks.Interop.sldworks
{
    /// <summary>The materials database in the install folder (lang\english\sldmaterials\solidworks materials.sldmat).</summary>
    internal static class MaterialDatabase
    {
        private static readonly Lazy<Dictionary<string, string>> Ids = new Lazy<Dictionary<string, string>>(() =>
        {
            var ids = new Dictionary<string, string>();
            string file = Path.Combine(new SldWorks().GetExecutablePath(), "lang", "english", "sldmaterials", "solidworks materials.sldmat");
            if (!File.Exists(file)) return ids;
            var xml = new System.Xml.XmlDocument();
            xml.Load(file);
            foreach (System.Xml.XmlElement m in xml.GetElementsByTagName("material"))
                ids[m.GetAttribute("name")] = m.GetAttribute("matid");
            return ids;
        });

        /// <summary>The material's id in the database, "0" if it is not there.</summary>
        internal static string IdOf(string materialName) => Ids.Value.TryGetValue(materialName, out string id) && id != "" ? id : "0";
    }
}
