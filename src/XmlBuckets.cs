/*
 * Collects, under each defName, snapshots of XML nodes recorded against it. Each snapshot holds
 * the nearest ancestor defName and a slash-separated path from the document root. Add builds a
 * snapshot and stores it, and Get returns the stored snapshots. Buckets are concurrent bags, so
 * adds may come from several threads and insertion order is not kept.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace RimCrowCompanion
{
    public static class XmlBuckets
    {
        public readonly struct UsageSnapshot
        {
            public string RootDefName { get; }
            public string NodePath { get; }

            public UsageSnapshot(string rootDefName, string nodePath)
            {
                RootDefName = rootDefName;
                NodePath = nodePath;
            }
        }

        private static readonly ConcurrentDictionary<string, ConcurrentBag<UsageSnapshot>> nodesByDefName =
            new ConcurrentDictionary<string, ConcurrentBag<UsageSnapshot>>(StringComparer.Ordinal);

        public static void Add(string defName, XmlNode listRootNode)
        {
            if (string.IsNullOrWhiteSpace(defName) || listRootNode == null) return;

            // Keys are trimmed, so " Steel " and "Steel" share a bucket. Get trims the same way.
            string trimmedDef = defName.Trim();
            var snapshot = BuildSnapshot(listRootNode);
            var bucket = nodesByDefName.GetOrAdd(trimmedDef, _ => new ConcurrentBag<UsageSnapshot>());
            bucket.Add(snapshot);
        }

        public static IEnumerable<UsageSnapshot> Get(string defName)
        {
            if (string.IsNullOrWhiteSpace(defName))
                return Enumerable.Empty<UsageSnapshot>();

            // Returns an empty sequence for a blank name or one that has no bucket.
            return nodesByDefName.TryGetValue(defName.Trim(), out var bucket)
                ? bucket
                : Enumerable.Empty<UsageSnapshot>();
        }

        private static UsageSnapshot BuildSnapshot(XmlNode node)
        {
            return new UsageSnapshot(GetRootDefName(node), GetXmlNodePath(node));
        }

        /// <summary>
        /// Walks up from the node itself and returns the first element whose child defName element
        /// has non-blank trimmed text. A defName attribute is not checked here. Returns null once
        /// the document is reached.
        /// </summary>
        private static string GetRootDefName(XmlNode node)
        {
            var n = node;
            while (n != null && n.NodeType != XmlNodeType.Document)
            {
                string val = n["defName"]?.InnerText?.Trim();
                if (!string.IsNullOrEmpty(val))
                    return val;
                n = n.ParentNode;
            }
            return null;
        }

        /// <summary>
        /// Collects names from the node up to the document element, then reverses them into
        /// root-first order. Where a defName is found, the attribute value is preferred over the
        /// untrimmed child text. For example, Defs, then ThingDef with child defName Steel, then
        /// comps gives "Defs/ThingDef[defName=Steel]/comps".
        /// </summary>
        private static string GetXmlNodePath(XmlNode node)
        {
            var parts = new List<string>();
            var n = node;

            while (n != null && n.NodeType != XmlNodeType.Document)
            {
                string name = n.Name;
                string attrDef = n.Attributes?["defName"]?.Value;
                string childDef = n["defName"]?.InnerText;
                string defName = !string.IsNullOrEmpty(attrDef) ? attrDef : childDef;

                if (!string.IsNullOrEmpty(defName))
                    name = $"{name}[defName={defName}]";

                parts.Add(name);

                n = n.ParentNode;
            }

            parts.Reverse();
            return string.Join("/", parts);
        }
    }
}
