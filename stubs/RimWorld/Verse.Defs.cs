// Stand-in for RimWorld/Unity: the defs and fields that RimCrow Companion reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Verse.Sound;

namespace Verse
{
    public class Def
    {
        public string defName;
        public ModContentPack modContentPack;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defsList = new List<T>();

        public static IEnumerable<T> AllDefs => defsList;

        public static void Add(T def)
        {
            defsList.Add(def);
        }

        public static T GetNamedSilentFail(string defName)
        {
            return defsList.FirstOrDefault(def => def.defName == defName);
        }
    }

    public class ThingDef : Def
    {
        public Type thingClass;
        public RimWorld.ApparelProperties apparel;
        public List<CompProperties> comps;
        public List<RecipeDef> recipes;

        public bool IsApparel => apparel != null;

        /// <summary>
        /// This returns only the recipes field. In the game, AllRecipes also gathers recipe defs
        /// that list this def among their users.
        /// </summary>
        public List<RecipeDef> AllRecipes => recipes;
    }

    public class CompProperties
    {
        public Type compClass;
    }

    public class RecipeDef : Def
    {
        public List<ThingDefCountClass> products;
    }

    public class ThingDefCountClass
    {
        public ThingDef thingDef;
    }

    public class SoundDef : Def
    {
        public List<SubSoundDef> subSounds;
    }
}

namespace Verse.Sound
{
    public class SubSoundDef
    {
        public List<AudioGrain> grains;
    }

    public abstract class AudioGrain
    {
        public abstract IEnumerable<ResolvedGrain> GetResolvedGrains();
    }

    public class AudioGrain_Clip : AudioGrain
    {
        public string clipPath;

        /// <summary>
        /// One grain when a running mod holds Sounds/&lt;clipPath&gt;.* (any extension).
        /// </summary>
        public override IEnumerable<ResolvedGrain> GetResolvedGrains()
        {
            foreach (ModContentPack mod in LoadedModManager.RunningMods)
            {
                string path = Path.Combine(mod.RootDir, "Sounds", clipPath ?? "");
                string dir = Path.GetDirectoryName(path);
                if (Directory.Exists(dir) && Directory.EnumerateFiles(dir, Path.GetFileName(path) + ".*").Any())
                {
                    // This yields one empty grain for the first mod with a matching file. The game
                    // yields a resolved grain for each clip it finds.
                    yield return new ResolvedGrain();
                    yield break;
                }
            }
        }
    }

    public class ResolvedGrain
    {
    }
}

namespace RimWorld
{
    public class WorkGiverDef : Verse.Def
    {
        public Type giverClass;
    }

    public class RoomRoleDef : Verse.Def
    {
        public Type workerClass;
    }

    public class ApparelProperties
    {
    }

    public class Apparel
    {
    }
}
