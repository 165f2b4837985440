/*
 * Enriches def config-error messages. It reads the def name from the message and finds the def's
 * source asset. It then walks the def's parent chain through DefSourceMap and gathers the patches
 * that PatchSourceMap records for the def and for each ancestor. The results go into
 * DefConfigLogEnrichmentData, and null is returned only when no asset, ancestor or patch was
 * found.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using RimWorld;

namespace RimCrowCompanion
{
    public class DefConfigLogEnricher : ILogEnricher
    {
        public int Priority => 40;

        public bool CanEnrich(LogCaptureContext captureContext)
        {
            return captureContext.Text.StartsWith("Config error in ") || captureContext.Text.StartsWith("Exception in ConfigErrors() of ");
        }

        public ILogEnrichmentData Collect(LogCaptureContext captureContext)
        {
            string defName = TryExtractDefName(captureContext.Text);
            if (string.IsNullOrEmpty(defName)) return null;

            LoadableXmlAsset asset = DefSourceMap.GetAssetByDefName(defName);
            // Collect ancestor chain first so ancestor patches can be picked up too
            var parentChain = BuildParentChain(defName);
            var defNamesToCheck = new List<string> { defName };
            defNamesToCheck.AddRange(parentChain.Select(p => p.defName));

            // Each patch is paired with the def name it was found under. The pairs are then
            // reduced to the first per package ID, operation type and def name.
            var potentialPatches = defNamesToCheck
                .SelectMany(def => PatchSourceMap.Get(def).Select(p => (def: def, patch: p)))
                .GroupBy(x => (x.patch.Mod?.PackageId ?? "", x.patch.OperationType ?? "", x.def))
                .Select(g => g.First())
                .ToList();

            if (asset == null && parentChain.Count == 0 && potentialPatches.Count == 0) return null;

            return new DefConfigLogEnrichmentData(defName, asset, parentChain, potentialPatches);
        }

        private static string TryExtractDefName(string text)
        {
            // 16 and 31 are the lengths of the two prefixes accepted by CanEnrich, so the name
            // starts right after the prefix and ends at the next colon. Example: "Config error in
            // Steel: missing label" gives "Steel". No colon, or a colon right at the start
            // position, gives null.
            int startIdx = text.StartsWith("Config error in ") ? 16 : 31;
            int endIdx = text.IndexOf(':', startIdx);
            if (endIdx <= startIdx) return null;
            return text.Substring(startIdx, endIdx - startIdx).Trim();
        }

        /// <summary>
        /// Level 0 is the direct parent. Example: def A whose parent is B, whose parent is C, gives
        /// [(B,0),(C,1)]. The visited set stops a loop such as A→B→A after adding B, and at most
        /// maxDepth ancestors are returned.
        /// </summary>
        private static List<(string defName, LoadableXmlAsset asset, int level)> BuildParentChain(string defName, int maxDepth = 10)
        {
            var chain = new List<(string, LoadableXmlAsset, int)>();
            var visited = new HashSet<string>(StringComparer.Ordinal) { defName };
            string currentDef = defName;
            int level = 0;
            while (level < maxDepth)
            {
                string parentName = DefSourceMap.GetParentNameByDefName(currentDef);
                if (string.IsNullOrEmpty(parentName) || !visited.Add(parentName))
                    break;

                chain.Add((parentName, DefSourceMap.GetAssetByDefName(parentName), level));
                currentDef = parentName;
                level++;
            }
            return chain;
        }
    }
}
