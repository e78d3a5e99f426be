/*
 * Matches the weldment profiles of a SolidWorks part to catalogue sections and turns its cut list
 * folders into numbered sections with material ids. GetSections drives the flow: it first calls
 * GetCutLists, which walks the structural member features and maps each profile file name to a
 * matched catalogue path or to shape dimensions, and which also collects every cut list folder.
 * GetSections then builds one Section per cut list whose name is in that map, and adds materials
 * to the caller's dictionary when needed. Last, it maps normalized body names to section ids
 * through the profile-name helpers and ResolveSectionIdFromProfileName.
 */
using SkyCiv;
using SkyCiv.Sections;
using SkyCivAPI.Models;
using EvneRia.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SkyCiv.Sections.factory;
using cs_section_mapper;


namespace EvneRia.Util
{
    /// <summary>
    /// The helpers are static except GetCutLists and GetBodyFromFeature, so GetSections creates a
    /// throwaway instance to reach GetCutLists.
    /// </summary>
    public class SectionUtil
    {
        /// <summary>
        /// GetType scans this interop assembly to find which COM interface a runtime object answers
        /// to.
        /// </summary>
        private static Assembly InteropAssembly = Assembly.GetAssembly(typeof(SolidWorks.Interop.sldworks.SldWorks));

        /// <summary>
        /// Returns the data from GetCutLists with sectionsDict, SectionNameToId and
        /// BodyNameToSectionId filled in. materialDict is passed by ref because an "Aluminium"
        /// entry may be added to it for sections whose cut list material is unspecified.
        /// </summary>
        public static SectionData GetSections(ModelDoc2 modelDoc2, ISldWorks app, ref Dictionary<int, Material> materialDict)
        {
            SectionData sectionData = new SectionUtil().GetCutLists(modelDoc2, app);

            Dictionary<int, Section> sectionsDict = new Dictionary<int, Section>();
            // The counter goes up for every cut list that matches, even when the section is later
            // dropped as a duplicate, so ids can have gaps: if the second of three matching
            // folders repeats the first name, the kept ids are 1 and 3.
            int sectionCounter = 0;
            
            var cutListFeatures = sectionData.cutListFeatures;
            var DimsInfoDict = sectionData.DimsInfoDict;
            var MatchedNameDict = sectionData.MatchedNameDict; 
            
            for (int i = 0; i < cutListFeatures.Count; i++)
            {
                Section section = null;
                bool addSection = true;
                string val_out, val_res;
                bool pWasRes;
                var customPropMgr= cutListFeatures[i].CustomPropertyManager;
                // Drops everything from the first "<", so "Folder<2>" becomes "Folder"; the result
                // is then looked up among the MatchedNameDict keys, which are profile file names.
                var sectionName = cutListFeatures[i].Name.IndexOf("<") != -1 ? 
                    cutListFeatures[i].Name.Substring(0, cutListFeatures[i].Name.IndexOf("<")) : cutListFeatures[i].Name;
                if (MatchedNameDict.ContainsKey(sectionName))
                {
                    Debug.Print("sectionName" + sectionName);
                    (string, string) resProfile = ("", "");
                    MatchedNameDict.TryGetValue(sectionName, out resProfile);
                    var sectionPath = resProfile.Item2;
                    string loadSection = "";
                    // A path holding "::" comes from a catalogue match, built in GetCutLists as
                    // type::original::name::matched; for "T::O::S::M" the section is created with
                    // "M" and keeps all four parts as LoadSection.
                    if(sectionPath != null && sectionPath.Contains("::"))
                    {
                        var sectionPathParts = sectionPath.Split(new[] { "::" }, StringSplitOptions.None);
                        // Assumes at least four parts, which the format written by GetCutLists
                        // always gives.
                        loadSection = sectionPathParts[3];
                        section = new Section(++sectionCounter, loadSection);
                        section.LoadSection = sectionPathParts;


                    } else
                    {
                        // Without "::" the value is the bare profile name that GetCutLists stores
                        // for shapes known only by their dimensions.
                        section = new Section(++sectionCounter, resProfile.Item2);
                        section.LoadSection = resProfile.Item2;
                    }

                    // A shape and dimensions are attached only when GetCutLists found dimensions
                    // under the same profile name.
                    if(DimsInfoDict != null)
                    {
                        DimensionInfo dimensionInfo = null;
                        DimsInfoDict.TryGetValue(sectionName, out dimensionInfo);
                        if(dimensionInfo != null)
                        {
                            var subSection = new SectionSubItem();
                            subSection.Shape = dimensionInfo.Shape;
                            subSection.Dimensions = dimensionInfo.DimsDict;
                            section.SectionSubItem = subSection;
                        }
                    }

                    // Check if have materialId
                    var cpmNames = (string[])customPropMgr.GetNames();

                    // Material is looked at only when the cut list has a property named exactly
                    // "MATERIAL" (case-sensitive); otherwise MaterialId is left unchanged.
                    for (int j = 0; j < cpmNames.Length; j++)
                    {
                        if (cpmNames[j].Equals("MATERIAL"))
                        {
                            int status = customPropMgr.Get6(cpmNames[j], false, out val_out, out val_res, out pWasRes, out _);
                            var materialList = materialDict.Select(kvp => kvp.Value.Name).ToList();

                            // Matches on the resolved value (val_res); when several materials
                            // share the name, FirstOrDefault takes the first key in enumeration
                            // order.
                            if (materialList.Contains(val_res))
                            {
                                section.MaterialId = materialDict.FirstOrDefault(x => x.Value.Name == val_res).Key;
                            }
                            else if (val_res != null && val_res.Equals("Material <not specified>")) // catch the material not specified problem (when cut list default)
                            {
                                // Item1 is the profile file path, so the check looks for "Al "
                                // anywhere in that path.
                                if (resProfile.Item1 != null && resProfile.Item1.Contains("Al "))
                                {
                                    if (!materialList.Contains("Aluminium"))
                                    {
                                        // The key is Count + 1, e.g. with two materials the new
                                        // entry gets key 3; the same key goes into the Material
                                        // and into the dictionary.
                                        var material = new Material(materialDict.Count + 1, "Aluminium");
                                        material.Class = "Aluminium";
                                        materialDict.Add(materialDict.Count + 1, material);
                                    }

                                    section.MaterialId = materialDict.FirstOrDefault(x => x.Value.Name == "Aluminium").Key;
                                }
                            }

                            // if it's still zero we should set it to 1. (1 is assumes to be the default STEEL material)
                            if (section.MaterialId == 0)
                            {
                                section.MaterialId = 1;
                            }

                        }

                    }
                    

                    // Sections are unique by Name: only the first section with a given name is
                    // stored.
                    if (section != null) { 
                        // Check if we have the same name in tSections
                        // This will mean it's already added

                        var customSectionDict = sectionsDict.Where(x => x.Value.Name == section.Name).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                        // Stored under sectionCounter, which still holds the id this section was
                        // built with, because nothing has incremented it since.
                        if (customSectionDict.Count == 0) sectionsDict.Add(sectionCounter, section);

                    }
                }
            }
            
            sectionData.sectionsDict = sectionsDict;
            sectionData.MatchedNameDict = MatchedNameDict;
            // Cannot hit a duplicate key, because the loop above stores each name only once.
            sectionData.SectionNameToId = sectionData.sectionsDict.ToDictionary(
                kvp => kvp.Value.Name,
                kvp => kvp.Key
            );

            // Built in a second pass over all cut list folders, so folders whose name did not
            // match above can still map their bodies through their profile property.
            var bodyToSectionId = new Dictionary<string, int>();

            foreach (var feature in sectionData.cutListFeatures)
            {
                IBodyFolder bodyFolder = feature.GetSpecificFeature2() as IBodyFolder;
                if (ReferenceEquals(bodyFolder, null)) continue;

                object[] bodies = bodyFolder.GetBodies() as object[];
                if (ReferenceEquals(bodies, null)) continue;

                // The profile name read from the folder's custom properties is tried first; the
                // folder name with its "<" suffix removed is the fallback key.
                string featureName = GetResolvedProfileName(modelDoc2, feature);
                string folderName = feature.Name.IndexOf("<") != -1 ? feature.Name.Substring(0, feature.Name.IndexOf("<")) : feature.Name;

                int sectionId = 0;
                if ((featureName != null && sectionData.MatchedNameDict.TryGetValue(featureName, out var profilePath))
                    || sectionData.MatchedNameDict.TryGetValue(folderName, out profilePath))
                {

                    string resolvedProfileName = profilePath.Item2;

                    // The stored path (Item2) goes into the resolver, which compares its last "::"
                    // part with the section names.
                    sectionId = SectionUtil.ResolveSectionIdFromProfileName(resolvedProfileName, sectionData);
                }

                foreach (Body2 body in bodies)
                {
                    var swBodyName = SectionUtil.NormalizeSwName(body.Name);

                    // A body keeps the first section id found for its normalized name; id 0 means
                    // no match, and such bodies are not stored.
                    if (!bodyToSectionId.ContainsKey(swBodyName) && sectionId != 0)
                    {
                        bodyToSectionId.Add(swBodyName, sectionId);
                    }
                }
            }

            sectionData.BodyNameToSectionId = bodyToSectionId;

            return sectionData;
        }

