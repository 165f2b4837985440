/*
 * Works out which mods a logged error belongs to, from either a live StackTrace or stack-trace
 * text. Each frame's method is first checked for Harmony patches, and the mods that own them are
 * added. Then the mod that loaded the method's declaring assembly is added, and the walk stops at
 * the first frame that names a mod outside the infrastructure list. Infrastructure mods are never
 * added directly: the first one seen is kept as a fallback and used only if nothing else was
 * found. Type, method, patch-owner and mod lookups are cached in static dictionaries for the life
 * of the process, failed lookups included.
 */
using HarmonyLib;
using RimWorld;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Verse;

namespace RimCrowCompanion
{
    public static class ErrorAnalyzer
    {
        /// <summary>
        /// Matches one frame per line in either the "at Namespace.Type.Method (" form or the
        /// "Namespace.Type:Method (" form, and the type must contain a dot. Example: "at
        /// RimWorld.Pawn_JobTracker.StartJob (Verse.AI.Job job)" gives type
        /// "RimWorld.Pawn_JobTracker" and method "StartJob". This works because the greedy type
        /// group gives its last segment back to the method group.
        /// </summary>
        private static readonly Regex StackFrameMethodRegex = new Regex(
            @"(?:^|\n)\s*(?:at\s+)?(?<type>[A-Za-z0-9_`<>+]+(?:\.[A-Za-z0-9_`<>+]+)+)(?::|\.)(?<method>[A-Za-z0-9_`<>]+)\s*(?:\(|$)",
            RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// A looser pass that needs only the type. The type must be followed by a colon, or by a
        /// dot and a name with "(" directly after it.
        /// </summary>
        private static readonly Regex StackFrameTypeRegex = new Regex(
            @"(?:^|\n)\s*(?:at\s+)?(?<type>[A-Za-z0-9_`<>+]+(?:\.[A-Za-z0-9_`<>+]+)+)(?::|\.[A-Za-z0-9_`<>]+\()",
            RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// Captures the rest of any line that starts with Prefixes:, Postfixes:, Transpilers: or
        /// Finalizers:. InlineMethodRegex then finds every dotted type-and-method in that body, not
        /// just one per line.
        /// </summary>
        private static readonly Regex HarmonyPatchSectionRegex = new Regex(
            @"(?:^|\n)\s*(?:Prefixes|Postfixes|Transpilers|Finalizers):\s*(?<body>.+)",
            RegexOptions.Multiline | RegexOptions.Compiled);

        private static readonly Regex InlineMethodRegex = new Regex(
            @"(?<type>[A-Za-z0-9_`<>+]+(?:\.[A-Za-z0-9_`<>+]+)+)(?::|\.)(?<method>[A-Za-z0-9_`<>]+)",
            RegexOptions.Compiled);

        /// <summary>
        /// These are plain dictionaries, so every access locks the dictionary itself. Null results
        /// are stored too, so a name that failed once is not searched again.
        /// </summary>
        private static readonly Dictionary<string, Type> ResolvedTypeCache = new Dictionary<string, Type>(StringComparer.Ordinal);
        private static readonly Dictionary<string, MethodBase> ResolvedMethodCache = new Dictionary<string, MethodBase>(StringComparer.Ordinal);
        /// <summary>
        /// The two mod-ID caches store an empty string to mean "no mod found", and their callers
        /// turn it back into null.
        /// </summary>
        private static readonly ConcurrentDictionary<MethodBase, string[]> PatchOwnerCache = new ConcurrentDictionary<MethodBase, string[]>();
        private static readonly ConcurrentDictionary<string, string> ModIdByAssemblyCache = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, string> ModIdByHarmonyOwnerCache = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Frames are read from the top. The loop ends at the first frame whose declaring assembly
        /// maps to a non-infrastructure mod, so callers deeper in the stack are not attributed.
        /// </summary>
        public static void AnalyzeStackTrace(StackTrace stackTrace, out HashSet<string> involvedMods)
        {
            involvedMods = new HashSet<string>(StringComparer.Ordinal);
            string infrastructureFallback = null;

            foreach (StackFrame frame in stackTrace.GetFrames() ?? new StackFrame[0])
            {
                AnalyzeMethod(frame.GetMethod(), involvedMods, ref infrastructureFallback, out bool foundPrimary);
                if (foundPrimary)
                {
                    break;
                }
            }

            AddInfrastructureFallbackIfNeeded(involvedMods, infrastructureFallback);
        }

        public static void AnalyzeStackTraceText(string stackTraceText, out HashSet<string> involvedMods)
        {
            involvedMods = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(stackTraceText))
                return;

            string infrastructureFallback = null;
            // Patch owners listed in the text are collected before any frame is read, and they
            // never end the search.
            CollectHarmonyPatchOwnersFromText(stackTraceText, involvedMods, ref infrastructureFallback);

            bool foundPrimary = false;
            foreach (Match match in StackFrameMethodRegex.Matches(stackTraceText))
            {
                MethodBase method = ResolveMethod(
                    match.Groups["type"].Value,
                    match.Groups["method"].Value);
                if (method != null)
                {
                    AnalyzeMethod(method, involvedMods, ref infrastructureFallback, out foundPrimary);
                }
                else
                {
                    // When the method cannot be resolved, the frame falls back to its type name,
                    // which can still end the search.
                    foundPrimary = AnalyzeType(
                        match.Groups["type"].Value,
                        involvedMods,
                        ref infrastructureFallback);
                }

                if (foundPrimary)
                {
                    break;
                }
            }

            // This second pass runs only if the method-based pass found no primary mod, and it can
            // match frames the first regex skipped.
            if (!foundPrimary)
            {
                foreach (Match match in StackFrameTypeRegex.Matches(stackTraceText))
                {
                    foundPrimary = AnalyzeType(
                        match.Groups["type"].Value,
                        involvedMods,
                        ref infrastructureFallback);
                    if (foundPrimary)
                    {
                        break;
                    }
                }
            }

            AddInfrastructureFallbackIfNeeded(involvedMods, infrastructureFallback);
        }

        /// <summary>
        /// Patch owners are collected even for ignored types, so a mod that patches an ignored
        /// method is still reported. Only the declaring assembly sets foundPrimary.
        /// </summary>
        private static void AnalyzeMethod(MethodBase method, HashSet<string> involvedMods, ref string infrastructureFallback, out bool foundPrimary)
        {
            foundPrimary = false;
            if (method?.DeclaringType == null)
                return;

            CollectHarmonyPatchOwnersFromMethod(method, involvedMods, ref infrastructureFallback);

            if (ShouldIgnoreTypeForPrimaryAttribution(method.DeclaringType))
                return;

            string modId = TryGetModIdFromAssembly(method.DeclaringType.Assembly);
            if (string.IsNullOrEmpty(modId))
            {
                return;
            }

            foundPrimary = TryAddModId(involvedMods, modId, ref infrastructureFallback);
        }

        private static bool AnalyzeType(string typeName, HashSet<string> involvedMods, ref string infrastructureFallback)
        {
            Type type = ResolveType(typeName);
            if (type == null || type.Assembly == null || ShouldIgnoreTypeForPrimaryAttribution(type))
                return false;

            string modId = TryGetModIdFromAssembly(type.Assembly);
            if (string.IsNullOrEmpty(modId))
                return false;

            return TryAddModId(involvedMods, modId, ref infrastructureFallback);
        }

        /// <summary>
        /// Ignores a type with no assembly, a type whose assembly name starts with any prefix in
        /// RimCrowConstants.IgnoredAssemblies, and this companion's own namespace, so its own
        /// frames never count as the primary mod.
        /// </summary>
        private static bool ShouldIgnoreTypeForPrimaryAttribution(Type type)
        {
            if (type?.Assembly == null)
                return true;

            string assemblyName = type.Assembly.GetName().Name;
            if (RimCrowConstants.IgnoredAssemblies.Any(p => assemblyName.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                return true;

            if (assemblyName == "RimCrowCompanion" && !string.IsNullOrEmpty(type.Namespace) && type.Namespace.StartsWith("RimCrowCompanion", StringComparison.Ordinal))
                return true;

            return false;
        }

        private static void CollectHarmonyPatchOwnersFromMethod(MethodBase method, HashSet<string> involvedMods, ref string infrastructureFallback)
        {
            foreach (string ownerModId in GetPatchOwnerModIds(method))
            {
                TryAddModId(involvedMods, ownerModId, ref infrastructureFallback);
            }
        }

        private static void CollectHarmonyPatchOwnersFromText(string stackTraceText, HashSet<string> involvedMods, ref string infrastructureFallback)
        {
            foreach (Match section in HarmonyPatchSectionRegex.Matches(stackTraceText))
            {
                string body = section.Groups["body"].Value;
                foreach (Match match in InlineMethodRegex.Matches(body))
                {
                    MethodBase patchMethod = ResolveMethod(
                        match.Groups["type"].Value,
                        match.Groups["method"].Value);
                    // A resolved patch method is attributed through its assembly; otherwise only
                    // its type name is tried.
                    if (patchMethod?.DeclaringType?.Assembly != null)
                    {
                        string modId = TryGetModIdFromAssembly(patchMethod.DeclaringType.Assembly);
                        TryAddModId(involvedMods, modId, ref infrastructureFallback);
                    }
                    else
                    {
                        AnalyzeType(
                            match.Groups["type"].Value,
                            involvedMods,
                            ref infrastructureFallback);
                    }
                }
            }
        }

        /// <summary>
        /// The Harmony patch info for a method is read once and then cached. Patches applied after
        /// that first lookup are not seen, and an exception is cached as an empty result.
        /// </summary>
        private static string[] GetPatchOwnerModIds(MethodBase method)
        {
            if (method == null)
                return new string[0];

            return PatchOwnerCache.GetOrAdd(method, targetMethod =>
            {
                try
                {
                    Patches patches = Harmony.GetPatchInfo(targetMethod);
                    if (patches == null)
                        return new string[0];

                    HashSet<string> modIds = new HashSet<string>(StringComparer.Ordinal);
                    CollectPatchMods(patches.Prefixes, modIds);
                    CollectPatchMods(patches.Postfixes, modIds);
                    CollectPatchMods(patches.Transpilers, modIds);
                    CollectPatchMods(patches.Finalizers, modIds);
                    return modIds.ToArray();
                }
                catch
                {
                    return new string[0];
                }
            });
        }

        private static void CollectPatchMods(IEnumerable<Patch> patches, HashSet<string> modIds)
        {
            if (patches == null)
                return;

            foreach (Patch patch in patches)
            {
                string modId = TryGetModIdFromPatch(patch);
                if (!string.IsNullOrEmpty(modId))
                    modIds.Add(modId);
            }
        }

        /// <summary>
        /// The assembly of the patch method is preferred. The Harmony owner string is used only
        /// when that assembly belongs to no running mod.
        /// </summary>
        private static string TryGetModIdFromPatch(Patch patch)
        {
            if (patch == null)
                return null;

            Assembly declaringAssembly = patch.PatchMethod?.DeclaringType?.Assembly;
            string modId = TryGetModIdFromAssembly(declaringAssembly);
            if (!string.IsNullOrEmpty(modId))
                return modId;

            return TryGetModIdFromHarmonyOwner(patch.owner);
        }

        /// <summary>
        /// A match ignores case and accepts an exact package ID, an exact player-facing ID, or an
        /// owner string that contains either one. Example: owner "someauthor.mymod.patches" matches
        /// a mod with package ID "someauthor.mymod". The first running mod that matches wins, and a
        /// miss is cached even if RunningMods was still null at the time.
        /// </summary>
        private static string TryGetModIdFromHarmonyOwner(string owner)
        {
            if (string.IsNullOrWhiteSpace(owner))
                return null;

            string modId = ModIdByHarmonyOwnerCache.GetOrAdd(owner, currentOwner =>
            {
                IEnumerable<ModContentPack> runningMods = LoadedModManager.RunningMods;
                if (runningMods == null)
                    return string.Empty;

                foreach (ModContentPack mod in runningMods)
                {
                    if (mod == null)
                        continue;

                    string packageId = mod.PackageId ?? string.Empty;
                    string packageIdPlayerFacing = mod.PackageIdPlayerFacing ?? string.Empty;

                    if (string.Equals(packageId, currentOwner, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(packageIdPlayerFacing, currentOwner, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrEmpty(packageId) && currentOwner.IndexOf(packageId, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (!string.IsNullOrEmpty(packageIdPlayerFacing) && currentOwner.IndexOf(packageIdPlayerFacing, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        return NormalizeModId(mod);
                    }
                }

                return string.Empty;
            });

            return string.IsNullOrEmpty(modId) ? null : modId;
        }

        private static string TryGetModIdFromAssembly(Assembly assembly)
        {
            if (assembly == null)
                return null;

            // Keyed by the full assembly name. The owner is the first running mod whose loaded
            // assemblies include this exact Assembly object.
            string cacheKey = assembly.FullName ?? assembly.GetName().Name;
            string modId = ModIdByAssemblyCache.GetOrAdd(cacheKey, _ =>
            {
                IEnumerable<ModContentPack> runningMods = LoadedModManager.RunningMods;
                ModContentPack owner = runningMods?.FirstOrDefault(m => m?.assemblies?.loadedAssemblies != null && m.assemblies.loadedAssemblies.Contains(assembly));
                return NormalizeModId(owner) ?? string.Empty;
            });

            return string.IsNullOrEmpty(modId) ? null : modId;
        }

        private static string NormalizeModId(ModContentPack mod)
        {
            return RimCrowConstants.TryGetModId(mod);
        }

        /// <summary>
        /// Returns true whenever a non-infrastructure ID is given, even if it was already in the
        /// set. An infrastructure ID is never added: only the first one seen becomes the fallback,
        /// and the call returns false.
        /// </summary>
        private static bool TryAddModId(HashSet<string> involvedMods, string modId, ref string infrastructureFallback)
        {
            if (string.IsNullOrEmpty(modId))
                return false;

            if (RimCrowConstants.InfrastructureMods.Contains(modId))
            {
                if (string.IsNullOrEmpty(infrastructureFallback))
                    infrastructureFallback = modId;
                return false;
            }

            involvedMods.Add(modId);
            return true;
        }

        /// <summary>
        /// Example: a trace whose only mod frames belong to infrastructure mods ends with just the
        /// first of those mods in the set.
        /// </summary>
        private static void AddInfrastructureFallbackIfNeeded(HashSet<string> involvedMods, string infrastructureFallback)
        {
            if (involvedMods.Count == 0 && !string.IsNullOrEmpty(infrastructureFallback))
            {
                involvedMods.Add(infrastructureFallback);
            }
        }

        /// <summary>
        /// AccessTools.TypeByName is tried first. The full scan of GenTypes.AllTypes runs only when
        /// deep analysis is allowed, and any exception it throws is swallowed. The result is cached
        /// either way, so a null cached while deep analysis was off stays null.
        /// </summary>
        private static Type ResolveType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
                return null;

            lock (ResolvedTypeCache)
            {
                if (ResolvedTypeCache.TryGetValue(typeName, out Type cachedType))
                    return cachedType;

                Type resolvedType = AccessTools.TypeByName(typeName);
                if (resolvedType == null && RimCrowCompanionMod.CanRunDeepAnalysis())
                {
                    try
                    {
                        resolvedType = GenTypes.AllTypes.FirstOrDefault(t => string.Equals(t.FullName, typeName, StringComparison.Ordinal));
                    }
                    catch
                    {
                    }
                }

                ResolvedTypeCache[typeName] = resolvedType;
                return resolvedType;
            }
        }

        /// <summary>
        /// This runs with the method cache locked and takes the type-cache lock inside ResolveType,
        /// so the locks are always taken in the order method cache, then type cache. Stack text has
        /// no parameter types, so an overload that makes DeclaredMethod ambiguous resolves to the
        /// first declared method with that name.
        /// </summary>
        private static MethodBase ResolveMethod(string typeName, string methodName)
        {
            if (string.IsNullOrEmpty(typeName) || string.IsNullOrEmpty(methodName))
                return null;

            string cacheKey = $"{typeName}|{methodName}";
            lock (ResolvedMethodCache)
            {
                if (ResolvedMethodCache.TryGetValue(cacheKey, out MethodBase cachedMethod))
                    return cachedMethod;

                MethodBase resolvedMethod = null;
                Type type = ResolveType(typeName);
                if (type != null)
                {
                    try
                    {
                        resolvedMethod = AccessTools.DeclaredMethod(type, methodName);
                    }
                    catch (AmbiguousMatchException)
                    {
                    }
                    if (resolvedMethod == null)
                    {
                        resolvedMethod = AccessTools.GetDeclaredMethods(type)
                            .FirstOrDefault(method => string.Equals(method.Name, methodName, StringComparison.Ordinal));
                    }
                }

                ResolvedMethodCache[cacheKey] = resolvedMethod;
                return resolvedMethod;
            }
        }
    }
}
