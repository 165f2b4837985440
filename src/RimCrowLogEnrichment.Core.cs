/*
 * Defines three log severity levels and the enrichment contracts: an enricher with a priority that
 * checks and collects from a capture context, and the collected data.
 */
using System.Collections.Generic;

namespace RimCrowCompanion
{
    public enum RimCrowLogOutputLevel
    {
        Info = 0,
        Warning = 1,
        Error = 2
    }

    public interface ILogEnricher
    {
        int Priority { get; }
        bool CanEnrich(LogCaptureContext captureContext);
        ILogEnrichmentData Collect(LogCaptureContext captureContext);
    }

    public interface ILogEnrichmentData
    {
        string InferredType { get; }
        IEnumerable<string> GetInvolvedModIds();
        IEnumerable<string> GetRelatedFiles();
    }
}