        /// <summary>
        /// Does two passes over the part: first over the weldment member features to match
        /// profiles, then a walk of the whole feature tree to collect the cut list folders. It
        /// fills cutListFeatures, MatchedNameDict and MissedNameList, and sets DimsInfoDict only
        /// when some profile falls back to dimensions.
        /// </summary>
        public SectionData GetCutLists(ModelDoc2 modelDoc2, ISldWorks app)
        {
            SectionData sectionData = new SectionData();
            List<Feature> cutListFeatures = new List<Feature>();
            bool f1 = false;
            Dictionary<string, (string, string)> matchedNameDict = new Dictionary<string, (string, string)>();
            List<string> missedNameList = new List<string>();
            Feature featA = null;
            BodyFolder bodyFolder = null;

            featA = (Feature)modelDoc2.FirstFeature();

            List<string> list = new List<string>();
            FeatureManager featMgr = null;

            // To get our root features

            object[] features = null;
            featMgr = modelDoc2.FeatureManager;
            features = (object[])featMgr.GetFeatures(true);

            Feature feature = null;
            var checkedWeldmentProfileList = new List<string>();

            // One Mapper is shared by all profiles in this call.
            Mapper mapper = new Mapper();

            for (int i = 0; i < features.Length; i++)
            {
                feature = (Feature)features[i];

                if (feature.GetTypeName2() == "WeldMemberFeat")
                {
                    Type myType = GetType(feature.GetDefinition());

                    // The definition must be opened with AccessSelections and closed with
                    // ReleaseSelectionAccess, which is why the release comes after all reads of
                    // the profile path.
                    IStructuralMemberFeatureData structuralMemberDefinition = (IStructuralMemberFeatureData)feature.GetDefinition();


                    if (structuralMemberDefinition != null)
                    {
                        structuralMemberDefinition.AccessSelections(modelDoc2, null);

                        // Each profile path is matched only once, even when many members use it.
                        if (!checkedWeldmentProfileList.Contains(structuralMemberDefinition.WeldmentProfilePath))
                        {

                            // Get the profile file
                            var swProfilePath = structuralMemberDefinition.WeldmentProfilePath;
                            string[] pathTokens = swProfilePath.Split('\\');
                            // Takes the last path part and cuts it at ".SLDLFP" without regard to
                            // case, e.g. "...\\beam\\W10x12.sldlfp" gives "W10x12".
                            string sectionName = System.Text.RegularExpressions.Regex.Split(pathTokens[pathTokens.Length - 1], ".SLDLFP", RegexOptions.IgnoreCase)[0];

                            var matchSectionHelper = new SolidWorksHelper(swProfilePath);
                            string matchedSectionName = "";
                            (string MatchedSectionType, string OriginalProfile, string SectionName) result = ("", "", "");
                            // The closest match gives both the matched section name and the type,
                            // original profile and section name used to build the stored path.
                            var closestSection = mapper.ClosestSection(matchSectionHelper, sectionName);
                            matchedSectionName = closestSection.SectionName;
                            result = closestSection.MatchInfo;

                            // An empty match means no catalogue section was found, so dimensions
                            // are read from the profile instead, through a helper chosen by the
                            // region detected from the file.
                            if (matchedSectionName == null || matchedSectionName == "") // Maybe a shape with dims
                            {
                                // Needs the path to have at least two parts; the folder that holds
                                // the profile file is passed to the dimension lookup.
                                var profileFolder = pathTokens[pathTokens.Length - 2];
                                var file_region = matchSectionHelper._region;
                                SectionHelper sectionHelper = SectionTypeFactory.GetSectionHelper(file_region, swProfilePath);
                                var dimsInfo = sectionHelper.GetSectionWiseDims(sectionName, "", profileFolder);
                                if (dimsInfo != null)
                                {
                                    var dimsInfoDict = sectionData.DimsInfoDict;
                                    // Both branches store the dimensions under the profile name;
                                    // the null branch just creates the dictionary first.
                                    if (dimsInfoDict == null)
                                    {
                                        dimsInfoDict = new Dictionary<string, DimensionInfo>();
                                        dimsInfoDict[sectionName] = dimsInfo;
                                    }
                                    else
                                    {
                                        dimsInfoDict[sectionName] = dimsInfo;
                                    }

                                    // Item1 is the profile path and Item2 the bare profile name,
                                    // which GetSections treats as a name without "::".
                                    matchedNameDict[sectionName] = (swProfilePath, sectionName);
                                    sectionData.DimsInfoDict = dimsInfoDict;

                                }
                                else
                                {

                                    // In this branch the matched name is always empty, so a
                                    // profile with no dimensions is added to the missed list under
                                    // its bare name.
                                    if (string.IsNullOrEmpty(matchedSectionName))
                                    {
                                        missedNameList.Add(sectionName);
                                    }
                                    else if (matchedSectionName == "NotSupported")
                                    {
                                        profileFolder = pathTokens[pathTokens.Length - 2];
                                        if (dimsInfo != null)
                                        {
                                            if (sectionData.DimsInfoDict == null) sectionData.DimsInfoDict = new Dictionary<string, DimensionInfo>();

                                            sectionData.DimsInfoDict[sectionName] = dimsInfo;
                                            matchedNameDict[sectionName] = (swProfilePath, sectionName);
                                        }

                                        missedNameList.Add(sectionName + " : Profile Not Supported. We only Support USA,AUS,BSI,Canada at the moment.");

                                    }
                                }

                            }
                            else if (matchedSectionName == "NotSupported")
                            {
                                // A "NotSupported" match still tries the dimension fallback, with
                                // the same lookup as above.
                                var profileFolder = pathTokens[pathTokens.Length - 2];
                                var file_region = matchSectionHelper._region;
                                SectionHelper sectionHelper = SectionTypeFactory.GetSectionHelper(file_region, swProfilePath);
                                var dimsInfo = sectionHelper.GetSectionWiseDims(sectionName, "", profileFolder);


                                if (dimsInfo != null)
                                {
                                    if (sectionData.DimsInfoDict == null) sectionData.DimsInfoDict = new Dictionary<string, DimensionInfo>();
                                    sectionData.DimsInfoDict[sectionName] = dimsInfo;
                                    matchedNameDict[sectionName] = (swProfilePath, sectionName);
                                }


                                // The message goes into the missed list whether or not the
                                // dimension fallback worked.
                                missedNameList.Add(sectionName + " : Profile Not Supported. Created fallback from SW.");

                            }
                            else
                            {
                                // Builds the four-part path that GetSections splits and
                                // ResolveSectionIdFromProfileName reads, e.g.
                                // "Type::Orig::Name::Matched".
                                matchedNameDict[sectionName] = (swProfilePath, result.MatchedSectionType + "::" + result.OriginalProfile + "::" + result.SectionName + "::" + matchedSectionName);
                            }

                            // Recorded after every outcome, so a profile that failed to match is
                            // not tried again.
                            checkedWeldmentProfileList.Add(swProfilePath);
                        }

                        structuralMemberDefinition.ReleaseSelectionAccess();
                    }
                }
            }

            // Depth-first step: go to the first sub-feature, else the next sibling sub-feature,
            // else the feature after the owner (or after the current feature when it has no
            // owner), so nested cut list folders are reached.
            for (; featA != null; featA = (Feature)(featA.GetFirstSubFeature() ?? featA.GetNextSubFeature() ?? (featA.GetOwnerFeature() ?? featA).GetNextFeature()))
            {
                if (!list.Contains(featA.GetTypeName2()))
                {
                    list.Add(featA.GetTypeName2());
                }

                if (featA.GetTypeName2() == "CutListFolder")
                {
                    if (!f1)
                    {

                        f1 = true;
                    }
                    // Folders are collected in tree order, and GetSections numbers sections in
                    // that order.
                    cutListFeatures.Add(featA);

                    // If it's the CutListFolder, we'll enumerate through it
                    object TmpVal = null;
                    object TmpVal2 = null;
                    object TmpVal3 = null;
                    object TmpVal4 = null;
                    object TmpVal5 = null;

                    // Get our custom properties
                    CustomPropertyManager customPropMgr = featA.CustomPropertyManager;
                    object specificFeature = featA.GetSpecificFeature2();
                    Type myType = GetType(specificFeature);

                    bodyFolder = (BodyFolder)specificFeature;

                    int cOut = customPropMgr.GetAll3(ref TmpVal, ref TmpVal2, ref TmpVal3, ref TmpVal4, ref TmpVal5);
                    if (featA.IGetFirstSubFeature() != null)
                    {
                        Feature subFeat = featA.IGetFirstSubFeature();
                    }
                }
            }

            // Hands the results back to GetSections, which reads them and adds its own maps.
            sectionData.cutListFeatures = cutListFeatures;
            sectionData.MatchedNameDict = matchedNameDict;
            sectionData.MissedNameList = missedNameList;

            return sectionData;
        }

