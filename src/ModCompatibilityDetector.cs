/*
 * Reports whether certain diagnostics mods are loaded. It does this by searching each running
 * mod's name, package ID and player-facing package ID for hint substrings, ignoring case.
 */
using System;
using System.Linq;
using Verse;

namespace RimCrowCompanion
{
    public static class ModCompatibilityDetector
    {
        private static readonly string[] VisualExceptionsHints =
        {
            "visualexceptions",
            "visual exceptions"
        };

        /// <summary>
        /// Contains the visual-exceptions hints as well, so HasKnownDiagnosticsMod is true whenever
        /// HasVisualExceptions is.
        /// </summary>
        private static readonly string[] KnownDiagnosticsHints =
        {
            "visualexceptions",
            "visual exceptions",
            "moderrorchecker",
            "mod error checker"
        };

        public static bool HasVisualExceptions() => HasLoadedModHint(VisualExceptionsHints);

        public static bool HasKnownDiagnosticsMod() => HasLoadedModHint(KnownDiagnosticsHints);

        /// <summary>
        /// Matching is by substring. For example, a package ID "someone.VisualExceptions" matches
        /// the hint "visualexceptions".
        /// </summary>
        private static bool HasLoadedModHint(params string[] hints)
        {
            if (LoadedModManager.RunningMods is { } mods)
            {
                return mods.Any(mod =>
                {
                    if (mod == null) return false;

                    // Null fields become empty strings so that IndexOf never receives null.
                    var fields = new[]
                    {
                        mod.Name ?? string.Empty,
                        mod.PackageId ?? string.Empty,
                        mod.PackageIdPlayerFacing ?? string.Empty
                    };

                    foreach (var field in fields)
                    {
                        foreach (var hint in hints)
                        {
                            if (!string.IsNullOrEmpty(hint) && field.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0)
                                return true;
                        }
                    }

                    return false;
                });
            }

            // Reached only when RunningMods is null.
            return false;
        }
    }
}
