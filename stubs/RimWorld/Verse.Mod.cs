// Stand-in for RimWorld/Unity: mod classes, their settings and the settings window's controls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using UnityEngine;

namespace Verse
{
    public abstract class Mod
    {
        private readonly ModContentPack intContent;
        private ModSettings modSettings;

        public Mod(ModContentPack content)
        {
            intContent = content;
        }

        /// <summary>
        /// Read once from Config/Mod_&lt;mod folder&gt;_&lt;Mod class&gt;.xml under the save-data folder.
        /// </summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                string fileName = "Mod_" + intContent.FolderName + "_" + GetType().Name + ".xml";
                modSettings = ModSettings.Read<T>(Path.Combine(GenFilePaths.SaveDataFolderPath, "Config", fileName));
            }
            return (T)modSettings;
        }

        public void WriteSettings()
        {
            modSettings?.Write();
        }

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }

        public virtual string SettingsCategory()
        {
            return "";
        }
    }

    public abstract class ModSettings
    {
        private string filePath;

        public virtual void ExposeData()
        {
        }

        public void Write()
        {
            XmlDocument doc = new XmlDocument();
            Scribe_Values.curXmlParent = (XmlElement)doc.AppendChild(doc.CreateElement("ModSettings"));
            Scribe_Values.saving = true;
            try
            {
                ExposeData();
            }
            finally
            {
                Scribe_Values.saving = false;
                Scribe_Values.curXmlParent = null;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            doc.Save(filePath);
        }

        internal static T Read<T>(string filePath) where T : ModSettings, new()
        {
            T settings = new T { filePath = filePath };
            if (File.Exists(filePath))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(filePath);
                Scribe_Values.curXmlParent = doc.DocumentElement;
                try
                {
                    settings.ExposeData();
                }
                finally
                {
                    Scribe_Values.curXmlParent = null;
                }
            }
            return settings;
        }
    }

    public static class Scribe_Values
    {
        internal static XmlElement curXmlParent;
        internal static bool saving;

        /// <summary>
        /// Saving writes the value under its label; loading reads it back, or the default when the
        /// label is missing.
        /// </summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default(T), bool forceSave = false)
        {
            // Saving writes every value, whatever forceSave is. The game leaves out a value equal
            // to defaultValue unless forceSave is set.
            if (saving)
            {
                XmlElement element = curXmlParent.OwnerDocument.CreateElement(label);
                element.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
                curXmlParent.AppendChild(element);
                return;
            }

            XmlElement saved = curXmlParent?[label];
            value = saved == null ? defaultValue : (T)Convert.ChangeType(saved.InnerText, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Prints each control it draws with its state. The player's input for the window comes from
    /// the host: the labels of the checkboxes clicked and the value the slider is set to.
    /// </summary>
    public class Listing_Standard
    {
        public static readonly HashSet<string> clickedLabels = new HashSet<string>();
        public static float? sliderInput;

        public void Begin(Rect rect)
        {
            Console.WriteLine("[Listing_Standard] begin");
        }

        public void End()
        {
            Console.WriteLine("[Listing_Standard] end");
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            if (clickedLabels.Contains(label))
                checkOn = !checkOn;
            Console.WriteLine("[Listing_Standard] checkbox [" + (checkOn ? "x" : " ") + "] " + label);
        }

        /// <summary>
        /// This only prints a marker and ignores gapHeight, where the game draws a line with that
        /// much space around it.
        /// </summary>
        public void GapLine(float gapHeight = 12f)
        {
            Console.WriteLine("[Listing_Standard] ----");
        }

        public void Label(string label)
        {
            Console.WriteLine("[Listing_Standard] label " + label);
        }

        public float Slider(float val, float min, float max)
        {
            if (sliderInput.HasValue)
                val = Math.Clamp(sliderInput.Value, min, max);
            Console.WriteLine("[Listing_Standard] slider " + val.ToString(CultureInfo.InvariantCulture) + " (" + min.ToString(CultureInfo.InvariantCulture) + ".." + max.ToString(CultureInfo.InvariantCulture) + ")");
            return val;
        }
    }
}
