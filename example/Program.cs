// The example host: does RimWorld's part for a list of mod folders, in the order the game does it.
//   dotnet run --project example -- -savedatafolder=DIR MODFOLDER... [--settings [--click LABEL]... [--slider N]] < game-log.txt
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using UnityEngine;
using Verse;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// The prefixes that start a new log entry. They are tried in array order and compared
        /// ordinally, so the case must match: "ERROR: x" starts an entry, but "error: x" continues
        /// the one before it.
        /// </summary>
        private static readonly string[] LogLineStarts = { "ERROR:", "WARNING:", "MESSAGE:", "UNITY:" };

        /// <summary>
        /// The steps run in a fixed order. Mods must be in the running list before
        /// CreateModClasses, which reads that list. All defs and their cross-references must be
        /// loaded before the static constructors run, and those run before the settings windows.
        /// </summary>
        public static void Main(string[] args)
        {
            bool showSettings = false;
            List<string> modFolders = new List<string>();
            // --click and --slider each take the next argument, so they need a value after them.
            // -savedatafolder= is skipped here because GenFilePaths reads it from the process's
            // command line. Any other argument, including an unknown flag, is taken as a mod
            // folder.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--settings")
                    showSettings = true;
                else if (args[i] == "--click")
                    Listing_Standard.clickedLabels.Add(args[++i]);
                else if (args[i] == "--slider")
                    Listing_Standard.sliderInput = float.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (!args[i].StartsWith("-savedatafolder=", StringComparison.OrdinalIgnoreCase))
                    modFolders.Add(args[i]);
            }

            // 1. The running mods, in load order.
            foreach (string folder in modFolders)
            {
                XmlDocument about = new XmlDocument();
                about.Load(Path.Combine(folder, "About", "About.xml"));
                XmlElement meta = about.DocumentElement;
                // Mods are added in command-line order, which becomes the load order. About.xml
                // must have packageId and name elements directly under its root.
                LoadedModManager.RunningModsListForReading.Add(
                    new ModContentPack(new DirectoryInfo(folder), meta["packageId"].InnerText.Trim(), meta["name"].InnerText.Trim()));
            }

            // 2. The mod classes.
            LoadedModManager.CreateModClasses();

            // 3. The defs: every mod's defs in one document, the mods' patches applied to it, then
            // each def and its cross-references.
            XmlDocument xmlDoc = new XmlDocument();
            // Every def file's top-level elements are copied under this one root, so patches see
            // all mods' defs as one document.
            xmlDoc.AppendChild(xmlDoc.CreateElement("Defs"));
            // Maps each copied node, by reference, to the file it came from, so a def can later be
            // given its mod.
            Dictionary<XmlNode, LoadableXmlAsset> assetlookup = new Dictionary<XmlNode, LoadableXmlAsset>();
            foreach (ModContentPack mod in LoadedModManager.RunningMods)
            {
                string defsDir = Path.Combine(mod.RootDir, "Defs");
                if (!Directory.Exists(defsDir))
                    continue;

                foreach (string file in Directory.GetFiles(defsDir, "*.xml", SearchOption.AllDirectories))
                {
                    LoadableXmlAsset asset = new LoadableXmlAsset(Path.GetFileName(file), Path.GetDirectoryName(file), File.ReadAllText(file)) { mod = mod };
                    foreach (XmlNode node in asset.xmlDoc.DocumentElement.ChildNodes)
                    {
                        // Only elements are copied; comments and whitespace between defs are left
                        // behind.
                        if (node.NodeType == XmlNodeType.Element)
                            assetlookup[xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(node, true))] = asset;
                    }
                }
            }
            // Patches run only after every mod's defs are merged, so a patch can target defs from
            // a mod later in the load order.
            LoadedModManager.ApplyPatches(xmlDoc, assetlookup);
            foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
            {
                // A top-level node that a patch added has no entry here, so asset stays null and
                // the def gets no mod.
                assetlookup.TryGetValue(node, out LoadableXmlAsset asset);
                Def def = DirectXmlLoader.DefFromNode(node, asset);
                // DefDatabase is a separate static class for each type argument, so Add is called
                // on the def's runtime type. A ThingDef goes into DefDatabase<ThingDef>, where
                // later lookups by that type find it.
                if (def != null)
                    typeof(DefDatabase<>).MakeGenericType(def.GetType()).GetMethod("Add").Invoke(null, new object[] { def });
            }
            // This runs after every def is added, so a reference to a def later in the document
            // still resolves.
            DirectXmlCrossRefLoader.ResolveAllWantedCrossReferences();

            // 4. The static constructors of the [StaticConstructorOnStartup] classes.
            foreach (Type type in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
            {
                try
                {
                    // An exception from the class constructor arrives as a
                    // TypeInitializationException. It is logged, and the remaining types still
                    // run.
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                }
                catch (Exception ex)
                {
                    Log.Error("Error in static constructor of " + type + ": " + ex);
                }
            }

            // 5. The settings window of each mod that has one, drawn once; closing it saves the settings.
            if (showSettings)
            {
                // Only mods whose SettingsCategory is non-empty are shown, and the base Mod
                // returns "".
                foreach (Mod mod in LoadedModManager.ModHandles.Where(m => !string.IsNullOrEmpty(m.SettingsCategory())))
                {
                    Console.WriteLine("[Settings] " + mod.SettingsCategory());
                    mod.DoSettingsWindowContents(new Rect(0f, 0f, 860f, 640f));
                    // This writes only if the window or the mod called GetSettings, because until
                    // then the mod holds no settings object.
                    mod.WriteSettings();
                }
            }

            // 6. The game's log: a line with a known start begins an entry, any other line continues it.
            string kind = null;
            // kind stays null until the first line with a known prefix, so any lines before it
            // collect under no kind. LogEntry then drops them.
            StringBuilder text = new StringBuilder();
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string start = LogLineStarts.FirstOrDefault(s => line.StartsWith(s, StringComparison.Ordinal));
                if (start == null)
                {
                    text.Append('\n').Append(line);
                    continue;
                }

                // A new prefix closes the entry before it, so an entry's text is complete only
                // when the next one starts. For example, "ERROR: a", then "b", then "WARNING: c"
                // logs the error "a\nb" at this point.
                LogEntry(kind, text.ToString());
                kind = start;
                // The prefix and the spaces after it are removed: "MESSAGE:   hi" becomes "hi".
                text.Clear().Append(line.Substring(start.Length).TrimStart());
            }
            // The last entry has no following prefix to close it, so it is flushed at end of
            // input. With empty input, this passes a null kind and logs nothing.
            LogEntry(kind, text.ToString());

            // 7. Exit: the mods' ProcessExit handlers run.
        }

        /// <summary>
        /// A kind that matches no case, including null, logs nothing.
        /// </summary>
        private static void LogEntry(string kind, string text)
        {
            switch (kind)
            {
                case "ERROR:":
                    Log.Error(text);
                    break;
                case "WARNING:":
                    Log.Warning(text);
                    break;
                case "MESSAGE:":
                    Log.Message(text);
                    break;
                case "UNITY:":
                    // UNITY entries go straight to Unity's log. The stack the log callback sees
                    // therefore has no Verse.Log frame, unlike ERROR entries.
                    UnityEngine.Debug.LogError(text);
                    break;
            }
        }
    }
}
