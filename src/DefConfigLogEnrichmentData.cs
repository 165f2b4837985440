/*
 * Gathers the mods and files behind a failing def for log enrichment: the XML asset that declared
 * it, the assets along its parent chain, and the patches aimed at it. The constructor stores these
 * once, and both iterator methods read them lazily in the same order: source, then parents, then
 * patches.
 */
using HarmonyLib;
using System.Collections.Generic;
using Verse;

namespace RimCrowCompanion {
    public class DefConfigLogEnrichmentData : ILogEnrichmentData {
        private readonly string defName;
        private readonly LoadableXmlAsset sourceAsset;
        private readonly List<(string defName, LoadableXmlAsset asset, int level)> parentChain;
        private readonly List<(string targetDefName, PatchInfo patch)> patches;

        public DefConfigLogEnrichmentData(string defName, LoadableXmlAsset sourceAsset, List<(string defName, LoadableXmlAsset asset, int level)> parentChain, List<(string targetDefName, PatchInfo patch)> patches) {
            this.defName = defName;
            this.sourceAsset = sourceAsset;
            this.parentChain = parentChain;
            this.patches = patches;
        }

        public string InferredType => "DefConfigError";

        /// <summary>
        /// Ids come in source, parent, patch order, and empty results are skipped. Nothing is
        /// deduplicated, so a mod that supplied both the def and a patch is yielded twice.
        /// </summary>
        public IEnumerable<string> GetInvolvedModIds() {
            // Track who provided the source XML
            string sourceModId = RimCrowConstants.TryGetModId(sourceAsset?.mod);
            if (!string.IsNullOrEmpty(sourceModId))
                yield return sourceModId;

            // Track who provided the parents
            foreach (var parent in parentChain) {
                string modId = RimCrowConstants.TryGetModId(parent.asset?.mod);
                if (!string.IsNullOrEmpty(modId))
                    yield return modId;
            }

            // Track who provided the patches
            foreach (var p in patches) {
                string modId = RimCrowConstants.TryGetModId(p.patch.Mod);
                if (!string.IsNullOrEmpty(modId))
                    yield return modId;
            }
        }

        /// <summary>
        /// Source and parents contribute real file paths. Patches have no path here, so each gets a
        /// synthetic entry instead; for example, target "Wall" with a null operation type gives
        /// "patch:Wall:PatchOperation".
        /// </summary>
        public IEnumerable<string> GetRelatedFiles() {
            if (!string.IsNullOrEmpty(sourceAsset?.FullFilePath))
                yield return sourceAsset.FullFilePath;

            foreach (var parent in parentChain) {
                if (!string.IsNullOrEmpty(parent.asset?.FullFilePath))
                    yield return parent.asset.FullFilePath;
            }

            foreach (var p in patches) {
                string patchType = p.patch.OperationType ?? "PatchOperation";
                yield return $"patch:{p.targetDefName}:{patchType}";
            }

            // Fallback if there is neither a source asset nor any patch
            if (patches.Count == 0 && sourceAsset == null)
                yield return $"def:{defName}";
        }
    }
}
