using System.Collections.Generic;
using System.Xml;
using Verse;

namespace RimCrowCompanion
{
    /// <summary>
    /// Per-thread stacks of the asset and def root being loaded. Each Push needs one matching Pop.
    /// </summary>
    public static class XmlSourceTracker
    {
        /// <summary>
        /// ThreadStatic fields start null on every thread, so Push creates the stacks lazily.
        /// </summary>
        [System.ThreadStatic]
        private static Stack<LoadableXmlAsset> assetStack;
        [System.ThreadStatic]
        private static Stack<XmlNode> defRootStack;

        public static void Push(LoadableXmlAsset asset, XmlNode defRoot)
        {
            // Pushes even a null asset or node, so the matching Pop never removes the enclosing
            // entry and both stacks stay at the same depth.
            if (assetStack == null) assetStack = new Stack<LoadableXmlAsset>();
            if (defRootStack == null) defRootStack = new Stack<XmlNode>();

            assetStack.Push(asset);
            defRootStack.Push(defRoot);
        }

        /// <summary>
        /// Popping empty or uncreated stacks does nothing.
        /// </summary>
        public static void Pop()
        {
            if (assetStack != null && assetStack.Count > 0)
                assetStack.Pop();

            if (defRootStack != null && defRootStack.Count > 0)
                defRootStack.Pop();
        }

        public static LoadableXmlAsset Peek()
            => assetStack != null && assetStack.Count > 0 ? assetStack.Peek() : null;

        public static XmlNode CurrentDefRoot
            => defRootStack != null && defRootStack.Count > 0 ? defRootStack.Peek() : null;
    }
}