        /// <summary>
        /// Returns the first solid body whose feature list has a feature with the same name as
        /// feat, or null when the document is not a part or nothing matches. Passing false for the
        /// visible-only flag includes hidden bodies.
        /// </summary>
        public Body2 GetBodyFromFeature(SolidWorks.Interop.sldworks.Feature feat, IModelDoc2 modelDoc)
        {
            var part = modelDoc as PartDoc;
            object[] bodies = (object[])part?.GetBodies2((int)swBodyType_e.swSolidBody, false);
            if (bodies != null)
            {
                foreach (Body2 body in bodies)
                {
                    object[] feats = (object[])body.GetFeatures();
                    foreach (Feature test in feats)
                    {
                        var curFeat = test;
                        if (curFeat != null && curFeat.Name == feat.Name)
                        {
                            return body;
                        }
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// tries to parse the profile name from the feat
        /// </summary>
        /// <param name="feat">a member feature</param>
        /// <returns>returns the profile name</returns>
        public static string TryGetResolvedProfileNameFromFeature(SolidWorks.Interop.sldworks.Feature feat)
        {
            // Returns the first non-blank resolved value among properties whose lowercased name
            // contains one of the keys, e.g. "Description" or "PROFILE_NAME". Unlike
            // GetResolvedProfileNameFromCutLists, it does not require the value to have been
            // resolved and does not trim it.
            string resolvedProfileName = null;
            var customPropMgr = feat.CustomPropertyManager;
            if (customPropMgr != null)
            {
                var keysToCheck = new[] { "description", "desc", "profile", "standard" };
                string[] cpmNames = (string[])customPropMgr.GetNames() ?? Array.Empty<string>();
                foreach (string name in cpmNames)
                {
                    // The check is a case-insensitive substring test, so "Standard Size" matches
                    // the "standard" key.
                    if (keysToCheck.Any(key => name.ToLower().Contains(key)))
                    {                        
                        string val_out, val_res;
                        bool pWasRes;
                        customPropMgr.Get6(name, false, out val_out, out val_res, out pWasRes, out _);
                        if (!string.IsNullOrWhiteSpace(val_res))
                        {
                            resolvedProfileName = val_res;
                            break;
                        }
                    }
                }
            }
            return resolvedProfileName;
        }

        /// <summary>
        /// It uses the data that we got from the cutlist but it tries to make sense from it.
        /// Retrieves the resolved profile name from CutLists associated with the target feature.
        /// Enumerates CutList features, matches bodies from the model with those in the CutList,
        /// and extracts the profile name from the CutList's custom properties.
        /// </summary>
        /// <param name="modelDoc2">The current model document.</param>
        /// <param name="targetFeature">The feature being processed (e.g., a member or extrusion).</param>
        /// <param name="cutListFolders">List of all CutList folder features in the model.</param>
        /// <returns>The resolved profile name found in the CutList properties or null if not found.</returns>
        public static string GetResolvedProfileNameFromCutLists(
            ModelDoc2 modelDoc2,
            Feature targetFeature,
            List<Feature> cutListFolders)
        {
            // Cast to PartDoc to retrieve all solid bodies
            var part = modelDoc2 as PartDoc;
            if (part == null)
                return null;

            // Only visible solid bodies are searched here.
            object[] modelBodies = (object[])part.GetBodies2((int)swBodyType_e.swSolidBody, true);
            if (modelBodies == null)
                return null;

            foreach (Body2 modelBody in modelBodies)
            {
                if (modelBody == null || modelBody.Name == null)
                {
                    continue;
                }

                // The body in the model should contain the target feature name
                if (modelBody.Name.Contains(targetFeature.Name))
                {
                    // Now enumerate CutList folders (each contains BodyFolders)
                    foreach (Feature cutListFolder in cutListFolders)
                    {
                        // Cut list folders that are not body folders, or that have no bodies, are
                        // skipped.
                        BodyFolder bodyFolder = cutListFolder.GetSpecificFeature2() as BodyFolder;
                        if (bodyFolder == null)
                        {
                            continue;
                        }

                        object[] bodies = bodyFolder.GetBodies() as object[];
                        if (bodies == null)
                        {
                            continue;
                        }
                        // Match model body with body in BodyFolder by name
                        foreach (Body2 cutListBody in bodies)
                        {
                            // Needs exact name equality, whereas the outer test only needs the
                            // body name to contain the target feature name.
                            if (cutListBody != null && cutListBody.Name == modelBody.Name)
                            {
                                // Found the matching body; now extract profile name from CustomPropertyManager
                                var customPropMgr = cutListFolder.CustomPropertyManager;
                                if (customPropMgr != null)
                                {
                                    string[] propNames = customPropMgr.GetNames() as string[];
                                    string[] keysToCheck = new[] { "description", "desc", "profile", "profile name", "section", "section name", "designation" };
                                    foreach (string name in propNames ?? Array.Empty<string>())
                                    {
                                        foreach (string key in keysToCheck)
                                        {
                                            if (name.ToLower().Contains(key))
                                            {
                                                string val_out, val_res;
                                                bool pWasRes;
                                                customPropMgr.Get6(name, false, out val_out, out val_res, out pWasRes, out _);
                                                // A value counts only if it was reported as resolved
                                                // and is not blank; it is returned trimmed, so the
                                                // first qualifying property ends the whole search.
                                                if (pWasRes && !string.IsNullOrWhiteSpace(val_res))
                                                    return val_res.Trim();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }
        private void ReadWeldmentData(string weldmentPath, string swProfilePath, ISldWorks App, ModelDoc2 modelDoc2)
        {
            string itemNo = null;
            ModelDoc2 partDoc = null;
            int nErrors = 0;
            int nWarnings = 0;

            // Open part document for the weldment
            partDoc = App.OpenDoc6(weldmentPath, (int)swDocumentTypes_e.swDocPART, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref nErrors, ref nWarnings);

            // Open part file for weldment member profile
            partDoc = App.OpenDoc6(swProfilePath, (int)swDocumentTypes_e.swDocPART, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref nErrors, ref nWarnings);

            // Get all the features in the part
            object[] partFeats = null;
            partFeats = (object[])partDoc.FeatureManager.GetFeatures(true);
            Feature partFeat = null;

            for (int n = 0; n <= partDoc.GetFeatureCount() - 1; n++)
            {
                partFeat = (Feature)partFeats[n];
            }
        }
        /// <summary>
        /// Finds the interop interface type a COM object supports by asking it for each interface
        /// GUID in turn. It returns null when none is supported.
        /// </summary>
        internal static System.Type GetType(object comObject)
        {
            // GetIUnknownForObject adds a reference, so every exit path releases iunknown once.
            IntPtr iunknown = Marshal.GetIUnknownForObject(comObject);

            var candidateTypes = InteropAssembly.GetTypes();
            foreach (System.Type type in candidateTypes)
            {
                Guid guid = type.GUID;

                // Classes and types without a GUID cannot be asked for, so they are skipped.
                if (!type.IsInterface || guid == Guid.Empty)
                    continue;

                IntPtr tmp = IntPtr.Zero;
                Marshal.QueryInterface(iunknown, ref guid, out tmp);

                // The first supported interface in the order GetTypes lists them wins; the pointer
                // returned by QueryInterface is released at once, since only the type is needed.
                if (tmp != IntPtr.Zero)
                {
                    Marshal.Release(tmp);
                    Marshal.Release(iunknown);
                    return type;
                }
            }

            Marshal.Release(iunknown);
            return null;
        }
        /// <summary>
        /// Property names are checked in the order the manager lists them, and for each name every
        /// key is tried. The first property whose name contains a key and whose resolved value is
        /// not blank wins, and null is returned when none does.
        /// </summary>
        public static string GetResolvedProfileName(ModelDoc2 model, Feature cutListFeat)
        {
            var cpm = cutListFeat.CustomPropertyManager;
            var keysToCheck = new[] { "description", "desc", "profile", "profile name" };
            foreach (string name in (string[])cpm.GetNames() ?? new string[0])
            {
                foreach (string key in keysToCheck)
                {
                    if (name.ToLower().Contains(key))
                    {
                        cpm.Get6(name, false,
                                 out _, out string val_res, out _, out _);
                        if (!string.IsNullOrWhiteSpace(val_res)) return val_res;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the section id whose name best fits the profile name, or 0 when the input is
        /// blank, the map is missing or nothing fits. An exact match on the last "::" part comes
        /// first, then a substring match either way, then an exact case-sensitive lookup.
        /// </summary>
        public static int ResolveSectionIdFromProfileName(string resolvedProfileName, SectionData sectionData)
        {
            if (string.IsNullOrWhiteSpace(resolvedProfileName) || sectionData?.SectionNameToId == null)
                return 0;

            // Trimmed and lowercased once, e.g. "  A::B::C::W10X12 " becomes "a::b::c::w10x12",
            // whose last part "w10x12" is the designation.
            string normalized = resolvedProfileName.Trim().ToLowerInvariant();

            // 0) the designation itself (the part after the last "::")
            string designation = normalized.Split(new[] { "::" }, StringSplitOptions.None).Last();
            // With no "::", the designation is the whole normalized name.
            foreach (var kvp in sectionData.SectionNameToId)
            {
                if (kvp.Key.ToLowerInvariant() == designation)
                {
                    return kvp.Value;
                }
            }

            // 1) nejlepší: obsahový import (i když jsou písmena těsně vedle sebe)
            foreach (var kvp in sectionData.SectionNameToId)
            {
                // Either string may contain the other, so a section "w10" would match
                // "a::b::c::w10x12"; the first hit in dictionary enumeration order is returned.
                string key = kvp.Key.ToLowerInvariant();
                if (normalized.Contains(key) || key.Contains(normalized))
                {
                    return kvp.Value;
                }
            }

            // 2) fallbacky
            if (sectionData.SectionNameToId.TryGetValue(resolvedProfileName, out int idDirect))
                return idDirect;

            // Callers treat 0 as "no section", and GetSections does not map bodies that resolve to
            // it.
            return 0;
        }

        /// <summary>
        /// Used for body names before they become keys in BodyNameToSectionId, so names that differ
        /// only in their trailing group collapse into one key.
        /// </summary>
        public static string NormalizeSwName(string name)
        {
            // Null, empty and whitespace names all become the empty string, so such bodies share
            // one key.
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;

            // odstraní uzavírající závorky na konci jména, např. "Tube_10x10[psfffff1osffff011]" -> "Tube_10x10"
            return System.Text.RegularExpressions.Regex.Replace(
                name,
                @"(\(.*?\)|\[.*?\])+$",
                ""
            ).Trim();
        }


    }
}
