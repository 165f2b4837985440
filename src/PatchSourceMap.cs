using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Verse;

namespace RimCrowCompanion
{
    /// <summary>
    /// Maps defName to the patch operations whose xpath names it. Keys are ordinal and
    /// case-sensitive.
    /// </summary>
    public static class PatchSourceMap
    {
        private static readonly Regex XPathDefNameRegex = new Regex(@"defName\s*=\s*[""']([^""']+)[""']", RegexOptions.Compiled);

        private static readonly ConcurrentDictionary<string, ConcurrentBag<PatchInfo>> patchesByDefName =
            new ConcurrentDictionary<string, ConcurrentBag<PatchInfo>>(StringComparer.Ordinal);

        public static void CollectFromRunningMods()
        {
            IEnumerable<ModContentPack> runningMods = LoadedModManager.RunningMods;
            if (runningMods == null) return;

            foreach (ModContentPack mod in runningMods)
            {
                if (mod?.Patches == null) continue;
                foreach (PatchOperation operation in mod.Patches)
                    Collect(mod, operation, null);
            }
        }

        /// <summary>
        /// Returns an empty sequence for an empty or unknown defName.
        /// </summary>
        public static IEnumerable<PatchInfo> Get(string defName)
            => string.IsNullOrEmpty(defName) || !patchesByDefName.TryGetValue(defName, out var bucket) ? Enumerable.Empty<PatchInfo>() : bucket;

        /// <summary>
        /// Walks into the operations of a sequence and the match and nomatch of a FindMod, whose mod
        /// names become the FindMod target of everything inside it.
        /// </summary>
        private static void Collect(ModContentPack mod, PatchOperation operation, string findModTarget)
        {
            if (operation == null) return;

            foreach (PatchOperation nested in ReadField<IEnumerable<PatchOperation>>(operation, "operations") ?? Enumerable.Empty<PatchOperation>())
                Collect(mod, nested, findModTarget);

            IEnumerable<string> findModNames = ReadField<IEnumerable<string>>(operation, "mods");
            if (findModNames != null)
            {
                string target = string.Join(", ", findModNames);
                Collect(mod, ReadField<PatchOperation>(operation, "match"), target);
                Collect(mod, ReadField<PatchOperation>(operation, "nomatch"), target);
            }

            string xpath = ReadField<string>(operation, "xpath");
            if (string.IsNullOrEmpty(xpath)) return;

            string valueText = ReadField<XmlContainer>(operation, "value")?.node?.OuterXml;
            var info = new PatchInfo(mod, operation.GetType().Name, valueText, findModTarget);
            foreach (Match match in XPathDefNameRegex.Matches(xpath))
                patchesByDefName.GetOrAdd(match.Groups[1].Value, _ => new ConcurrentBag<PatchInfo>()).Add(info);
        }

        /// <summary>
        /// The game keeps these fields non-public, so they are read by name.
        /// </summary>
        private static T ReadField<T>(object obj, string fieldName) where T : class
            => AccessTools.Field(obj.GetType(), fieldName)?.GetValue(obj) as T;
    }
}
