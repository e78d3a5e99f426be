using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EvneRia.Models;
using EvneRia.Util;
using SkyCivAPI.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvneRia.Util
{
    /// <summary>
    /// All state is static and shared: BuildSectionMaps must run before the Get accessors, and each
    /// call replaces what the previous call built.
    /// </summary>
    public static class SectionMemberCorrelator
    {
        // --- Section ID lookup tables ---
        // Built once after all profiles are extracted, queried for every member
        static Dictionary<string, int> _featureToSectionMap = new Dictionary<string, int>();
        static Dictionary<string, int> _bodyToSectionMap = new Dictionary<string, int>();   // ← name-keyed
        /// <summary>
        /// Keyed by the body object. GetSectionIdForBody tries this map before the name map, and
        /// only this map holds bodies added in pass 3.
        /// </summary>
        static Dictionary<IBody2, int> _bodyInstanceToSectionMap = new Dictionary<IBody2, int>();

        /// <summary>
        /// Call this ONCE after the full model traversal is complete,
        /// before you start processing individual members.
        /// </summary>
        public static void BuildSectionMaps(ModelDoc2 modelDoc2, SectionData sectionData)
        {
            _featureToSectionMap.Clear();
            _bodyToSectionMap.Clear();
            _bodyInstanceToSectionMap.Clear();

            // Order matters. Pass 3 skips bodies that pass 2 already mapped, and resolves the rest
            // through the maps filled by passes 1 and 2.
            BuildWeldMemberFeatureMap(modelDoc2, sectionData);
            BuildBodyToSectionMap(modelDoc2, sectionData);   // ← CutList approach
            BuildBodyInstanceMap(modelDoc2, sectionData);
        }

        // Pass 1: weld features → accurate, use profile path directly
        private static void BuildWeldMemberFeatureMap(ModelDoc2 modelDoc2, SectionData sectionData)
        {
            Feature feature = modelDoc2.FirstFeature() as Feature;
            while (feature != null)
            {
                // Only weld member features are read here; their definition supplies the profile
                // path.
                if (feature.GetTypeName2() == "WeldMemberFeat")
                {
                    IStructuralMemberFeatureData smfd =
                        feature.GetDefinition() as IStructuralMemberFeatureData;
                    if (smfd != null)
                    {
                        // Opened here and closed by ReleaseSelectionAccess below, once the profile
                        // path has been read.
                        smfd.AccessSelections(modelDoc2, null);
                        string profilePath = smfd.WeldmentProfilePath;
                        // This may add a new section to sectionData when the profile name matches
                        // nothing.
                        int sectionId = ResolveSectionIdFromProfilePath(profilePath, sectionData);

                        _featureToSectionMap[feature.Name] = sectionId;

                        // Sub-features share the member's ID, so a body that reports any of them
                        // resolves in ResolveSectionFromBody. Names are keys, so a later feature
                        // with the same name overwrites an earlier one.
                        Feature sub = feature.GetFirstSubFeature() as Feature;
                        while (sub != null)
                        {
                            _featureToSectionMap[sub.Name] = sectionId;
                            sub = sub.GetNextSubFeature() as Feature;
                        }

                        smfd.ReleaseSelectionAccess();
                    }
                }
                feature = feature.GetNextFeature() as Feature;
            }
        }

        // Pass 2: CutList folders → name-keyed
        private static void BuildBodyToSectionMap(ModelDoc2 modelDoc2, SectionData sectionData)
        {
            Feature feature = modelDoc2.FirstFeature() as Feature;
            while (feature != null)
            {
                if (feature.GetTypeName2() == "CutListFolder")
                {
                    IBodyFolder cutListFolder = feature.GetSpecificFeature2() as IBodyFolder;
                    if (cutListFolder != null)
                    {
                        // Read the section ID from the Description property on the CutList folder
                        // NOT from the body geometry
                        int sectionId = GetSectionIdFromCutList(cutListFolder, sectionData);

                        object[] bodies = cutListFolder.GetBodies() as object[];
                        if (bodies != null)
                        {
                            foreach (IBody2 body in bodies)
                            {
                                // If two folders hold the same body name, the later folder wins in
                                // this map.
                                _bodyToSectionMap[body.Name] = sectionId; // ← name-keyed
                                _bodyInstanceToSectionMap[body] = sectionId;
                            }
                        }
                    }
                }
                // Depth-first step: the first sub-feature, else the next sibling, else the feature
                // after the owner (or after this feature at top level). This reaches cut-list
                // folders that sit under other features.
                feature = (feature.GetFirstSubFeature() ?? feature.GetNextSubFeature() ?? (feature.GetOwnerFeature() ?? feature).GetNextFeature()) as Feature;
            }
        }
        // Pass 3: fallback → match by body name key first, then by features
        private static void BuildBodyInstanceMap(ModelDoc2 modelDoc2, SectionData sectionData)
        {
            IPartDoc partDoc = modelDoc2 as IPartDoc;
            // Documents that are not parts give null here, and the pass is skipped.
            var bodies = partDoc?.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[];
            if (bodies == null) return;

            foreach (IBody2 body in bodies)
            {
                // Bodies placed by a cut list keep that ID, even when it is 0.
                if (_bodyInstanceToSectionMap.ContainsKey(body)) continue;

                int sectionId = ResolveSectionFromBody(body, sectionData);
                _bodyInstanceToSectionMap[body] = sectionId;
            }
        }

        private static int GetSectionIdFromCutList(
    IBodyFolder cutListFolder, SectionData sectionData)
        {
            var propMgr = ((IFeature)cutListFolder.GetFeature()).CustomPropertyManager;
            // Keys match as case-insensitive substrings, so "desc" also catches "Description" and
            // "Cut List Description". The case variants in the list repeat each other.
            string[] descKeys = { "description", "desc", "profile", "profile name",
                          "PROFILE", "Description", "Cut List Description",
                          "PART_NO", "Part Number" };

            // Property order decides: the first property whose name contains any key and whose
            // value gives an ID above 0 wins. GetNames gives null when there are no properties,
            // hence the empty array.
            foreach (string key in (string[])(propMgr.GetNames() ?? new string[0]))
            {
                foreach (string descKey in descKeys)
                {
                    if (key.ToLower().Contains(descKey.ToLower()))
                    {
                        // This reads the resolved value (the second string), so an expression
                        // comes back as its evaluated text.
                        propMgr.Get6(key, false, out _, out string val, out _, out _);
                        int id = FindSectionIdByName(val, sectionData);
                        if (id > 0) return id;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Searches sectionData by normalizing both the CSV name and the SW profile name,
        /// so format differences (case, spaces, hyphens) are handled.
        /// </summary>
        private static int FindSectionIdByName(string sectionName, SectionData sectionData)
        {
            // Returns 0 when nothing matches; callers test for id > 0.
            string normalizedName = NormalizeSectionName(sectionName);

            // Strategy 1: Direct normalized lookup
            var byIndex = sectionData.sectionsDict
                .FirstOrDefault(kvp =>
                    string.Equals(NormalizeSectionName(kvp.Value.Name), normalizedName,
                                  StringComparison.OrdinalIgnoreCase));

            // FirstOrDefault yields (0, null) when nothing matched, and this comparison detects
            // that case.
            if (!byIndex.Equals(default(KeyValuePair<int, Section>)))
                return byIndex.Key;

            // Strategy 2: Try MatchedNameDict — CSV name as key, SW profile name as value
            foreach (var kvp in sectionData.MatchedNameDict)
            {
                // An entry matches on either its key or Item2, both normalized. The lookup below
                // then uses only the text after the last "::" in Item2, compared ignoring case but
                // without normalizing. For example, "Lib::W12X26" looks for "W12X26".
                if (string.Equals(NormalizeSectionName(kvp.Key), normalizedName,
                                  StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(NormalizeSectionName(kvp.Value.Item2), normalizedName,
                                  StringComparison.OrdinalIgnoreCase))
                {
                    var matched = sectionData.sectionsDict
                        .FirstOrDefault(s => string.Equals(s.Value.Name, kvp.Value.Item2?.Split(new[] { "::" }, StringSplitOptions.None).Last(),
                                                           StringComparison.OrdinalIgnoreCase));
                    if (!matched.Equals(default(KeyValuePair<int, Section>)))
                        return matched.Key;
                }
            }

            return 0;
        }

        /// <summary>
        /// Normalizes a section name for comparison — trims, removes spaces, hyphens,
        /// underscores, and converts to uppercase.
        /// e.g. "L3 1/2@4.5 in. X 3/8 in." → "L31/2@4.5IN.X3/8IN."
        /// </summary>
        private static string NormalizeSectionName(string name)
        {
            // Null and empty both become "". Only spaces, hyphens and underscores are dropped, so
            // "w12 x 26" and "W12-X-26" both give "W12X26".
            if (string.IsNullOrEmpty(name)) return "";
            return name
                .Trim()
                .Replace(" ", "")
                .Replace("-", "")
                .Replace("_", "")
                .ToUpperInvariant();
        }



        // Body name match first, then section name match, then feature match
        private static int ResolveSectionFromBody(IBody2 body, SectionData sectionData)
        {
            // Fast exact match
            if (_bodyToSectionMap.TryGetValue(body.Name, out int id0))
                return id0;

            // A body named like a section (after normalizing) takes that section before any
            // feature is checked.
            string bodyName = body.Name;

            // Match the body name against the section names
            int nameMatchId = FindSectionIdByName(bodyName, sectionData);
            if (nameMatchId > 0) return nameMatchId;

            // These are the features that made the body. The first one mapped in pass 1 wins, so
            // the order of GetFeatures decides any conflict.
            var features = body.GetFeatures() as object[];
            if (features != null)
            {
                foreach (Feature feat in features)
                {
                    // Debug.Print is compiled only in DEBUG builds.
                    System.Diagnostics.Debug.Print("Feature Name ::" + feat.Name);
                    if (_featureToSectionMap.TryGetValue(feat.Name, out int sid))
                        return sid;
                }
            }


            return 0;
        }

        // Public accessor — call this in your class registration loop
        public static int GetSectionIdForFeature(Feature feature)
        {
            // Gives 0 for unknown names and before BuildSectionMaps has run.
            return _featureToSectionMap.TryGetValue(feature.Name, out int id) ? id : 0;
        }

        public static int GetSectionIdForBody(IBody2 body)
        {
            // The instance map is tried first, then the body's name; 0 if neither holds it.
            if (_bodyInstanceToSectionMap.TryGetValue(body, out int id)) return id;
            return _bodyToSectionMap.TryGetValue(body.Name, out id) ? id : 0;
        }

        public static int GetSectionIdForBodyName(string bodyName)
        {
            // Only the cut-list name map is searched, so bodies mapped in pass 3 are not found by
            // name here.
            return _bodyToSectionMap.TryGetValue(bodyName, out int id) ? id : 0;
        }

        /// <summary>
        /// Robust section ID lookup for any structural member, including SplitMemberFeat
        /// and NotchCutMemberFeat which fall through to the existing SectionId fallback.
        /// Uses bounding box midpoint comparison against all profile bodies to find
        /// the section the member geometrically belongs to.
        /// </summary>
        /// <param name="startPt">Member start point [x, y, z] in meters</param>
        /// <param name="endPt">Member end point [x, y, z] in meters</param>
        /// <param name="modelDoc2">Active beam document</param>
        /// <returns>Section ID, or 0 if no match found</returns>
        public static int GetSectionIdForMemberGeometry(
            double[] startPt,
            double[] endPt,
            ModelDoc2 modelDoc2)
        {
            // Get all bodies in the document
            IPartDoc partDoc = modelDoc2 as IPartDoc;
            // Null for any document that is not a part, which gives 0.
            var bodies = partDoc?.GetBodies2(
                (int)swBodyType_e.swSolidBody, true) as object[];

            if (bodies == null) return 0;

            // Find the closest body to this member's geometry
            IBody2 closestBody = null;
            // Bodies without a usable box report double.MaxValue and are never chosen. On equal
            // distances the first body stays, because the test is strict.
            double closestDist = double.MaxValue;

            foreach (IBody2 body in bodies)
            {
                double dist = CalculateDistanceToBody(startPt, endPt, body);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closestBody = body;
                }
            }

            // Only return a result if the match is reasonably close (within 100mm)
            // This prevents false matches on members that don't correspond to any profile
            if (closestBody != null && closestDist < 0.1) // 0.1m = 100mm tolerance
            {
                // Returns the chosen body's mapped ID; if the maps are not built, this is 0.
                return GetSectionIdForBody(closestBody);
            }
            else
            {

                return 0;
            }
        }

        /// <summary>
        /// Calculates distance between member midpoint and body bounding box center.
        /// Used to find which section body a split/notch member belongs to.
        /// </summary>
        private static double CalculateDistanceToBody(
            double[] startPt,
            double[] endPt,
            IBody2 body)
        {
            double[] bbox = body.GetBodyBox() as double[];
            // GetBodyBox gives min x, y, z and then max x, y, z. startPt and endPt each need at
            // least three entries.
            if (bbox == null || bbox.Length < 6) return double.MaxValue;

            // Get bounding box center of the profile body
            double[] bodyCenter = new double[]
            {
        (bbox[0] + bbox[3]) / 2.0,
        (bbox[1] + bbox[4]) / 2.0,
        (bbox[2] + bbox[5]) / 2.0
            };

            // Member midpoint (already in meters — matches bbox units)
            double[] memberMid = new double[]
            {
        (startPt[0] + endPt[0]) / 2.0,
        (startPt[1] + endPt[1]) / 2.0,
        (startPt[2] + endPt[2]) / 2.0
            };

            // Euclidean distance in 3D space
            double dx = memberMid[0] - bodyCenter[0];
            double dy = memberMid[1] - bodyCenter[1];
            double dz = memberMid[2] - bodyCenter[2];

            // Example: member (0,0,0)-(2,0,0) has midpoint (1,0,0), and box
            // (0,-0.1,-0.1)-(2,0.1,0.1) has centre (1,0,0), so the distance is 0. This measures
            // centre to centre, not to the body surface.
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static int ResolveSectionIdFromProfilePath(string profilePath, SectionData sectionData)
        {
            // Strips directory + extension
            string fileName = System.IO.Path.GetFileNameWithoutExtension(profilePath);
            // A null path gives null here, hence 0. The name map built next throws if two sections
            // share a Name or one has a null Name.
            if (fileName == null) return 0;

            // Build reverse lookup: SW file name → sectionId from MatchedNameDict
            // MatchedNameDict keys are CSV section names (e.g. "TS 8X8X5/8 STL TUBE")
            // but SW profile names may differ (e.g. "TS8x8x0.625")
            // So first try sectionsDict which is indexed by sectionId
            var swNameToId = sectionData.sectionsDict
                .ToDictionary(k => k.Value.Name, v => v.Key);

            // Match SW file name to CSV section name via MatchedNameDict
            if (sectionData.MatchedNameDict.TryGetValue(fileName, out var match))
            {
                // Only the text after the last "::" is looked up, exactly and case-sensitively. A
                // file name found in MatchedNameDict never reaches the fallback below, so a miss
                // here returns 0.
                string cleanSectionName = match.Item2?.Split(new[] { "::" }, StringSplitOptions.None).Last(); // e.g. "TS 8X8X5/8 STL TUBE"

                if (cleanSectionName != null && swNameToId.TryGetValue(cleanSectionName, out int sectionId))
                    return sectionId;
            }
            else
            {
                // Fallback — direct name match against sectionsDict
                var directMatch = sectionData.sectionsDict
                    .FirstOrDefault(kv => string.Equals(kv.Value?.Name, fileName,
                                                        StringComparison.OrdinalIgnoreCase));

                if (!directMatch.Equals(default(KeyValuePair<int, Section>)))
                {
                    return directMatch.Key;
                }
                else
                {
                    // No match — add to sectionsDict and return new ID
                    int newId = sectionData.sectionsDict.Keys.DefaultIfEmpty(0).Max() + 1;
                    // An unknown profile name is added with ID max key + 1: keys {1, 2, 5} give 6,
                    // and an empty dictionary gives 1. Later lookups find this name directly.
                    var newSection = new Section { Index = newId, Name = fileName };
                    sectionData.sectionsDict[newId] = newSection;

                    return newId;
                }
            }

            return 0;
        }
    }
}
