// Stand-in for SolidWorks (not the real API): documents and their managers, over the in-memory model that ModelLoader builds.
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public interface IModelDoc2
    {
        object FirstFeature();
        FeatureManager FeatureManager { get; }
        object GetUserUnit(int UnitType);
        int GetType();
    }

    public abstract class ModelDoc2 : IModelDoc2
    {
        internal readonly List<Feature> Features = new List<Feature>();   // top level, in tree order
        internal readonly string PathName;
        private readonly UserUnit _lengthUnit;
        private readonly ModelView _view = new ModelView();

        internal ModelDoc2(string pathName, UserUnit lengthUnit)
        {
            PathName = pathName;
            _lengthUnit = lengthUnit;
            FeatureManager = new FeatureManager(this);
        }

        /// <summary>The document type (swDocumentTypes_e), as the real API answers; hides object.GetType.</summary>
        public new abstract int GetType();

        public object FirstFeature() => Features.FirstOrDefault();

        public int GetFeatureCount() => Features.Count;

        public FeatureManager FeatureManager { get; }

        public ConfigurationManager ConfigurationManager { get; } = new ConfigurationManager();

        public object SelectionManager { get; } = new SelectionMgr();

        public SketchManager SketchManager { get; } = new SketchManager();

        public ModelDocExtension Extension { get; } = new ModelDocExtension();

        /// <summary>The view of the document: the standard Front view (identity orientation).</summary>
        public object ActiveView => _view;

        /// <summary>
        /// Only the length unit is modelled; other unit types give null here, while SolidWorks
        /// returns a UserUnit for them too.
        /// </summary>
        public object GetUserUnit(int UnitType) => UnitType == (int)swUserUnitsType_e.swLengthUnit ? _lengthUnit : null;

        /// <summary>Accesses to feature definitions' selections not yet released, the model staying rolled back meanwhile (the stand-in's own, for a host to look at).</summary>
        public int SelectionAccesses { get; internal set; }
    }

    public interface IPartDoc
    {
        object GetBodies2(int BodyType, bool BVisibleOnly);
    }

    public class PartDoc : ModelDoc2, IPartDoc
    {
        internal readonly List<Body2> Bodies = new List<Body2>();

        internal PartDoc(string pathName, UserUnit lengthUnit) : base(pathName, lengthUnit) { }

        public override int GetType() => (int)swDocumentTypes_e.swDocPART;

        /// <summary>All bodies of the part are solid: swAllBodies and swSolidBody give them all, other types none (null).</summary>
        public object GetBodies2(int BodyType, bool BVisibleOnly)
        {
            // BVisibleOnly is ignored, so hidden bodies come back too; in SolidWorks, true leaves
            // hidden bodies out.
            bool solid = BodyType == (int)swBodyType_e.swAllBodies || BodyType == (int)swBodyType_e.swSolidBody;
            return solid ? Com.ArrayOf(Bodies) : null;
        }
    }

    /// <summary>Assemblies are not modelled by this stand-in (OpenDoc6 only loads parts); the type exists for the add-in's checks.</summary>
    public class AssemblyDoc : ModelDoc2
    {
        internal AssemblyDoc(string pathName, UserUnit lengthUnit) : base(pathName, lengthUnit) { }

        public override int GetType() => (int)swDocumentTypes_e.swDocASSEMBLY;
    }

    public class ModelDocExtension
    {
    }

    public class SelectionMgr
    {
    }

    public class SketchManager
    {
        /// <summary>No sketch is being edited in the stand-in.</summary>
        public Sketch ActiveSketch => null;
    }

    public class ConfigurationManager
    {
        public Configuration ActiveConfiguration { get; } = new Configuration();
    }

    public class Configuration
    {
        /// <summary>A part has no component tree: null, as in the real API.</summary>
        public Component2 GetRootComponent3(bool Resolve) => null;
    }

    /// <summary>Assembly component; never created by this stand-in (parts only).</summary>
    public class Component2
    {
        private Component2() { }

        public object GetChildren() => null;

        public object FirstFeature() => null;
    }

    public class FeatureManager
    {
        private readonly ModelDoc2 _doc;
        private TreeControlItem _root;

        internal FeatureManager(ModelDoc2 doc) { _doc = doc; }

        /// <summary>Top-level features in tree order, or (false) every feature followed by its sub-features; null if none.</summary>
        public object GetFeatures(bool TopLevelOnly)
        {
            var all = TopLevelOnly ? _doc.Features : _doc.Features.SelectMany(f => f.SelfAndDescendants()).ToList();
            return Com.ArrayOf(all);
        }

        /// <summary>The root of the FeatureManager tree: its children are the top-level features, theirs the sub-features.</summary>
        public object GetFeatureTreeRootItem2(int WhichPane)
        {
            if (WhichPane != (int)swFeatMgrPane_e.swFeatMgrPaneTop) return null;
            return _root ?? (_root = new TreeControlItem(null, _doc.Features));
        }
    }

    public class TreeControlItem
    {
        private readonly List<TreeControlItem> _children;
        private TreeControlItem _next;

        internal TreeControlItem(Feature feature, IEnumerable<Feature> children)
        {
            Object = feature;
            _children = children.Select(f => new TreeControlItem(f, f.SubFeatures)).ToList();
            for (int i = 0; i + 1 < _children.Count; i++) _children[i]._next = _children[i + 1];
        }

        public int ObjectType => Object == null
            ? (int)swTreeControlItemType_e.swFeatureManagerItem_Unsupported
            : (int)swTreeControlItemType_e.swFeatureManagerItem_Feature;

        public object Object { get; }

        public TreeControlItem GetFirstChild() => _children.FirstOrDefault();

        public TreeControlItem GetNext() => _next;
    }

    public class UserUnit
    {
        private readonly string _name, _abbreviation;
        private readonly bool _metric;

        internal UserUnit(string name, string abbreviation, bool metric)
        {
            _name = name;
            _abbreviation = abbreviation;
            _metric = metric;
        }

        public bool IsMetric() => _metric;

        public string GetUnitsString(bool FullName) => FullName ? _name : _abbreviation;
    }

    public interface IModelView
    {
        MathTransform Transform { get; }
    }

    public class ModelView : IModelView
    {
        internal ModelView() { }

        public MathTransform Transform => MathTransform.Identity;
    }
}
