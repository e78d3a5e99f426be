/*
 * Walks the part's feature tree, and for each cut-list folder reads one description-like custom
 * property and records it against the name of every solid body in that folder. Folders with no
 * such property, or with an empty value, add nothing, so the result maps body name to section text
 * only for bodies in described folders.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace EvneRia.Util
{
    public class SectionMappingUtil
    {
        /// <summary>
        /// Builds a mapping: BodyName → Description (section name)
        /// by reading each CutList folder in the beam document.
        /// </summary>
        public static Dictionary<string, string> BuildBodyToSectionNameMap(ModelDoc2 modelDoc)
        {
            var bodyToSectionName = new Dictionary<string, string>();

            var extension = modelDoc.Extension;
            Feature feature = modelDoc.FirstFeature() as Feature;

            while (feature != null)
            {
                // CutList folders contain the section description and the solid bodies
                if (feature.GetTypeName2() == "CutListFolder")
                {
                    // --- Read the Description custom property ---
                    CustomPropertyManager propMgr = feature.CustomPropertyManager;
                    if (propMgr != null)
                    {
                        // Use the first property whose name looks like a profile or description
                        string sectionDesc = null;

                        foreach (string key in (string[])propMgr.GetNames() ?? new string[0])
                        {
                            string keyLower = key.ToLower();
                            // Keys match by case-insensitive substring, so names like "Profile
                            // Name" or "DESCRIPTION" qualify; the first hit in the order GetNames
                            // returns wins, even when its value is empty.
                            if (keyLower.Contains("profile") || keyLower.Contains("desc") || keyLower.Contains("description"))
                            {
                                // UseCached false makes the property be evaluated fresh; the
                                // second output is its resolved value rather than the raw
                                // expression.
                                propMgr.Get6(key, false, out _, out string val, out _, out _);
                                sectionDesc = val;
                                break;
                            }
                        }

                        if (string.IsNullOrEmpty(sectionDesc))
                        {
                            // The folder is skipped, so the cursor must advance here, because
                            // continue bypasses the step at the loop bottom and would otherwise
                            // revisit the same feature forever.
                            feature = (feature.GetFirstSubFeature() ?? feature.GetNextSubFeature() ?? (feature.GetOwnerFeature() ?? feature).GetNextFeature()) as Feature;
                            continue;
                        }

                        // --- The CutList folder itself holds the bodies ---
                        var bodyFolder = feature.GetSpecificFeature2() as BodyFolder;

                        if (bodyFolder != null)
                        {
                            object[] bodies = bodyFolder.GetBodies() as object[];

                            if (bodies != null)
                            {
                                foreach (Body2 body in bodies)
                                {
                                    // A body name already seen in an earlier folder keeps its
                                    // first description; later folders never overwrite it.
                                    if (body != null && !bodyToSectionName.ContainsKey(body.Name))
                                    {
                                        bodyToSectionName[body.Name] = sectionDesc;
                                    }
                                }
                            }
                        }
                    }
                }
                // Depth-first step: enter subfeatures first, then move to the next sibling, and
                // after the last sibling resume at the owner's next top-level feature.
                feature = (feature.GetFirstSubFeature() ?? feature.GetNextSubFeature() ?? (feature.GetOwnerFeature() ?? feature).GetNextFeature()) as Feature;
            }

            return bodyToSectionName;
        }
    }
}
