// Stand-in for RimWorld/Unity: running mods, their assemblies, XML assets and types.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;

namespace Verse
{
    public class ModContentPack
    {
        private readonly DirectoryInfo rootDirInt;
        private readonly string packageId;
        private readonly string name;
        private readonly List<PatchOperation> patches = new List<PatchOperation>();
        public ModAssemblyHandler assemblies = new ModAssemblyHandler();

        /// <summary>
        /// Loads the mod's Assemblies/*.dll and reads its Patches/*.xml.
        /// </summary>
        public ModContentPack(DirectoryInfo directory, string packageId, string name)
        {
            rootDirInt = directory;
            this.packageId = packageId;
            this.name = name;

            string assembliesDir = Path.Combine(RootDir, "Assemblies");
            if (Directory.Exists(assembliesDir))
            {
                foreach (string file in Directory.GetFiles(assembliesDir, "*.dll"))
                    assemblies.loadedAssemblies.Add(Assembly.LoadFrom(file));
            }

            string patchesDir = Path.Combine(RootDir, "Patches");
            if (Directory.Exists(patchesDir))
            {
                // Only files directly in Patches are read, and only their top-level Operation
                // elements. The game also reads patch files in subfolders.
                foreach (string file in Directory.GetFiles(patchesDir, "*.xml"))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(file);
                    foreach (XmlNode node in doc.DocumentElement.SelectNodes("Operation"))
                        patches.Add((PatchOperation)DirectXmlToObject.ObjectFromXml(node, typeof(PatchOperation)));
                }
            }
        }

        public string Name => name;

        public string PackageId => packageId.ToLowerInvariant();

        public string PackageIdPlayerFacing => packageId;

        public string RootDir => rootDirInt.FullName;

        public string FolderName => rootDirInt.Name;

        public bool IsOfficialMod => PackageId.StartsWith("ludeon.", StringComparison.Ordinal);

        public IEnumerable<PatchOperation> Patches => patches;
    }

    public class ModAssemblyHandler
    {
        public List<Assembly> loadedAssemblies = new List<Assembly>();
    }

    public class LoadableXmlAsset
    {
        public string name;
        public ModContentPack mod;
        public XmlDocument xmlDoc = new XmlDocument();
        private readonly string fullFolderPath;

        public LoadableXmlAsset(string name, string fullFolderPath, string contents)
        {
            this.name = name;
            this.fullFolderPath = fullFolderPath;
            xmlDoc.LoadXml(contents);
        }

        public string FullFilePath => Path.Combine(fullFolderPath, name);
    }

    public static class LoadedModManager
    {
        private static readonly List<ModContentPack> runningMods = new List<ModContentPack>();
        private static readonly Dictionary<Type, Mod> runningModClasses = new Dictionary<Type, Mod>();

        public static IEnumerable<ModContentPack> RunningMods => runningMods;

        public static List<ModContentPack> RunningModsListForReading => runningMods;

        public static IEnumerable<Mod> ModHandles => runningModClasses.Values;

        public static T GetMod<T>() where T : Mod
        {
            return runningModClasses.TryGetValue(typeof(T), out Mod mod) ? (T)mod : null;
        }

        /// <summary>
        /// Constructs every non-abstract Mod subclass of the running mods' assemblies with its mod.
        /// </summary>
        public static void CreateModClasses()
        {
            foreach (ModContentPack mod in runningMods)
            {
                foreach (Type type in mod.assemblies.loadedAssemblies.SelectMany(assembly => assembly.GetTypes()))
                {
                    if (typeof(Mod).IsAssignableFrom(type) && !type.IsAbstract)
                        runningModClasses[type] = (Mod)Activator.CreateInstance(type, mod);
                }
            }
        }

        /// <summary>
        /// Applies every running mod's patch operations to the unified document, in load order.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyPatches(XmlDocument xmlDoc, Dictionary<XmlNode, LoadableXmlAsset> assetlookup)
        {
            // Each Apply's result is dropped and assetlookup is unused. The game logs an error for
            // an operation that reports failure.
            foreach (PatchOperation operation in runningMods.SelectMany(mod => mod.Patches))
                operation.Apply(xmlDoc);
        }
    }

    public static class GenTypes
    {
        public static IEnumerable<Type> AllTypes =>
            typeof(GenTypes).Assembly.GetTypes().Concat(
                LoadedModManager.RunningMods.SelectMany(mod => mod.assemblies.loadedAssemblies).Distinct().SelectMany(assembly => assembly.GetTypes()));

        public static bool IsDef(Type type)
        {
            return typeof(Def).IsAssignableFrom(type);
        }

        internal static Type GetTypeInAnyAssembly(string typeName)
        {
            return AllTypes.FirstOrDefault(type => type.FullName == typeName || type.Name == typeName);
        }
    }
}
