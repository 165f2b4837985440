/*
 * Records, for each defName, the XML asset it was loaded from and optionally its parent name, and
 * answers lookups for both. Both maps are concurrent and compare names by exact, case-sensitive
 * ordinal match.
 */
using System;
using System.Collections.Concurrent;
using Verse;

namespace RimCrowCompanion
{
    public static class DefSourceMap
    {
        private static readonly ConcurrentDictionary<string, LoadableXmlAsset> assetByDefName =
            new ConcurrentDictionary<string, LoadableXmlAsset>(StringComparer.Ordinal);

        private static readonly ConcurrentDictionary<string, string> parentByDefName =
            new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        public static void Add(string defName, LoadableXmlAsset asset, string parentName = null)
        {
            if (string.IsNullOrEmpty(defName) || asset == null) return;

            // TryAdd keeps the first asset stored for a defName, so later calls with the same name
            // leave it unchanged. The parent name follows the same first-wins rule.
            assetByDefName.TryAdd(defName, asset);

            if (!string.IsNullOrEmpty(parentName))
                parentByDefName.TryAdd(defName, parentName);
        }

        /// <summary>
        /// Returns null for a null or empty name, or for a name that was never added.
        /// </summary>
        public static LoadableXmlAsset GetAssetByDefName(string defName)
            => string.IsNullOrEmpty(defName) || !assetByDefName.TryGetValue(defName, out var asset) ? null : asset;

        public static string GetParentNameByDefName(string defName)
            => string.IsNullOrEmpty(defName) || !parentByDefName.TryGetValue(defName, out var parent) ? null : parent;
    }
}
