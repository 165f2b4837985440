/*
 * Holds the companion's user settings and persists them through RimWorld's Scribe system, where
 * ExposeData runs for both saving and loading.
 */
namespace RimCrowCompanion {
    public class RimCrowCompanionSettings : Verse.ModSettings {
        public bool enableAssemblyScan = false;
        public bool DiagnosticLogWindowEnabled = false;
        public bool DiagnosticLogWindowAutoPause = false;
        public RimCrowLogOutputLevel minimumLogOutputLevel = RimCrowLogOutputLevel.Info;
        public override void ExposeData() {
            Verse.Scribe_Values.Look(ref enableAssemblyScan, "enableAssemblyScan", false);
            Verse.Scribe_Values.Look(ref DiagnosticLogWindowEnabled, "DiagnosticLogWindowEnabled", false);
            Verse.Scribe_Values.Look(ref DiagnosticLogWindowAutoPause, "DiagnosticLogWindowAutoPause", false);
            // The enum is scribed as an int. After loading, the number goes through
            // ClampLogOutputLevel rather than a plain cast back to the enum.
            int minimumLogOutputLevelValue = (int)minimumLogOutputLevel;
            Verse.Scribe_Values.Look(ref minimumLogOutputLevelValue, "minimumLogOutputLevel", (int)RimCrowLogOutputLevel.Info);
            minimumLogOutputLevel = RimCrowCompanionMod.ClampLogOutputLevel(minimumLogOutputLevelValue);
            base.ExposeData();
        }
    }
}
