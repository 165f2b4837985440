/*
 * Immutable value pairing a mod with an operation type, a value text and an optional find-mod
 * target, which is null when omitted.
 */
namespace RimCrowCompanion
{
    public readonly struct PatchInfo
    {
        public PatchInfo(Verse.ModContentPack mod, string operationType, string valueText, string findModTarget = null)
        {
            Mod = mod;
            OperationType = operationType;
            ValueText = valueText;
            FindModTarget = findModTarget;
        }

        public Verse.ModContentPack Mod { get; }
        public string OperationType { get; }
        public string ValueText { get; }
        public string FindModTarget { get; }
    }
}
