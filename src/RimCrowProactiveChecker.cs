/*
 * Runs a one-time set of startup checks over loaded defs and, optionally, mod assemblies, and
 * reports what it finds to the game log. The static constructor passes RunProactiveChecks to
 * RimCrowCompanionMod.ExecuteAfterLongEvents. That method stops early if the running mod list is
 * null or a mod with one specific id is loaded. Otherwise it runs the def scan, then the assembly
 * scan when the enableAssemblyScan setting is true. Each phase runs inside TryRunDiagnosticsPhase,
 * so an exception in one phase becomes a warning and does not stop the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.Sound;

namespace RimCrowCompanion
{
    /// <summary>
    /// The attribute makes the game run the static constructor during startup, and the constructor
    /// only schedules the checks instead of running them inline.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class RimCrowProactiveChecker
    {
        static RimCrowProactiveChecker()
        {
            RimCrowCompanionMod.ExecuteAfterLongEvents(RunProactiveChecks);
        }

        /// <summary>
        /// Returns with a warning when RunningMods is null. Returns with a message when any running
        /// mod's id matches the literal exactly, using an ordinal, case-sensitive comparison. The
        /// outer catch turns anything thrown while the mod list is evaluated into a warning.
        /// </summary>
        private static void RunProactiveChecks()
        {
            IEnumerable<ModContentPack> runningMods = LoadedModManager.RunningMods;
            if (runningMods == null)
            {
                Log.Warning("[RimCrow Diagnostics] 主动检查已跳过：LoadedModManager.RunningMods 尚未初始化。");
                return;
            }

            try
            {
                bool hasErrorChecker = runningMods.Any(mod =>
                    string.Equals(RimCrowConstants.TryGetModId(mod), "modauthor.moderrorchecker", StringComparison.Ordinal));
                if (hasErrorChecker)
                {
                    Log.Message("[RimCrow Diagnostics] 检测到玩家已安装 ModErrorChecker，跳过内置的主动体检。");
                    return;
                }

                // Once past the gates, the def scan always runs first, and the assembly scan runs
                // after it only when the setting allows.
                TryRunDiagnosticsPhase("XML/Def scan", CheckXmlAndDefs);
                if (ShouldRunAssemblyScan())
                {
                    TryRunDiagnosticsPhase("assembly scan", CheckAssemblies);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(string.Format("[RimCrow Diagnostics] 诊断过程发生异常: {0}", ex));
            }
        }

        /// <summary>
        /// A null action is ignored. An exception is logged as a warning tagged with phaseName and
        /// is not rethrown, so a failing def scan still lets the assembly scan run.
        /// </summary>
        private static void TryRunDiagnosticsPhase(string phaseName, Action action)
        {
            if (action == null)
            {
                return;
            }

            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.Warning(string.Format("[RimCrow Diagnostics] 主动检查阶段 '{0}' 发生异常: {1}", phaseName, ex));
            }
        }

        /// <summary>
        /// This is read after the def scan has finished, so an exception thrown here lands in the
        /// outer catch of RunProactiveChecks and skips only the assembly scan.
        /// </summary>
        private static bool ShouldRunAssemblyScan()
        {
            return RimCrowCompanionMod.Settings.enableAssemblyScan;
        }

        /// <summary>
        /// Walks the WorkGiverDef, RoomRoleDef, ThingDef and SoundDef databases in that order and
        /// skips null defs. ThingDef and SoundDef checks are wrapped per def, so a def that throws
        /// is logged as a warning and the loop moves on. The first two loops have no such wrapper,
        /// so an exception there ends the whole phase.
        /// </summary>
        private static void CheckXmlAndDefs()
        {
            foreach (WorkGiverDef workGiver in DefDatabase<WorkGiverDef>.AllDefs)
            {
                if (workGiver != null && workGiver.giverClass == null)
                {
                    LogError(workGiver, "is missing worker class (giverClass)");
                }
            }

            foreach (RoomRoleDef roomRole in DefDatabase<RoomRoleDef>.AllDefs)
            {
                if (roomRole != null && roomRole.workerClass == null)
                {
                    LogError(roomRole, "doesn't have a specified role class (workerClass)");
                }
            }

            foreach (ThingDef thingDef in DefDatabase<ThingDef>.AllDefs)
            {
                if (thingDef == null)
                {
                    continue;
                }

                try
                {
                    if (thingDef.thingClass == null)
                    {
                        LogError(thingDef, "is missing thing class");
                    }

                    // The null case is part of this condition, so an apparel def with a null
                    // thingClass is reported twice, once above and once here.
                    if (thingDef.IsApparel && (thingDef.thingClass == null || !typeof(Apparel).IsAssignableFrom(thingDef.thingClass)))
                    {
                        LogError(thingDef, string.Format("is set as apparel, but its thingClass ({0}) does not inherit from Apparel", thingDef.thingClass));
                    }

                    if (thingDef.comps != null)
                    {
                        // Each null comp entry, or entry without compClass, logs its own error, so
                        // a def with two bad comps produces two lines.
                        foreach (CompProperties comp in thingDef.comps)
                        {
                            if (comp == null || comp.compClass == null)
                            {
                                LogError(thingDef, "is missing compClass from one of its comps");
                            }
                        }
                    }

                    // Here continue moves to the next ThingDef, because the recipe loop has not
                    // started yet.
                    List<RecipeDef> recipes = thingDef.AllRecipes;
                    if (recipes == null)
                    {
                        continue;
                    }

                    foreach (RecipeDef recipe in recipes)
                    {
                        if (recipe == null || recipe.products == null)
                        {
                            continue;
                        }

                        // No record is kept of recipes already seen, so a recipe listed by three
                        // ThingDefs reports the same empty product three times.
                        foreach (ThingDefCountClass product in recipe.products)
                        {
                            if (product == null || product.thingDef == null)
                            {
                                LogError(recipe, "has an empty product. This will error out on map generation.");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(string.Format("[RimCrow Diagnostics] 检查 ThingDef '{0}' 时发生异常: {1}", thingDef.defName ?? "<null>", ex));
                }
            }

            foreach (SoundDef soundDef in DefDatabase<SoundDef>.AllDefs)
            {
                if (soundDef == null)
                {
                    continue;
                }

                try
                {
                    // Defs from official content are skipped, while defs with no modContentPack
                    // are still checked.
                    if (soundDef.modContentPack != null && soundDef.modContentPack.IsOfficialMod)
                    {
                        continue;
                    }

                    if (soundDef.subSounds == null)
                    {
                        continue;
                    }

                    foreach (SubSoundDef subSound in soundDef.subSounds)
                    {
                        if (subSound?.grains == null)
                        {
                            continue;
                        }

                        foreach (AudioGrain grain in subSound.grains)
                        {
                            if (grain == null)
                            {
                                continue;
                            }

                            // Each grain whose resolved sequence is null or empty logs a separate
                            // error, so one SoundDef can be reported several times.
                            IEnumerable<ResolvedGrain> resolvedGrains = grain.GetResolvedGrains();
                            if (resolvedGrains == null || !resolvedGrains.Any())
                            {
                                LogError(soundDef, "sound is missing resolved grains");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(string.Format("[RimCrow Diagnostics] 检查 SoundDef '{0}' 时发生异常: {1}", soundDef.defName ?? "<null>", ex));
                }
            }
        }

        /// <summary>
        /// The mod name falls back to Unknown without a content pack, and a null or empty defName
        /// prints as &lt;null&gt;. A null def gets a shorter line with no mod part. The detail text
        /// sits between the name and the fixed closing clause, so it should read as a predicate.
        /// </summary>
        private static void LogError(Def def, string detail)
        {
            if (def == null)
            {
                Log.Error("[Proactive Check] Def <null> " + detail + " and will cause issues in-game.");
                return;
            }

            string modName = def.modContentPack != null ? def.modContentPack.Name : "Unknown";
            string defName = string.IsNullOrEmpty(def.defName) ? "<null>" : def.defName;
            Log.Error("[Proactive Check] Def " + defName + " (Mod: " + modName + ") " + detail + " and will cause issues in-game.");
        }

        /// <summary>
        /// Gathers candidate methods into a HashSet first, so each method is tried once, and then
        /// asks Harmony for each method's original IL.
        /// </summary>
        private static void CheckAssemblies()
        {
            HashSet<MethodInfo> methods = new HashSet<MethodInfo>();

            // Drops types with no assembly and any type whose assembly full name contains an
            // IgnoredAssemblies entry as a case-insensitive substring.
            IEnumerable<Type> candidateTypes = GenTypes.AllTypes.Where(type =>
            {
                string assemblyName = type?.Assembly?.FullName ?? string.Empty;
                return type?.Assembly != null
                    && !RimCrowConstants.IgnoredAssemblies.Any(skip => assemblyName.IndexOf(skip, StringComparison.OrdinalIgnoreCase) >= 0);
            });

            foreach (Type type in candidateTypes)
            {
                try
                {
                    // Keeps only methods that have a body, are not generic themselves and whose
                    // declaring type is not a constructed generic. If listing a type's methods
                    // throws, that type is skipped without any log.
                    foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
                    {
                        if (method == null || method.DeclaringType == null)
                        {
                            continue;
                        }

                        if (method.HasMethodBody()
                            && !method.DeclaringType.IsConstructedGenericType
                            && !method.IsGenericMethod
                            && !method.ContainsGenericParameters)
                        {
                            methods.Add(method);
                        }
                    }
                }
                catch
                {
                }
            }

            foreach (MethodInfo method in methods)
            {
                try
                {
                    // The returned instructions are discarded, because the call only tests whether
                    // reading the IL throws.
                    PatchProcessor.GetOriginalInstructions(method, null);
                }
                catch (Exception ex)
                {
                    // TypeLoadException and FileNotFoundException are skipped without logging, and
                    // every other exception is reported.
                    if (ex is TypeLoadException || ex is FileNotFoundException)
                    {
                        continue;
                    }

                    Type declaringType = method?.DeclaringType;
                    Assembly assembly = declaringType?.Assembly;
                    if (declaringType == null || assembly == null)
                    {
                        continue;
                    }

                    // The owner is the first running mod whose loaded assemblies contain this
                    // assembly. With no match the name prints as Unknown, and the id also prints
                    // as Unknown whenever TryGetModId yields null.
                    IEnumerable<ModContentPack> runningMods = LoadedModManager.RunningMods;
                    ModContentPack owner = runningMods?.FirstOrDefault(mod =>
                        mod?.assemblies?.loadedAssemblies != null && mod.assemblies.loadedAssemblies.Contains(assembly));
                    string modName = owner != null ? owner.Name : "Unknown";
                    string modId = RimCrowConstants.TryGetModId(owner) ?? "Unknown";

                    Log.Error(string.Format("[Proactive Check] Error in {0} [{1}], assembly name: {2}, method: {3}:{4}, exception: {5}",
                        modName, modId, assembly.GetName().Name, declaringType.Name, method.Name, ex));
                }
            }
        }
    }
}
