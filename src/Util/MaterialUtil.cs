/*
 * Collects the structural materials assigned to the bodies of a SolidWorks part for use as SkyCiv
 * materials. GetMaterials reads each body's material id, splits it into a database name and a
 * material name, and calls ReadMaterialDatabase. That method opens the database's .sldmat XML file
 * under the SolidWorks install and copies the elastic, strength and density values.
 * GetMaterialClass maps the classification name to a SkyCiv material class. When no material can
 * be read, a single steel default is returned.
 */
using SkyCivAPI.Constant.APIConstants;
using SkyCivAPI.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace EvneRia.Util
{
    public class MaterialUtil
    {
        /// <summary>
        /// The swBody argument is overwritten inside the loop, so the body passed in has no effect
        /// on the result.
        /// </summary>
        public static Dictionary<int, Material> GetMaterials(ISldWorks App, ModelDoc2 modelDoc2, Body2 swBody)
        {
            List<Material> uniqueMaterials = new List<Material>();
            Dictionary<int, Material> materialDic = new Dictionary<int, Material>();
            // Dictionary keys start at 1 and increase only when a new material name is added.
            int materialIndex = 1;

            if (modelDoc2.GetType() == ((int)swDocumentTypes_e.swDocPART))//if it is a swPart
            {
                PartDoc modelPart = (PartDoc)modelDoc2;
                // Only part documents are scanned; for any other document type the loop is skipped
                // and the steel default is returned.
                object[] partBodies = (object[])modelPart.GetBodies2((int)swBodyType_e.swAllBodies, false);
                if (partBodies != null)
                {

                    for (int i = 0; i < partBodies.Length; i++)
                    {
                        string materialDatabase = "";
                        swBody = (Body2)partBodies[i];

                        String materialIdName = swBody.GetMaterialIdName2();   //this worked to return materialname
                        String materialName = "";

                        if (materialIdName != null && !"".Equals(materialIdName))
                        {
                            // The id is split on '|' into a database part at index 0 and a
                            // material name at index 1, so an id with no '|' makes index 1 throw.
                            materialName = materialIdName.Split('|')[1];
                            materialDatabase = materialIdName.Split('|')[0];

                            // The index passed here is uniqueMaterials.Count + 1, which is a
                            // separate counter from the dictionary key materialIndex.
                            var material = ReadMaterialDatabase(App, uniqueMaterials.Count + 1, materialName, materialDatabase);

                            if (material != null)
                            {
                                // Names already in the dictionary are skipped, so bodies that
                                // share a material add only one entry.
                                if (materialDic.Where(x => x.Value.Name == material.Name).ToList().Count == 0)
                                {
                                    materialDic.Add(materialIndex, material);
                                    materialIndex++;
                                    if (!uniqueMaterials.Contains(material))
                                    {
                                        uniqueMaterials.Add(material);
                                    }
                                }
                            }
                        }

                    }
                }
            }

            // If nothing was read, whether because there are no bodies, no assigned materials or
            // no matching database file, one "General Structural Steel" entry of class "Steel" is
            // added under key 1.
            if (materialDic != null && materialDic.Count() == 0)
            {
                var generalMaterial = new Material(1, "General Structural Steel");
                generalMaterial.Class = "Steel";
                materialDic.Add(materialDic.Count + 1, generalMaterial);
            }
            return materialDic;
        }
        public static Material ReadMaterialDatabase(ISldWorks App, int materialIndex, String materialName, String materialDB)
        {
            XmlDocument doc = new XmlDocument();
            // The file path is built from the SolidWorks executable folder, a fixed English
            // sldmaterials subfolder and the lower-cased database name with a .sldmat extension.
            var materialFileLoc = App.GetExecutablePath() + @"\lang\english\sldmaterials\" + materialDB.ToLower() + ".sldmat";

            bool isExist = System.IO.File.Exists(materialFileLoc);
            Material material = null;
            // A missing file returns null. A file that exists always yields a Material, even when
            // the name is not found, and then its numeric fields keep their defaults.
            if (isExist)
            {
                doc.Load(materialFileLoc);
                XmlElement root = doc.DocumentElement;
                XmlNodeList list = root.ChildNodes;
                material = new Material(materialIndex, materialName);
                foreach (XmlNode node in list)
                {
                    if (node.Name.Equals("classification"))
                    {
                        XmlAttributeCollection attr = node.Attributes;
                        XmlNode classificationName = attr.GetNamedItem("name");
                        XmlNodeList classificationChildren = node.ChildNodes;
                        foreach (XmlNode materialNode in classificationChildren)
                        {
                            if (materialNode.Name.Equals("material"))
                            {
                                // The class is worked out for every material element, but it is
                                // assigned only to the one whose name attribute equals
                                // materialName.
                                var matClass = GetMaterialClass(classificationName.Value, materialName);
                                if (materialNode.Attributes.GetNamedItem("name")?.Value == materialName) material.Class = matClass;
                                XmlAttributeCollection matAttr = materialNode.Attributes;
                                XmlNode materialNameAttr = matAttr.GetNamedItem("name");
                                // An attribute's child nodes hold its text, so this loop usually
                                // runs once per material element, and the name check inside
                                // filters to the wanted material.
                                XmlNodeList materialprop = materialNameAttr.ChildNodes;
                                foreach (XmlNode prop1 in materialprop)
                                {
                                    if (materialNameAttr.Value.Equals(materialName))
                                    {
                                        XmlNodeList materialChildren = materialNode.ChildNodes;
                                        foreach (XmlNode materialChild in materialChildren)
                                        {
                                            if (materialChild.Name.Equals("physicalproperties"))
                                            {
                                                XmlNodeList properties = materialChild.ChildNodes;
                                                foreach (XmlNode property in properties)
                                                {
                                                    if (property.Name.Equals("EX"))
                                                    {
                                                        // An element's Value is null, so in practice the
                                                        // number comes from its second attribute. TryParse
                                                        // uses the invariant culture, so "2.1e11" parses the
                                                        // same under any locale, and a failed parse writes 0
                                                        // into the field.
                                                        double.TryParse(property.Value != null ? property.Value : property.Attributes[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out material.Elasticity_modulus);
                                                    }
                                                    if (property.Name.Equals("NUXY"))
                                                    {
                                                        // NUXY is read into Poissons_ratio in the same way
                                                        // as EX.
                                                        double.TryParse(property.Value != null ? property.Value : property.Attributes[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out material.Poissons_ratio);
                                                    }
                                                    if (property.Name.Equals("SIGYLD"))
                                                    {
                                                        // SIGYLD is read into YieldStrength.
                                                        double.TryParse(property.Value != null ? property.Value : property.Attributes[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out material.YieldStrength);
                                                    }
                                                    if (property.Name.Equals("SIGXT"))
                                                    {
                                                        // SIGXT is read into UltimateStrength.
                                                        double.TryParse(property.Value != null ? property.Value : property.Attributes[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out material.UltimateStrength);
                                                    }
                                                    if (property.Name.Equals("DENS"))
                                                    {
                                                        // DENS is read into Density.
                                                        double.TryParse(property.Value != null ? property.Value : property.Attributes[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out material.Density);
                                                    }

                                                }
                                            }

                                        }

                                    }

                                }

                            }
                        }
                    }
                }
            }

            return material;
        }

        /// <summary>
        /// The checks run in order and the first match wins: concrete, then aluminium, then timber,
        /// and anything else falls back to steel. All comparisons are case-insensitive, and the
        /// result is the lower-cased enum name.
        /// </summary>
        public static string GetMaterialClass(string matClassParam, string materialName)
        {
            string matClass = "";
            if (matClassParam.ToLower().Contains(SkyCivAPI.Constant.APIConstants.Enums.MaterialClass.concrete.ToString().ToLower()))
            {
                matClass = SkyCivAPI.Constant.APIConstants.Enums.MaterialClass.concrete.ToString().ToLower();
            }
            else if (matClassParam.ToLower().Contains(SkyCivAPI.Constant.APIConstants.Enums.MaterialClass.aluminium.ToString().ToLower()))
            {
                matClass = SkyCivAPI.Constant.APIConstants.Enums.MaterialClass.aluminium.ToString().ToLower();
            }
            else if (materialName.ToLower().Contains(SkyCivAPI.Constant.APIConstants.Enums.MaterialClass.timber.ToString().ToLower())
                        || matClassParam.ToLower().Contains(SkyCivAPI.Constant.APIConstants.Enums.MaterialClass.timber.ToString().ToLower()))
            {
                matClass = SkyCivAPI.Constant.APIConstants.Enums.MaterialClass.timber.ToString().ToLower();
            }
            else
            {
                // For example, a classification "Carbon Steel" contains none of the first three
                // words, so the result is "steel".
                matClass = SkyCivAPI.Constant.APIConstants.Enums.MaterialClass.steel.ToString().ToLower();
            }
            return matClass;
        }
    }
}
