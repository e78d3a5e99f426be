/*
 * Plain container for the section-mapping results of one model: the cut-list features, SkyCiv
 * sections keyed by ID, the matched and missed section names, the dimension info, and the
 * body-to-section assignments.
 */
using System.Collections.Generic;
using System.Linq;
using SkyCivAPI.Models;
using SolidWorks.Interop.sldworks;
using cs_section_mapper;

namespace EvneRia.Models
{
    public class SectionData
    {
        public List<Feature> cutListFeatures { get; set; }

        /// <summary>
        /// Only this map has an initializer. The other collections stay null until a caller assigns
        /// them, so read them only after they are set.
        /// </summary>
        public Dictionary<string, int> SectionNameToId { get; set; } = new Dictionary<string, int>();

        public Dictionary<int, Section> sectionsDict { get; set; }

        public Dictionary<string, (string skycivName, string shapeType)> MatchedNameDict { get; set; }

        public List<string> MissedNameList { get; set; }

        public Dictionary<string, DimensionInfo> DimsInfoDict { get; set; }

        /// <summary>
        /// Map from SolidWorks weldment body name to its assigned SkyCiv section ID.
        /// </summary>
        public Dictionary<string, int> BodyNameToSectionId { get; set; }
    }
}
