/*
 * Turns unresolved cross-reference log messages into diagnostic data. CrossRefLogEnricher accepts
 * two message forms and pulls the missing name or load ID out of the text. For a named target it
 * reads the XML locations stored under that token in XmlBuckets and maps each one to its source
 * asset through DefSourceMap. It then searches PatchSourceMap for patches on the same root def
 * whose value text mentions the token. The resulting CrossRefUsage and CrossRefPatch records are
 * wrapped in CrossRefLogEnrichmentData, which reports the mod IDs and file references they imply;
 * a load-ID target skips the lookups and carries only its token.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using RimWorld;

namespace RimCrowCompanion
{
    /// <summary>
    /// 跨模块交叉引用诊断 Enricher
    /// </summary>
    public class CrossRefLogEnricher : ILogEnricher
    {
        /// <summary>
        /// The pipeline tries lower values first, so this runs after the config-error enricher (40)
        /// and before the XML enricher (50).
        /// </summary>
        public int Priority => 45;

        /// <summary>
        /// The cross-reference form has to start the message, while the load-ID form may appear
        /// anywhere in it.
        /// </summary>
        public bool CanEnrich(LogCaptureContext captureContext)
        {
            return captureContext.Text
                .StartsWith("Could not resolve cross-reference to")
                || captureContext.Text.Contains("Could not resolve reference to object with loadID");
        }

        public ILogEnrichmentData Collect(LogCaptureContext captureContext)
        {
            // For the load-ID form isLoadIdTarget comes back true, and the XML and patch lookups
            // below are skipped.
            var targetToken = TryExtractCrossRefTarget(captureContext.Text, out var isLoadIdTarget);
            // Returning null when there is no token lets the pipeline move on to the next
            // enricher.
            if (string.IsNullOrEmpty(targetToken)) return null;

            var localUsages = new List<CrossRefUsage>();
            var crossPatches = new List<CrossRefPatch>();

            if (!isLoadIdTarget)
            {
                foreach (var snapshot in XmlBuckets.Get(targetToken))
                {
                    var rootDefName = snapshot.RootDefName;
                    // A snapshot without a root def name still becomes a usage with a null mod and
                    // file, so its node path is kept.
                    var asset = !string.IsNullOrEmpty(rootDefName) ? DefSourceMap.GetAssetByDefName(rootDefName) : null;
                    localUsages.Add(new CrossRefUsage(
                        asset?.mod,
                        asset?.FullFilePath ?? asset?.name,
                        snapshot.NodePath,
                        rootDefName
                    ));
                }

                foreach (var usage in localUsages)
                {
                    if (string.IsNullOrEmpty(usage.RootDefName)) continue;

                    // A patch is kept only if its value text contains the token, ignoring case.
                    // Matches are then reduced to the first one per package ID, operation type and
                    // find-mod target. The reduction runs separately for each usage, not across
                    // usages, and a missing operation type is later reported as "PatchOperation".
                    var potentialPatches = PatchSourceMap.Get(usage.RootDefName)
                        .Where(p => !string.IsNullOrEmpty(p.ValueText) && p.ValueText.IndexOf(targetToken, StringComparison.OrdinalIgnoreCase) >= 0)
                        .GroupBy(p => (p.Mod?.PackageId ?? "", p.OperationType ?? "", p.FindModTarget ?? ""))
                        .Select(g => g.First());

                    foreach (var patch in potentialPatches)
                    {
                        crossPatches.Add(new CrossRefPatch(usage.RootDefName, patch.Mod, patch.OperationType ?? "PatchOperation", patch.FindModTarget));
                    }
                }
            }

            // A named target with no usages and no patches yields null. A load-ID target always
            // yields data, even when it is empty.
            if (localUsages.Count == 0 && crossPatches.Count == 0 && !isLoadIdTarget)
                return null;

            return new CrossRefLogEnrichmentData(targetToken, localUsages, crossPatches, isLoadIdTarget);
        }

        /// <summary>
        /// The " named " marker is checked first and must match case exactly; "loadID " is tried
        /// only when it is absent, and matches in any case. Example: "Could not resolve
        /// cross-reference to ThingDef named Steel" gives "Steel" with isLoadIdTarget false.
        /// </summary>
        private static string TryExtractCrossRefTarget(string text, out bool isLoadIdTarget)
        {
            isLoadIdTarget = false;
            if (string.IsNullOrEmpty(text))
                return null;

            const string namedMarker = " named ";
            int namedIndex = text.IndexOf(namedMarker, StringComparison.Ordinal);
            if (namedIndex >= 0)
            {
                return ExtractCrossRefToken(text, namedIndex + namedMarker.Length);
            }

            const string loadIdMarker = "loadID ";
            int loadIdIndex = text.IndexOf(loadIdMarker, StringComparison.OrdinalIgnoreCase);
            if (loadIdIndex >= 0)
            {
                isLoadIdTarget = true;
                return ExtractCrossRefToken(text, loadIdIndex + loadIdMarker.Length);
            }

            return null;
        }

        /// <summary>
        /// The token runs from startIndex to the first space, line break, comma, semicolon, closing
        /// parenthesis or closing bracket, or else to the end of the text. Example: "...loadID
        /// Thing_Human12, ..." yields "Thing_Human12". A start at or past the end of the text
        /// yields null.
        /// </summary>
        private static string ExtractCrossRefToken(string text, int startIndex)
        {
            if (startIndex < 0 || startIndex >= text.Length)
                return null;

            int endIndex = text.IndexOfAny(new[] { ' ', '\n', '\r', ',', ';', ')', ']' }, startIndex);
            if (endIndex < 0)
                endIndex = text.Length;

            string token = text.Substring(startIndex, endIndex - startIndex).Trim();
            return string.IsNullOrEmpty(token) ? null : token;
        }
    }

    public class CrossRefUsage
    {
        public CrossRefUsage(ModContentPack mod, string filePath, string nodePath, string rootDefName)
        {
            Mod = mod;
            FilePath = filePath;
            NodePath = nodePath;
            RootDefName = rootDefName;
        }

        public ModContentPack Mod { get; }
        public string FilePath { get; }
        public string NodePath { get; }
        public string RootDefName { get; }
    }

    public class CrossRefPatch
    {
        public CrossRefPatch(string targetDefName, ModContentPack mod, string opType, string findModTarget)
        {
            TargetDefName = targetDefName;
            Mod = mod;
            OpType = opType;
            FindModTarget = findModTarget;
        }
        public string TargetDefName { get; }
        public ModContentPack Mod { get; }
        public string OpType { get; }
        public string FindModTarget { get; }
    }

    public class CrossRefLogEnrichmentData : ILogEnrichmentData
    {
        private readonly string targetToken;
        private readonly List<CrossRefUsage> usages;
        private readonly List<CrossRefPatch> patches;
        private readonly bool isLoadIdTarget;

        public CrossRefLogEnrichmentData(string targetToken, List<CrossRefUsage> usages,
            List<CrossRefPatch> patches, bool isLoadIdTarget)
        {
            this.targetToken = targetToken;
            this.usages = usages;
            this.patches = patches;
            this.isLoadIdTarget = isLoadIdTarget;
        }

        public string InferredType => "CrossRefError";

        /// <summary>
        /// IDs come in usage order and then patch order, and mods without an ID are skipped;
        /// duplicates are not removed here.
        /// </summary>
        public IEnumerable<string> GetInvolvedModIds()
        {
            foreach (var usage in usages)
            {
                string modId = RimCrowConstants.TryGetModId(usage.Mod);
                if (!string.IsNullOrEmpty(modId)) yield return modId;
            }

            foreach (var patch in patches)
            {
                string modId = RimCrowConstants.TryGetModId(patch.Mod);
                if (!string.IsNullOrEmpty(modId)) yield return modId;
            }
        }

        /// <summary>
        /// A usage can yield both its file path and an "xref:token:nodePath" entry, and each patch
        /// yields "patch:def:operation". The "loadID:token" entry appears only when nothing else
        /// was found, so a load-ID result from Collect still names its token.
        /// </summary>
        public IEnumerable<string> GetRelatedFiles()
        {
            foreach (var usage in usages)
            {
                if (!string.IsNullOrEmpty(usage.FilePath))
                    yield return usage.FilePath;
                if (!string.IsNullOrEmpty(usage.NodePath))
                    yield return $"xref:{targetToken}:{usage.NodePath}";
            }
            foreach (var patch in patches)
            {
                yield return $"patch:{patch.TargetDefName}:{patch.OpType}";
            }
            if (isLoadIdTarget && usages.Count == 0 && patches.Count == 0)
            {
                yield return $"loadID:{targetToken}";
            }
        }
    }
}
