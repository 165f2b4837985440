/*
 * End-to-end tests that run the mod inside the example host and check the realtime log it writes.
 * Most tests build a Game, lay out mod folders or emitted assemblies, and feed a game log. Its
 * lines are tagged ERROR:, WARNING:, MESSAGE: or UNITY:, and lines that begin with spaces continue
 * the entry above them. The tests then read back the parsed LogLine list. Several tests run the
 * same Game more than once, because the save folder carries the previous log and the saved
 * settings into the next run, and one test calls the analyzer in process on a live stack trace.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Verse;
using Xunit;

namespace RimCrowCompanion.Tests
{
    /// <summary>
    /// One test a job of the mod, each through a game started by the example host.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The exact text of a settings checkbox label; the host clicks checkboxes by label, and
        /// the window prints it with its state, so the text must match character for character.
        /// </summary>
        private const string AssemblyScanLabel = "启用高成本 Assembly 扫描";

        [Fact]
        public void StartUpKeepsThePreviousLogAndUnityStackTraces()
        {
            Game game = new Game();
            // The UNITY input line carries no stack, yet its details are expected to contain the
            // engine's logging frame.
            game.Run("UNITY: engine broke");
            string firstLog = File.ReadAllText(game.LogPath);
            Assert.Contains("UnityEngine.Debug:LogError", game.Log().Single(l => l.Message == "engine broke").Details);

            // The second run, with empty input, must move the first log to the -prev file and
            // start a new log that holds only the startup INFO line.
            game.Run("");
            Assert.Equal(firstLog, File.ReadAllText(Path.Combine(game.SaveDir, "RimCrow_Realtime-prev.log")));
            LogLine only = Assert.Single(game.Log());
            Assert.Equal("INFO", only.Level);
            Assert.Contains("Hook 注入成功", only.Message);

            Game withVisualExceptions = new Game();
            // Loading a mod with this package id next to this mod must add an INFO notice, while
            // the error is still written exactly once.
            withVisualExceptions.Run("ERROR: logged once", withVisualExceptions.Mod("Visual Exceptions", "brrainz.visualexceptions"));
            List<LogLine> lines = withVisualExceptions.Log();
            Assert.Contains(lines, l => l.Level == "INFO" && l.Message.Contains("检测到其他诊断模组"));
            Assert.Single(lines, l => l.Message.Contains("logged once"));
        }

        [Fact]
        public void CaptureWritesEachLevelAndASavedMinimumDropsTheLowerOnes()
        {
            // The indented line continues the error above it and becomes that error's details,
            // with its leading spaces trimmed.
            const string gameLog = "ERROR: broken thing\n  at Some.Type.Method ()\nWARNING: careful\nMESSAGE: hello";
            Game game = new Game();
            game.Run(gameLog);
            List<LogLine> lines = game.Log();
            LogLine error = lines.Single(l => l.Message == "broken thing");
            Assert.Equal("ERROR", error.Level);
            Assert.Equal("at Some.Type.Method ()", error.Details);
            Assert.Equal("WARNING", lines.Single(l => l.Message == "careful").Level);
            Assert.Equal("INFO", lines.Single(l => l.Message == "hello").Level);

            // Setting the slider to 1 in the settings window saves a minimum level, and on the
            // next run INFO lines are dropped while errors and warnings stay in input order.
            game.Run("", "--settings", "--slider", "1");
            game.Run(gameLog);
            Assert.Equal(new[] { "broken thing", "careful" }, game.Log().Select(l => l.Message));
        }

        [Fact]
        public void RepeatsAreWrittenOnceThenCountedAtExit()
        {
            Game game = new Game();
            // The three messages differ only in their numbers and hex addresses, so they count as
            // one: the first is written with count 1, and at exit a second line under the first
            // message carries count 2 for the later two.
            game.Run("ERROR: Pawn_123 at 0xAB took 5 ms\nERROR: Pawn_456 at 0x1F took 17 ms\nERROR: Pawn_7 at 0xC took 2 ms");
            Assert.Equal(new[] { 1, 2 }, game.Log().Where(l => l.Message == "Pawn_123 at 0xAB took 5 ms").Select(l => l.Count));
        }

        [Fact]
        public void AttributionNamesTheModsBehindALine()
        {
            Game game = new Game();
            // Each mod gets an emitted assembly whose type and method names match frames in the
            // game log, so attribution can map a frame to the mod folder that loaded it.
            string frameMod = game.Mod("Frame Mod", "Test.FrameMod");
            Game.EmitAssembly(Path.Combine(frameMod, "Assemblies", "FrameCode.dll"), "FrameCode.Worker", "Tick");
            string hugsLib = game.Mod("HugsLib", "UnlimitedHugs.HugsLib");
            Game.EmitAssembly(Path.Combine(hugsLib, "Assemblies", "HugsCode.dll"), "HugsCode.Lib", "Run");
            string harmony = game.Mod("Harmony", "brrainz.harmony");
            Game.EmitAssembly(Path.Combine(harmony, "Assemblies", "HarmonyCode.dll"), "HarmonyCode.Lib", "Run");

            // Five errors are fed. The first has a frame in a mod assembly. The second has a frame
            // in a patched game loader method and is expected to name this mod. The third names
            // package ids in brackets, and only the loaded one counts. The fourth has frames from
            // two mods, and only the first is named. The fifth has a system frame before a mod
            // frame.
            game.Run(
                "ERROR: Exception ticking: boom\n  at FrameCode.Worker.Tick ()\n" +
                "ERROR: Exception in a patched method\n  at Verse.DirectXmlLoader.DefFromNode (System.Xml.XmlNode node, Verse.LoadableXmlAsset loadingAsset)\n" +
                "ERROR: Mod [Test.FrameMod] failed, not [nobody.anywhere]\n" +
                "ERROR: Exception in infrastructure\n  at HugsCode.Lib.Run ()\n  at HarmonyCode.Lib.Run ()\n" +
                "ERROR: Exception in an overloaded method\n  at System.String.Concat ()\n  at FrameCode.Worker.Tick ()",
                frameMod, hugsLib, harmony);

            // ToDictionary also requires every written message to be distinct; each message is
            // expected to carry the display name of its attributed mod in brackets, while package
            // ids come back lower-cased.
            Dictionary<string, List<string>> modsByMessage = game.Log().ToDictionary(l => l.Message, l => l.Mods);
            Assert.Equal(new[] { "test.framemod" }, modsByMessage["[Frame Mod] Exception ticking: boom"]);
            Assert.Equal(new[] { "rimcrow.companion" }, modsByMessage["[RimCrow Companion] Exception in a patched method"]);
            Assert.Equal(new[] { "test.framemod" }, modsByMessage["[Frame Mod] Mod [Test.FrameMod] failed, not [nobody.anywhere]"]);
            Assert.Equal(new[] { "unlimitedhugs.hugslib" }, modsByMessage["[HugsLib] Exception in infrastructure"]);
            Assert.Equal(new[] { "test.framemod" }, modsByMessage["[Frame Mod] Exception in an overloaded method"]);
        }

        [Fact]
        public void AnalyzeStackTraceNamesTheModOfALiveFrame()
        {
            // Registers a mod whose loaded assemblies include this test assembly, so a stack trace
            // taken inside this method has a frame the analyzer can map to it; the running mods
            // list is static and keeps this entry after the test.
            ModContentPack mod = new ModContentPack(Directory.CreateTempSubdirectory("rimcrow-"), "Test.LiveFrame", "Live Frame");
            mod.assemblies.loadedAssemblies.Add(typeof(JobTests).Assembly);
            LoadedModManager.RunningModsListForReading.Add(mod);

            // The analyzer gets the current trace directly, in this process, with no host run.
            ErrorAnalyzer.AnalyzeStackTrace(new StackTrace(), out HashSet<string> involvedMods);

            Assert.Equal(new[] { "test.liveframe" }, involvedMods);
        }

        [Fact]
        public void InferredTypeFollowsTheMessage()
        {
            // Each message maps to the type the log should record, and a message with no known
            // pattern maps to an empty string.
            Dictionary<string, string> expected = new Dictionary<string, string>
            {
                ["Config error in NoSuchDef: bad value"] = "DefConfigError",
                ["Could not resolve cross-reference to Verse.ThingDef named NoSuchThing"] = "CrossRefError",
                ["System.MissingMethodException: Method not found"] = "AssemblyConflict",
                ["Exception ticking Pawn: boom"] = "TickException",
                ["Exception drawing Pawn: boom"] = "DrawException",
                ["System.NullReferenceException: Object reference not set"] = "NullReference",
                ["System.OutOfMemoryException: out of memory"] = "OutOfMemory",
                ["Failed to find any texture while loading Things/Wall"] = "MissingTexture",
                ["Nothing special"] = ""
            };
            Game game = new Game();
            // All messages go through one run as separate ERROR lines, so each must be written
            // exactly once for Single to pass.
            game.Run(string.Join("\n", expected.Keys.Select(text => "ERROR: " + text)));
            List<LogLine> lines = game.Log();
            foreach (KeyValuePair<string, string> pair in expected)
                Assert.Equal(pair.Value, lines.Single(l => l.Message == pair.Key).Type);
        }

        [Fact]
        public void DefConfigAndCrossRefErrorsNameTheDefFilesAndPatches()
        {
            Game game = new Game();
            // Wall inherits from an abstract parent in the same file and has an empty recipes list
            // for the patch to fill.
            string modA = game.Mod("Mod A", "Test.ModA", "Defs/Buildings.xml",
                "<Defs><ThingDef Name=\"BuildingBase\" Abstract=\"True\"><thingClass>Apparel</thingClass></ThingDef>" +
                "<ThingDef ParentName=\"BuildingBase\"><defName>Wall</defName><thingClass>Apparel</thingClass><recipes /></ThingDef></Defs>");
            // The patch in the second mod applies only when the first mod is loaded, and it adds a
            // recipe name that no def defines, so an unresolved cross-reference is expected to be
            // reported during loading even though the input never mentions it.
            string modB = game.Mod("Mod B", "Test.ModB", "Patches/Wall.xml",
                "<Patch><Operation Class=\"PatchOperationFindMod\"><mods><li>Mod A</li></mods><match Class=\"PatchOperationAdd\">" +
                "<xpath>Defs/ThingDef[defName=\"Wall\"]/recipes</xpath><value><li>MakeSteal</li></value></match></Operation></Patch>");

            // Two config errors about Wall and one unresolved load ID are fed; the cross-reference
            // error is expected from the load itself.
            game.Run("ERROR: Config error in Wall: bad\nERROR: Exception in ConfigErrors() of Wall: boom\n" +
                "ERROR: Could not resolve reference to object with loadID Thing_Wall", modA, modB);

            List<LogLine> lines = game.Log();
            LogLine crossRef = lines.Single(l => l.Message.Contains("Could not resolve cross-reference to Verse.RecipeDef named MakeSteal"));
            Assert.Contains("test.modb", crossRef.Mods);
            // A patch source is recorded as patch:defName:operation class rather than as a file
            // path.
            Assert.Contains("patch:Wall:PatchOperationAdd", crossRef.Files);
            foreach (string configError in new[] { "Config error in Wall", "Exception in ConfigErrors() of Wall" })
            {
                LogLine line = lines.Single(l => l.Message.Contains(configError));
                // Both config errors list the def file first and the patch second, and they name
                // both mods; the mod order is not fixed, so it is sorted before the comparison.
                Assert.Equal(new[] { Path.Combine(modA, "Defs", "Buildings.xml"), "patch:Wall:PatchOperationAdd" }, line.Files);
                Assert.Equal(new[] { "test.moda", "test.modb" }, line.Mods.OrderBy(id => id));
            }
            // A load ID reference has no def file and is recorded as a loadID: entry.
            Assert.Equal(new[] { "loadID:Thing_Wall" }, lines.Single(l => l.Message.Contains("loadID")).Files);
        }

        [Fact]
        public void XmlErrorNamesTheModAndFileBeingLoaded()
        {
            Game game = new Game();
            // The colour element matches no ThingDef field, so the game logs an XML error while it
            // loads this file.
            string mod = game.Mod("Xml Mod", "Test.XmlMod", "Defs/Things/Odd.xml",
                "<Defs><ThingDef><defName>Odd</defName><thingClass>Apparel</thingClass><colour>red</colour></ThingDef></Defs>");
            game.Run("", mod);
            LogLine line = game.Log().Single(l => l.Message.Contains("colour doesn't correspond to any field in type ThingDef"));
            Assert.Equal("XMLSyntaxError", line.Type);
            Assert.Equal(new[] { "test.xmlmod" }, line.Mods);
            // The file is given relative to the mod folder, unlike the absolute def paths of
            // config errors.
            Assert.Equal(new[] { "Defs/Things/Odd.xml" }, line.Files);
        }

        [Fact]
        public void UnityErrorsAreWrittenWithoutAttributionAndLogErrorsOnlyOnce()
        {
            Game game = new Game();
            // The bracketed package id in the UNITY line must not be used for attribution, and the
            // message is kept as given, with no mod prefix.
            game.Run("UNITY: Shader broke for [rimcrow.companion]\nERROR: logged once");
            List<LogLine> lines = game.Log();
            LogLine unity = lines.Single(l => l.Message.Contains("Shader broke"));
            Assert.Equal("ERROR", unity.Level);
            Assert.Equal("Shader broke for [rimcrow.companion]", unity.Message);
            Assert.Empty(unity.Mods);
            Assert.Single(lines, l => l.Message == "logged once");
        }

        [Fact]
        public void ProactiveCheckReportsBadDefsUnlessModErrorCheckerRuns()
        {
            Game game = new Game();
            // Each Bad def lacks something its Good partner has: a giver or worker class, any
            // thing class, a thing class that suits apparel, a comp class, a product thing def, or
            // a sound clip that exists. Hit.ogg makes the Hit clip resolvable, and Missing has no
            // file.
            string mod = game.Mod("Checked Mod", "Test.CheckedMod", "Sounds/Hit.ogg", "sound", "Defs/Defs.xml",
                "<Defs>" +
                "<WorkGiverDef><defName>BadGiver</defName></WorkGiverDef>" +
                "<WorkGiverDef><defName>GoodGiver</defName><giverClass>Apparel</giverClass></WorkGiverDef>" +
                "<RoomRoleDef><defName>BadRole</defName></RoomRoleDef>" +
                "<RoomRoleDef><defName>GoodRole</defName><workerClass>Apparel</workerClass></RoomRoleDef>" +
                "<ThingDef><defName>NoClass</defName></ThingDef>" +
                "<ThingDef><defName>BadApparel</defName><thingClass>RecipeDef</thingClass><apparel /></ThingDef>" +
                "<ThingDef><defName>GoodApparel</defName><thingClass>Apparel</thingClass><apparel /></ThingDef>" +
                "<ThingDef><defName>BadComp</defName><thingClass>Apparel</thingClass><comps><li /></comps></ThingDef>" +
                "<ThingDef><defName>GoodComp</defName><thingClass>Apparel</thingClass><comps><li><compClass>Apparel</compClass></li></comps></ThingDef>" +
                "<ThingDef><defName>Bench</defName><thingClass>Apparel</thingClass><recipes><li>EmptyProduct</li><li>GoodProduct</li></recipes></ThingDef>" +
                "<RecipeDef><defName>EmptyProduct</defName><products><li /></products></RecipeDef>" +
                "<RecipeDef><defName>GoodProduct</defName><products><li><thingDef>GoodApparel</thingDef></li></products></RecipeDef>" +
                "<SoundDef><defName>BadSound</defName><subSounds><li><grains><li Class=\"AudioGrain_Clip\"><clipPath>Missing</clipPath></li></grains></li></subSounds></SoundDef>" +
                "<SoundDef><defName>GoodSound</defName><subSounds><li><grains><li Class=\"AudioGrain_Clip\"><clipPath>Hit</clipPath></li></grains></li></subSounds></SoundDef>" +
                "</Defs>");

            game.Run("", mod);
            // Splitting "[Proactive Check] Def BadGiver ..." on spaces gives "[Proactive",
            // "Check]", "Def", "BadGiver", so index 3 is the def name.
            IEnumerable<string> reported = game.Log()
                .Where(l => l.Message.StartsWith("[Proactive Check] Def "))
                .Select(l => l.Message.Split(' ')[3]);
            // The asserted order matches the order of the defs in the file, and every Good def
            // must stay unreported.
            Assert.Equal(new[] { "BadGiver", "BadRole", "NoClass", "BadApparel", "BadComp", "EmptyProduct", "BadSound" }, reported);

            // Adding a mod with this package id must make the built-in check skip itself and log a
            // notice instead.
            game.Run("", mod, game.Mod("Mod Error Checker", "modauthor.moderrorchecker"));
            Assert.DoesNotContain(game.Log(), l => l.Message.Contains("[Proactive Check]"));
            Assert.Contains(game.Log(), l => l.Message.Contains("跳过内置的主动体检"));
        }

        [Fact]
        public void AssemblyScanReportsAMissingMemberOnlyWhenEnabled()
        {
            Game game = new Game();
            string mod = game.Mod("Scan Mod", "Test.ScanMod");
            // The outside ScanLib.dll defines Gone, and ScanMod.dll is emitted to call it. The
            // ScanLib.dll inside the mod has the same assembly and type names but no Gone, so the
            // call cannot bind at load.
            MethodInfo gone = Game.EmitAssembly(Path.Combine(game.Root, "old", "ScanLib.dll"), "ScanLib.Code", "Gone");
            Game.EmitAssembly(Path.Combine(mod, "Assemblies", "ScanMod.dll"), "ScanMod.Code", "Run", gone);
            Game.EmitAssembly(Path.Combine(mod, "Assemblies", "ScanLib.dll"), "ScanLib.Code");

            game.Run("", mod);
            // Assembly scanning is off by default, so the first run reports nothing.
            Assert.DoesNotContain(game.Log(), l => l.Message.Contains("[Proactive Check] Error in"));

            // Writing the settings file directly turns the scan on for the next run.
            Game.Write(game.SettingsPath, "<ModSettings><enableAssemblyScan>True</enableAssemblyScan></ModSettings>");
            game.Run("", mod);
            LogLine line = game.Log().Single(l => l.Message.Contains("[Proactive Check] Error in Scan Mod [test.scanmod], assembly name: ScanMod"));
            Assert.Equal(new[] { "test.scanmod" }, line.Mods);
            Assert.Equal("AssemblyConflict", line.Type);
        }

        [Fact]
        public void SettingsWindowChangesSavesAndReadsBackTheSettings()
        {
            Game game = new Game();
            // The host opens the settings window, clicks two checkboxes by label and sets the
            // slider to 1.4; a second run that only opens the window then prints the state saved
            // by the first.
            game.Run("", "--settings", "--click", AssemblyScanLabel, "--click", "自动暂停游戏", "--slider", "1.4");
            string shown = game.Run("", "--settings");
            Assert.Contains("checkbox [x] " + AssemblyScanLabel, shown);
            Assert.Contains("checkbox [ ] 诊断日志独立窗口", shown);
            Assert.Contains("checkbox [x] 自动暂停游戏", shown);
            Assert.Contains("最低日志输出等级: 警告及以上", shown);

            // A stored level of 7 is written directly, and the window must still load it and show
            // a defined level label.
            Game.Write(game.SettingsPath, "<ModSettings><minimumLogOutputLevel>7</minimumLogOutputLevel></ModSettings>");
            Assert.Contains("最低日志输出等级: 仅错误", game.Run("", "--settings"));
        }
    }
}
