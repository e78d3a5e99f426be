/*
 * Tests reading materials and sections from the example model, after each test edits the model's
 * JSON through Models.Open. MaterialUtil.GetMaterials runs first and its dictionary is passed by
 * ref into SectionUtil.GetSections, so sections can point at material keys. Some tests also build
 * SectionMemberCorrelator's lookups from the resulting SectionData.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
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
                // Only the Base Plate bodies get the aluminium alloy, so steel and aluminium must
                // both appear in the materials.
                foreach (JToken body in m["bodies"].Where(b => ((string)b["name"]).StartsWith("Base Plate")))
                    body["material"] = "SOLIDWORKS Materials|6061-T6 (SS)";
            });
            var model = (ModelDoc2)sw.ActiveDoc;

            Dictionary<int, Material> materials = MaterialUtil.GetMaterials(sw, model, null);
            // GetSections takes the dictionary by ref, so it has to follow GetMaterials and
            // receive the same instance.
            SectionData sections = SectionUtil.GetSections(model, sw, ref materials);

            // Single throws on zero or several matches, so these lines also check that each
            // material appears exactly once.
            Material steel = materials.Values.Single(x => x.Name == "ASTM A36 Steel");
            Material aluminium = materials.Values.Single(x => x.Name == "6061-T6 (SS)");
            Assert.Equal("steel", steel.Class);
            Assert.Equal("aluminium", aluminium.Class);
            Assert.Equal(6.9e10, aluminium.Elasticity_modulus);
            Assert.Equal(0.33, aluminium.Poissons_ratio);
            Assert.Equal(2.75e8, aluminium.YieldStrength);
            Assert.Equal(2700, aluminium.Density);

            // There is only one section, and it points at steel's key rather than aluminium's, so
            // the Base Plate material does not decide it.
            Section section = sections.sectionsDict.Values.Single();
            Assert.Equal(materials.Single(x => x.Value == steel).Key, section.MaterialId);
            Assert.Empty(sections.MissedNameList);
        }

        /// <summary>
        /// Reads materials and then sections from the active document, in the same order as the
        /// first test.
        /// </summary>
        private static SectionData Sections(SldWorks sw)
        {
            Dictionary<int, Material> materials = MaterialUtil.GetMaterials(sw, (ModelDoc2)sw.ActiveDoc, null);
            return SectionUtil.GetSections((ModelDoc2)sw.ActiveDoc, sw, ref materials);
        }

        [Fact]
        public void Cut_lists_under_the_solid_bodies_folder_give_their_sections_and_bodies()
        {
            SldWorks sw = Models.Open(m =>
            {
                var features = (JArray)m["features"];
                // First throws if the example model has no CutListFolder, so the test depends on
                // that feature being present.
                JToken cutList = features.First(f => (string)f["type"] == "CutListFolder");
                // Detaching the folder first leaves only the nested copy, one level down under a
                // SolidBodyFolder.
                cutList.Remove();
                features.Add(new JObject { ["name"] = "Cut list(1)", ["type"] = "SolidBodyFolder", ["subFeatures"] = new JArray(cutList) });
            });
            var model = (ModelDoc2)sw.ActiveDoc;

            SectionData sections = Sections(sw);
            // GetSectionIdForBodyName takes only a name, so it reads the maps stored here and must
            // be called after BuildSectionMaps.
            SectionMemberCorrelator.BuildSectionMaps(model, sections);

            Assert.Equal("W8x31", sections.sectionsDict.Values.Single().Name);
            Assert.Equal(sections.sectionsDict.Keys.Single(), SectionMemberCorrelator.GetSectionIdForBodyName("Structural Member1[3]"));
            Assert.Equal("W8x31", SectionMappingUtil.BuildBodyToSectionNameMap(model)["Structural Member1[3]"]);
        }

        [Fact]
        public void Two_profile_files_of_one_name_give_one_section()
        {
            // The second member's profile has a different directory but the same file name, W8x31.
            SldWorks sw = Models.Open(m => ((JArray)m["features"]).Add(new JObject
            {
                ["name"] = "Structural Member2", ["type"] = "WeldMemberFeat", ["profile"] = @"D:\Profiles\ansi inch\w section\W8x31.sldlfp"
            }));

            // Single shows that both profile paths collapse into one section.
            Assert.Equal("W8x31", Sections(sw).sectionsDict.Values.Single().Name);
        }

        [Fact]
        public void Bodies_get_the_section_of_their_cut_list_folder_not_one_whose_name_is_part_of_it()
        {
            SldWorks sw = Models.Open(m =>
            {
                // Gives the existing member the profile "50 x 30 x 2", which is a prefix of the
                // Brace's "50 x 30 x 2.6", so a name-prefix match would give the wrong section.
                ExportTests.Profile(m, "iso", "rectangular tube", "50 x 30 x 2");
                ((JArray)m["bodies"]).Add(JObject.Parse("{ 'name': 'Brace[1]', 'box': { 'min': [0, 1, -0.1], 'max': [6, 1.1, 0.1] } }"));
                ((JArray)m["features"]).Add(new JObject
                {
                    ["name"] = "Brace", ["type"] = "WeldMemberFeat", ["bodies"] = new JArray("Brace[1]"),
                    ["profile"] = @"C:\Program Files\SOLIDWORKS Corp\SOLIDWORKS\lang\english\weldment profiles\iso\rectangular tube\50 x 30 x 2.6.sldlfp"
                });
                ((JArray)m["features"]).Add(JObject.Parse(
                    "{ 'name': '50 x 30 x 2.6<1>', 'type': 'CutListFolder', 'folder': ['Brace[1]'], 'properties': { 'Description': 'TUBE 50 x 30 x 2.6' } }"));
            });

            SectionData sections = Sections(sw);

            // BodyNameToSectionId is keyed by the feature name "Brace", not by the body name
            // "Brace[1]".
            Assert.Equal("50 x 30 x 2.6", sections.sectionsDict[sections.BodyNameToSectionId["Brace"]].Name);
            Assert.Equal("50 x 30 x 2", sections.sectionsDict[sections.BodyNameToSectionId["Structural Member1"]].Name);
        }

        [Fact]
        public void Material_values_are_read_alike_where_the_decimal_separator_is_a_comma()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes 0.26 as "0,26", so reading the values with the current culture would
            // give different numbers.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                SldWorks sw = Models.Open();
                Material steel = MaterialUtil.GetMaterials(sw, (ModelDoc2)sw.ActiveDoc, null).Values.Single();
                Assert.Equal(2e11, steel.Elasticity_modulus);
                Assert.Equal(0.26, steel.Poissons_ratio);
            }
            finally
            {
                // Restoring the culture keeps this change out of the tests that run after this
                // one.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void A_material_from_another_database_than_the_installed_one_falls_back_to_steel()
        {
            SldWorks sw = Models.Open(m =>
            {
                foreach (JToken body in m["bodies"]) body["material"] = "Custom Materials|Custom Steel";
            });

            // The name changes to General Structural Steel because the "Custom Materials" database
            // is not the installed one.
            Assert.Equal("General Structural Steel", MaterialUtil.GetMaterials(sw, (ModelDoc2)sw.ActiveDoc, null).Values.Single().Name);
        }

        [Fact]
        public void A_member_in_a_part_without_bodies_matches_no_section()
        {
            SldWorks sw = Models.Open(m =>
            {
                // With the bodies gone and the body and folder links removed from every feature,
                // no section can be reached from geometry.
                m["bodies"] = new JArray();
                foreach (JObject feature in m["features"])
                {
                    feature.Remove("bodies");
                    feature.Remove("folder");
                }
            });

            // A member from (0,0,0) to (0,4,0) is expected to return 0 when nothing matches.
            Assert.Equal(0, SectionMemberCorrelator.GetSectionIdForMemberGeometry(new[] { 0.0, 0, 0 }, new[] { 0.0, 4, 0 }, (ModelDoc2)sw.ActiveDoc));
        }
    }
}
