using System.Collections.Generic;
using System.Linq;
using EvneRia.Models;
using EvneRia.Util;
using Newtonsoft.Json.Linq;
using SkyCivAPI.Models;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace EvneRia.Tests
{
    /// <summary>Materials from the SolidWorks material database and their sections.</summary>
    public class SectionTests
    {
        [Fact]
        public void Each_material_gets_its_own_class_and_database_values_and_the_section_its_cut_list_material()
        {
            SldWorks sw = Models.Open(m =>
            {
                foreach (JToken body in m["bodies"].Where(b => ((string)b["name"]).StartsWith("Base Plate")))
                    body["material"] = "SOLIDWORKS Materials|6061-T6 (SS)";
            });
            var model = (ModelDoc2)sw.ActiveDoc;

            Dictionary<int, Material> materials = MaterialUtil.GetMaterials(sw, model, null);
            SectionData sections = SectionUtil.GetSections(model, sw, ref materials);

            Material steel = materials.Values.Single(x => x.Name == "ASTM A36 Steel");
            Material aluminium = materials.Values.Single(x => x.Name == "6061-T6 (SS)");
            Assert.Equal("steel", steel.Class);
            Assert.Equal("aluminium", aluminium.Class);
            Assert.Equal(6.9e10, aluminium.Elasticity_modulus);
            Assert.Equal(0.33, aluminium.Poissons_ratio);
            Assert.Equal(2.75e8, aluminium.YieldStrength);
            Assert.Equal(2700, aluminium.Density);

            Section section = sections.sectionsDict.Values.Single();
            Assert.Equal(materials.Single(x => x.Value == steel).Key, section.MaterialId);
            Assert.Empty(sections.MissedNameList);
        }
    }
}
