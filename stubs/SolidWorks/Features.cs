// Stand-in for SolidWorks (not the real API): features, their custom properties and their specific objects/definitions.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public interface IFeature
    {
        string Name { get; }
        string GetTypeName2();
        CustomPropertyManager CustomPropertyManager { get; }
        object GetSpecificFeature2();
        object GetDefinition();
    }

    public class Feature : IFeature
    {
        private readonly ModelDoc2 _doc;
        private readonly string _typeName;
        private readonly Feature _owner;
        internal readonly List<Feature> SubFeatures = new List<Feature>();
        internal readonly List<Body2> Bodies = new List<Body2>();   // the bodies this feature made (GetFaces)
        internal object Specific;                                     // Sketch, RefPlane, BodyFolder or null
        internal object Definition;                                   // feature data or null

        internal Feature(ModelDoc2 doc, string name, string typeName, Feature owner)
        {
            _doc = doc;
            Name = name;
            _typeName = typeName;
            _owner = owner;
        }

        public string Name { get; }

        public string GetTypeName2() => _typeName;

        public CustomPropertyManager CustomPropertyManager { get; } = new CustomPropertyManager();

        public object GetSpecificFeature2() => Specific;

        public object GetDefinition() => Definition;

        /// <summary>The feature that owns this sub-feature; null for a top-level feature.</summary>
        public Feature GetOwnerFeature() => _owner;

        /// <summary>The next top-level feature (for a sub-feature: the one after its top-level owner).</summary>
        public object GetNextFeature() => IGetNextFeature();

        public Feature IGetNextFeature()
        {
            Feature top = this;
            while (top._owner != null) top = top._owner;
            return Next(_doc.Features, top);
        }

        public object GetFirstSubFeature() => IGetFirstSubFeature();

        public Feature IGetFirstSubFeature() => SubFeatures.FirstOrDefault();

        /// <summary>The next sub-feature of the same owner; null for a top-level feature.</summary>
        public object GetNextSubFeature() => IGetNextSubFeature();

        public Feature IGetNextSubFeature() => _owner == null ? null : Next(_owner.SubFeatures, this);

        /// <summary>Faces of the bodies this feature made; null if it made none.</summary>
        public object GetFaces() => Com.ArrayOf(Bodies.SelectMany(b => b.Faces));

        /// <summary>
        /// Selects nothing and always returns true; SolidWorks adds the feature to the selection
        /// and returns false on failure.
        /// </summary>
        public bool Select2(bool Append, int Mark) => true;

        internal IEnumerable<Feature> SelfAndDescendants() => new[] { this }.Concat(SubFeatures.SelectMany(f => f.SelfAndDescendants()));

        private static Feature Next(List<Feature> list, Feature f)
        {
            int i = list.IndexOf(f);
            return i >= 0 && i + 1 < list.Count ? list[i + 1] : null;
        }
    }

    /// <summary>Custom properties: name -> (value as typed, e.g. an expression, and its resolved value).</summary>
    public class CustomPropertyManager
    {
        internal readonly List<(string Name, string Value, string Resolved)> Properties = new List<(string, string, string)>();

        /// <summary>The property names in order; null if there are none (as the real API).</summary>
        public object GetNames() => Properties.Count == 0 ? null : Properties.Select(p => p.Name).ToArray();

        public int Get6(string FieldName, bool UseCached, out string ValOut, out string ResolvedValOut, out bool WasResolved, out bool LinkToProperty)
        {
            LinkToProperty = false;
            var p = Properties.FirstOrDefault(x => string.Equals(x.Name, FieldName, StringComparison.OrdinalIgnoreCase));
            if (p.Name == null)
            {
                ValOut = ResolvedValOut = "";
                WasResolved = false;
                return (int)swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent;
            }
            ValOut = p.Value;
            ResolvedValOut = p.Resolved;
            WasResolved = !UseCached;
            return (int)(UseCached ? swCustomInfoGetResult_e.swCustomInfoGetResult_CachedValue : swCustomInfoGetResult_e.swCustomInfoGetResult_ResolvedValue);
        }

        /// <summary>Names (string[]), types (int[], all swCustomInfoText = 30), values (string[]), resolved values (string[]), links (int[]); returns the count.</summary>
        public int GetAll3(ref object PropNames, ref object PropTypes, ref object PropValues, ref object Resolved, ref object PropLink)
        {
            PropNames = Properties.Select(p => p.Name).ToArray();
            PropTypes = Properties.Select(p => 30).ToArray();
            PropValues = Properties.Select(p => p.Value).ToArray();
            Resolved = Properties.Select(p => p.Resolved).ToArray();
            PropLink = Properties.Select(p => 0).ToArray();
            return Properties.Count;
        }
    }

    public interface IBodyFolder
    {
        object GetBodies();
        object GetFeature();
    }

    /// <summary>The specific object of a body folder feature (CutListFolder, SolidBodyFolder).</summary>
    public class BodyFolder : IBodyFolder
    {
        private readonly Feature _feature;
        private readonly List<Body2> _bodies;

        internal BodyFolder(Feature feature, List<Body2> bodies)
        {
            _feature = feature;
            _bodies = bodies;
        }

        public object GetBodies() => Com.ArrayOf(_bodies);

        public object GetFeature() => _feature;
    }

    public class RefPlane
    {
        private readonly double[] _origin, _normal;

        internal RefPlane(double[] origin, double[] normal)
        {
            _origin = origin;
            _normal = V.Unit(normal);
        }

        /// <summary>Origin at [0..2], unit normal at [3..5].</summary>
        public object GetRefPlaneParams() => _origin.Concat(_normal).ToArray();
    }

    public interface IStructuralMemberFeatureData
    {
        bool AccessSelections(object TopDoc, object Component);
        void ReleaseSelectionAccess();
        string WeldmentProfilePath { get; }
    }

    internal class StructuralMemberFeatureData : IStructuralMemberFeatureData
    {
        internal StructuralMemberFeatureData(string profilePath) { WeldmentProfilePath = profilePath; }

        private ModelDoc2 _accessedIn;

        /// <summary>Rolls the document back for this definition's selections until ReleaseSelectionAccess.</summary>
        public bool AccessSelections(object TopDoc, object Component)
        {
            // Only counts the access and ignores Component; SolidWorks rolls the model back until
            // ReleaseSelectionAccess.
            _accessedIn = TopDoc as ModelDoc2;
            if (_accessedIn != null) _accessedIn.SelectionAccesses++;
            return _accessedIn != null;
        }

        public void ReleaseSelectionAccess()
        {
            if (_accessedIn != null) _accessedIn.SelectionAccesses--;
            _accessedIn = null;
        }

        public string WeldmentProfilePath { get; }
    }

    /// <summary>A linear pattern; instance k = i1 + D1TotalInstances * i2 (0 is the seed) lies at i1 * step1 + i2 * step2.</summary>
    public class LinearPatternFeatureData
    {
        private readonly double[] _step1, _step2;
        private readonly List<Body2> _bodies;

        internal LinearPatternFeatureData(List<Body2> bodies, int d1, double[] step1, int d2, double[] step2)
        {
            _bodies = bodies;
            D1TotalInstances = d1;
            D2TotalInstances = d2;
            _step1 = step1;
            _step2 = step2;
        }

        public bool BodyPattern => _bodies.Count > 0;

        public int D1TotalInstances { get; }

        public int D2TotalInstances { get; }

        public object PatternBodyArray => Com.ArrayOf(_bodies);

        public MathTransform GetTransform(int Index)
        {
            if (Index < 0 || Index >= D1TotalInstances * D2TotalInstances) return null;
            double[] t = V.Add(V.Scale(_step1, Index % D1TotalInstances), V.Scale(_step2, Index / D1TotalInstances));
            return new MathTransform(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }, t);
        }
    }

    /// <summary>A circular pattern; instance k (0 is the seed) is turned by k * Spacing (radians) about the axis.</summary>
    public class CircularPatternFeatureData
    {
        private readonly double[] _origin, _direction;
        private readonly List<Body2> _bodies;

        internal CircularPatternFeatureData(List<Body2> bodies, double[] origin, double[] direction, int instances, double spacing, int instances2, double spacing2)
        {
            _bodies = bodies;
            _origin = origin;
            _direction = direction;
            TotalInstances = instances;
            Spacing = spacing;
            TotalInstances2 = instances2;
            Spacing2 = spacing2;
        }

        public bool BodyPattern => _bodies.Count > 0;

        public int TotalInstances { get; }

        public double Spacing { get; }

        public int TotalInstances2 { get; }

        public double Spacing2 { get; }

        public object PatternBodyArray => Com.ArrayOf(_bodies);

        public MathTransform GetTransform(int Index) =>
            Index < 0 || Index >= TotalInstances ? null : MathTransform.Rotation(_origin, _direction, Index * Spacing);
    }

    /// <summary>Definition of a sketch block; the stand-in's models have none.</summary>
    public class SketchBlockDefinition
    {
        private SketchBlockDefinition() { }
    }
}
