/*
 * Shared lists of assembly names and infrastructure mod IDs, plus a helper that turns a mod into a
 * lowercase package-ID key.
 */
using System;
using Verse;

namespace RimCrowCompanion
{
    public static class RimCrowConstants
    {
        public static readonly string[] IgnoredAssemblies = new[]
        {
            "mscorlib", "System", "Unity", "UnityEngine", "Mono", "MonoMod",
            "Assembly-CSharp", "Assembly-CSharp-firstpass", "0Harmony", "HarmonyLib",
            "netstandard", "Microsoft", "Multiplayer", "Prepatcher", "ICSharpCode",
            "Newtonsoft", "CombatAI", "NVorbis", "NAudio", "ISharpZipLib",
            "com.rlabrecque.steamworks.net", "SmashTools", "ModErrorChecker"
        };

        /// <summary>
        /// Entries are lowercase package IDs, the same form that TryGetModId returns.
        /// </summary>
        public static readonly string[] InfrastructureMods = new[]
        {
            "brrainz.harmony", "unlimitedhugs.hugslib", "startupprofiler.mypatches",
            "imranfish.xmlextensions", "taranchuk.performanceoptimizer", "krkr.rocketman",
            "taranchuk.moderrorchecker"
        };

        public static string TryGetModId(ModContentPack mod)
        {
            // Prefers the player-facing ID and falls back to PackageId only when that is null. For
            // example, "Author.Mod" becomes "author.mod".
            string rawId = mod?.PackageIdPlayerFacing ?? mod?.PackageId;
            // Null for a null mod or for a blank or whitespace ID.
            return string.IsNullOrWhiteSpace(rawId) ? null : rawId.ToLowerInvariant();
        }
    }
}
