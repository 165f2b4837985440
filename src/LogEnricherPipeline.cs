/*
 * Runs the registered enrichers on a captured log message in ascending Priority order, so the
 * config-error (40), cross-reference (45) and XML (50) enrichers are tried in that order. The
 * first non-null result is returned.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Verse;
using RimWorld;

namespace RimCrowCompanion
{
    public class LogCaptureContext
    {
        public string Level { get; set; }
        public string Text { get; set; }
        public string StackText { get; set; }
    }

    public static class LogEnricherPipeline
    {
        private static readonly List<ILogEnricher> enrichers = new List<ILogEnricher>
        {
            new DefConfigLogEnricher(),
            new CrossRefLogEnricher(),
            new XmlLogEnricher()
        };

        /// <summary>
        /// An enricher that accepts the message but returns null does not stop the search, so the
        /// next one in order is still tried.
        /// </summary>
        public static ILogEnrichmentData TryCollect(LogCaptureContext captureContext)
        {
            foreach (var enricher in enrichers.OrderBy(e => e.Priority))
            {
                if (enricher.CanEnrich(captureContext))
                {
                    var data = enricher.Collect(captureContext);
                    if (data != null) return data;
                }
            }
            return null;
        }
    }
}
