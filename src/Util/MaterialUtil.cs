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
        public static Dictionary<int, Material> GetMaterials(ISldWorks App, ModelDoc2 modelDoc2, Body2 swBody)
        {
            List<Material> uniqueMaterials = new List<Material>();
            Dictionary<int, Material> materialDic = new Dictionary<int, Material>();
            int materialIndex = 1;

            if (modelDoc2.GetType() == ((int)swDocumentTypes_e.swDocPART))//if it is a swPart
            {
                PartDoc modelPart = (PartDoc)modelDoc2;
                object[] partBodies = (object[])modelPart.GetBodies2(-1, false);
                if (partBodies != null)
                {

                    for (int i = 0; i < partBodies.Length; i++)
                    {
                        string materialNameValue = "";
                        swBody = (Body2)partBodies[i];

                        String matDB = swBody.GetMaterialIdName2();   //this worked to return materialname
                        String materialName = "";

                        if (matDB != null && !"".Equals(matDB))
                        {
                            materialName = matDB.Split('|')[1];
                            materialNameValue = matDB.Split('|')[0];

                            var material = ReadMaterialDatabase(App, uniqueMaterials.Count + 1, materialName, materialNameValue);

                            if (material != null)
                            {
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
            var materailFileLoc = App.GetExecutablePath() + @"\lang\english\sldmaterials\" + materialDB.ToLower() + ".sldmat";

            bool isExist = System.IO.File.Exists(materailFileLoc);
            Material material = null;
            if (isExist)
            {
                doc.Load(materailFileLoc);
                XmlElement root = doc.DocumentElement;
                XmlNodeList list = root.ChildNodes;
                material = new Material(materialIndex, materialName);
                foreach (XmlNode node in list)
                {
                    if (node.Name.Equals("classification"))
                    {
                        XmlAttributeCollection attr = node.Attributes;
                        XmlNode node1 = attr.GetNamedItem("name");
                        XmlNodeList material1 = node.ChildNodes;
                        foreach (XmlNode node2 in material1)
                        {
                            if (node2.Name.Equals("material"))
                            {
                                var matClass = GetMaterialClass(node1.Value, materialName);
                                if (node2.Attributes.GetNamedItem("name")?.Value == materialName) material.Class = matClass;
                                XmlAttributeCollection matAttr = node2.Attributes;
                                XmlNode node3 = matAttr.GetNamedItem("name");
                                XmlNodeList materialprop = node3.ChildNodes;
                                foreach (XmlNode prop1 in materialprop)
                                {
                                    if (node3.Value.Equals(materialName))
                                    {
                                        XmlNodeList materialprop1 = node2.ChildNodes;
                                        foreach (XmlNode prop2 in materialprop1)
                                        {
                                            if (prop2.Name.Equals("physicalproperties"))
                                            {
                                                XmlNodeList properties = prop2.ChildNodes;
                                                foreach (XmlNode node4 in properties)
                                                {
                                                    if (node4.Name.Equals("EX"))
                                                    {
                                                        double.TryParse(node4.Value != null ? node4.Value : node4.Attributes[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out material.Elasticity_modulus);
                                                    }
                                                    if (node4.Name.Equals("NUXY"))
                                                    {
                                                        double.TryParse(node4.Value != null ? node4.Value : node4.Attributes[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out material.Poissons_ratio);
                                                    }
                                                    if (node4.Name.Equals("SIGYLD"))
                                                    {
                                                        double.TryParse(node4.Value != null ? node4.Value : node4.Attributes[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out material.YieldStrength);
                                                    }
                                                    if (node4.Name.Equals("SIGXT"))
                                                    {
                                                        double.TryParse(node4.Value != null ? node4.Value : node4.Attributes[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out material.UltimateStrength);
                                                    }
                                                    if (node4.Name.Equals("DENS"))
                                                    {
                                                        double.TryParse(node4.Value != null ? node4.Value : node4.Attributes[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out material.Density);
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
                matClass = SkyCivAPI.Constant.APIConstants.Enums.MaterialClass.steel.ToString().ToLower();
            }
            return matClass;
        }
    }
}
