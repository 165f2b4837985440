/*
 * Attaches the XML asset being loaded to any log message raised while XmlSourceTracker reports
 * one. The enricher reads the current asset and def root from the tracker and shortens the asset
 * path so it is relative to the mod folder. It then wraps the mod, the path and the root node name
 * in XmlLogEnrichmentData.
 */
using System;
using System.Collections.Generic;
using Verse;
using RimWorld;

namespace RimCrowCompanion
{
    public class XmlLogEnricher : ILogEnricher
    {
        public int Priority => 50;

        /// <summary>
        /// The message text is not checked; the only condition is whether an asset is being tracked
        /// when the message is logged.
        /// </summary>
        public bool CanEnrich(LogCaptureContext captureContext) => XmlSourceTracker.Peek() != null;

        public ILogEnrichmentData Collect(LogCaptureContext captureContext)
        {
            var currentAsset = XmlSourceTracker.Peek();
            if (currentAsset == null) return null;

            string relativePath = currentAsset.FullFilePath ?? currentAsset.name ?? "";
            // Example: with RootDir "/mods/Foo" and path "/mods/Foo/Defs/Things.xml", the result
            // is "Defs/Things.xml". A path outside the mod folder is kept whole.
            if (currentAsset.mod != null && !string.IsNullOrEmpty(relativePath) && relativePath.StartsWith(currentAsset.mod.RootDir))
                relativePath = relativePath.Substring(currentAsset.mod.RootDir.Length).TrimStart('\\', '/');
                
            string rootNode = XmlSourceTracker.CurrentDefRoot?.Name ?? "";
            
            return new XmlLogEnrichmentData(currentAsset.mod, relativePath, rootNode);
        }
    }

    public class XmlLogEnrichmentData : ILogEnrichmentData
    {
        private readonly ModContentPack mod;
        private readonly string relativePath;
        private readonly string rootNode;

        public XmlLogEnrichmentData(ModContentPack mod, string relativePath, string rootNode)
        {
            this.mod = mod;
            this.relativePath = relativePath;
            this.rootNode = rootNode;
        }

        public string InferredType => "XMLSyntaxError";

        public IEnumerable<string> GetInvolvedModIds()
        {
            if (mod == null) yield break;
            string modId = RimCrowConstants.TryGetModId(mod);
            if (!string.IsNullOrEmpty(modId)) yield return modId;
        }

        /// <summary>
        /// Yields at most one entry: the relative path, or a "&lt;root:Name&gt;" placeholder when
        /// the path is empty, or nothing when both are empty.
        /// </summary>
        public IEnumerable<string> GetRelatedFiles()
        {
            if (!string.IsNullOrEmpty(relativePath))
                yield return relativePath;
            else if (!string.IsNullOrEmpty(rootNode))
                yield return $"<root:{rootNode}>";
        }
    }
}
