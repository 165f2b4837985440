// Stand-in for RimWorld/Unity: the XML loader, its cross-references and the mods' patch operations.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;

// The patch operations' fields are filled by the XML loader.
#pragma warning disable CS0649

namespace Verse
{
    public static class DirectXmlLoader
    {
        /// <summary>
        /// Null for an abstract node; otherwise the def of the type that the node names. No parent is
        /// merged in.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Def DefFromNode(XmlNode node, LoadableXmlAsset loadingAsset)
        {
            if (string.Equals(node.Attributes?["Abstract"]?.Value, "True", StringComparison.OrdinalIgnoreCase))
                return null;

            Type defType = GenTypes.GetTypeInAnyAssembly(node.Name);
            if (defType == null || !GenTypes.IsDef(defType))
            {
                Log.Error("Type " + node.Name + " is not a Def type or could not be found, in file " + loadingAsset?.name);
                return null;
            }

            Def def = (Def)DirectXmlToObject.ObjectFromXml(node, defType);
            def.modContentPack = loadingAsset?.mod;
            return def;
        }
    }

    public static class DirectXmlToObject
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ValidateListNode(XmlNode listEntryNode, XmlNode listRootNode, Type listItemType)
        {
            // Only comment nodes are skipped. The game also logs and skips raw text and entries
            // not named li.
            return listEntryNode.NodeType != XmlNodeType.Comment;
        }

        /// <summary>
        /// Each child element fills the field of its name; a Class attribute picks the subclass.
        /// </summary>
        internal static object ObjectFromXml(XmlNode xmlRoot, Type type)
        {
            string className = xmlRoot.Attributes?["Class"]?.Value;
            if (className != null)
                type = GenTypes.GetTypeInAnyAssembly(className) ?? type;

            object obj = Activator.CreateInstance(type);
            foreach (XmlNode child in xmlRoot.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element)
                    continue;

                FieldInfo field = type.GetField(child.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null)
                {
                    Log.Error("XML error: " + child.Name + " doesn't correspond to any field in type " + type.Name + ". Context: " + xmlRoot.OuterXml);
                    continue;
                }

                if (GenTypes.IsDef(field.FieldType))
                    DirectXmlCrossRefLoader.RegisterWantedCrossRef(field.FieldType, child.InnerText, field.Name, def => field.SetValue(obj, def));
                else
                    field.SetValue(obj, ValueFromXml(child, field.FieldType));
            }
            return obj;
        }

        private static object ValueFromXml(XmlNode node, Type type)
        {
            string text = node.InnerText.Trim();
            if (type == typeof(string))
                return node.InnerText;
            if (type == typeof(Type))
                return GenTypes.GetTypeInAnyAssembly(text);
            if (type == typeof(XmlContainer))
                return new XmlContainer { node = node };
            if (type.IsEnum)
                return Enum.Parse(type, text);
            if (type.IsPrimitive)
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type itemType = type.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(type);
                foreach (XmlNode entry in node.ChildNodes)
                {
                    if (!ValidateListNode(entry, node, itemType))
                        continue;

                    if (GenTypes.IsDef(itemType))
                        DirectXmlCrossRefLoader.RegisterWantedCrossRef(itemType, entry.InnerText, node.Name, def => list.Add(def));
                    else
                        list.Add(ValueFromXml(entry, itemType));
                }
                return list;
            }

            return ObjectFromXml(node, type);
        }
    }

    public static class DirectXmlCrossRefLoader
    {
        private static readonly List<(Type defType, string defName, string wanter, Action<Def> assign)> wantedRefs =
            new List<(Type defType, string defName, string wanter, Action<Def> assign)>();

        internal static void RegisterWantedCrossRef(Type defType, string defName, string wanter, Action<Def> assign)
        {
            if (!string.IsNullOrWhiteSpace(defName))
                wantedRefs.Add((defType, defName.Trim(), wanter, assign));
        }

        /// <summary>
        /// Looks each wanted def up by type and name once all defs are loaded; one that is missing is logged.
        /// </summary>
        public static void ResolveAllWantedCrossReferences()
        {
            foreach (var wanted in wantedRefs)
            {
                MethodInfo getNamed = typeof(DefDatabase<>).MakeGenericType(wanted.defType).GetMethod("GetNamedSilentFail");
                Def def = (Def)getNamed.Invoke(null, new object[] { wanted.defName });
                if (def == null)
                    Log.Error("Could not resolve cross-reference to " + wanted.defType + " named " + wanted.defName + " (wanter=" + wanted.wanter + ")");
                else
                    wanted.assign(def);
            }
            wantedRefs.Clear();
        }
    }

    public class XmlContainer
    {
        public XmlNode node;
    }

    public abstract class PatchOperation
    {
        public abstract bool Apply(XmlDocument xml);
    }

    public abstract class PatchOperationPathed : PatchOperation
    {
        protected string xpath;
    }

    public class PatchOperationAdd : PatchOperationPathed
    {
        protected XmlContainer value;

        /// <summary>
        /// Appends the value's children to every node that the xpath selects.
        /// </summary>
        public override bool Apply(XmlDocument xml)
        {
            List<XmlNode> targets = xml.SelectNodes(xpath).Cast<XmlNode>().ToList();
            foreach (XmlNode target in targets)
            {
                // The value is always appended. The game's Add also has an order field that can
                // prepend it instead.
                foreach (XmlNode child in value.node.ChildNodes)
                    target.AppendChild(xml.ImportNode(child, true));
            }
            return targets.Count > 0;
        }
    }

    public class PatchOperationSequence : PatchOperation
    {
        private List<PatchOperation> operations;

        public override bool Apply(XmlDocument xml)
        {
            return operations.All(operation => operation.Apply(xml));
        }
    }

    public class PatchOperationFindMod : PatchOperation
    {
        private List<string> mods;
        private PatchOperation match;
        private PatchOperation nomatch;

        /// <summary>
        /// Applies match when a running mod's name is listed, else nomatch.
        /// </summary>
        public override bool Apply(XmlDocument xml)
        {
            bool found = mods.Any(name => LoadedModManager.RunningMods.Any(mod => mod.Name == name));
            PatchOperation operation = found ? match : nomatch;
            return operation == null || operation.Apply(xml);
        }
    }
}
