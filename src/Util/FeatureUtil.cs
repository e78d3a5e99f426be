/*
 * Finds the first part body whose features match a target feature, either by the same name or by a
 * name the target's name contains.
 */
using SolidWorks.Interop.sldworks;
using System;
using System.Linq;

namespace EvneRia.Util
{
    public class FeatureUtil
    {
        public static Body2 FindFirstOwnedBody(Feature targetFeature, Body2[] partBodies)
        {
            if (targetFeature == null || partBodies == null) return null;

            foreach (var body in partBodies)
            {
                var bodyFeatures = body.GetFeatures() as object[];
                if (bodyFeatures == null) continue;

                foreach (Feature f in bodyFeatures)
                {
                    if (f != null && f.Name == targetFeature.Name) return body;

                    // This substring match also accepts a body feature whose name is only part of
                    // the target's name; for example, "Boss" matches a target named
                    // "Boss-Extrude1".
                    if (targetFeature.Name.Contains(f?.Name)) return body;
                }
            }
            return null;
        }

    }
}
