/*
 * Tests of the merging, cross-reference, def-source and XML source-tracking rules beneath the
 * mod's jobs. The first runs the example host on a crafted game log. The others call the mod's
 * static collectors, enrichers and patch methods in this process, so what they add stays in shared
 * static state; the names they use all begin with Rule.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Verse;
using Xunit;

namespace RimCrowCompanion.Tests
{
    /// <summary>
    /// The rules that the jobs rest on, where a fault would hide behind a job that still runs.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void MergingNormalisesKeepsTheBetterStackEscapesAndClearsPastAHundredEntries()
        {
            // The log has a stack that gains a frame, one that starts empty, two warnings that
            // differ only in case and spacing, a message with quotes, a backslash and a tab, and a
            // repeated message.
            List<string> gameLog = new List<string>
            {
                "ERROR: Stack grows", "  at A.B.C ()",
                "ERROR: Stack grows", "  at A.B.C ()", "  at D.E.F ()",
                "ERROR: Stack becomes reliable",
                "ERROR: Stack becomes reliable", "  at A.B.C ()",
                "WARNING: Same  TEXT", "WARNING: same text",
                "ERROR: say \"hi\" to C:\\mods\tnow",
                "ERROR: Repeat me", "ERROR: Repeat me"
            };
            // Adds 150 distinct messages, Distinct aa through Distinct ft (149 / 26 = 5 gives f,
            // 149 % 26 = 19 gives t). They push the repeat cache past a hundred entries, so it is
            // cleared between the first and last Repeat me pairs.
            gameLog.AddRange(Enumerable.Range(0, 150).Select(i => "ERROR: Distinct " + (char)('a' + i / 26) + (char)('a' + i % 26)));
            gameLog.AddRange(new[] { "ERROR: Repeat me", "ERROR: Repeat me" });
            Game game = new Game();
            game.Run(string.Join("\n", gameLog));

            List<LogLine> lines = game.Log();
            // The later repeat has the longer stack, so the merged entry keeps it.
            Assert.Equal("at A.B.C ()\n  at D.E.F ()", lines.Last(l => l.Message == "Stack grows").Details);
            Assert.Equal("at A.B.C ()", lines.Last(l => l.Message == "Stack becomes reliable").Details);
            // Case and doubled spaces are ignored when matching, so the second warning merges into
            // the first, and the first text is the one stored.
            Assert.Equal(new[] { 1, 1 }, lines.Where(l => l.Message == "Same  TEXT").Select(l => l.Count));
            // The quote, backslash and tab must come through JSON escaping and parsing unchanged.
            Assert.Single(lines, l => l.Message == "say \"hi\" to C:\\mods\tnow");
            // The second is flushed when the cache is cleared, the third is a first occurrence again
            // and the fourth is counted at exit.
            Assert.Equal(new[] { 1, 1, 1, 1 }, lines.Where(l => l.Message == "Repeat me").Select(l => l.Count));
        }

        [Fact]
        public void CrossRefUsagesKeepTheirNodePathRootDefAndTokenEnd()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Defs><ThingDef><defName>Bench</defName><recipes><li>RuleSteel</li></recipes></ThingDef>" +
                "<ThingDef defName=\"Shelf\"><costList><li>RuleSteel</li></costList></ThingDef></Defs>");
            // The key is added with surrounding spaces and looked up by the bare name, so the
            // padding must not matter.
            XmlBuckets.Add(" RuleSteel ", doc.SelectSingleNode("//recipes"));
            XmlBuckets.Add("RuleSteel", doc.SelectSingleNode("//costList"));

            // The root def name comes from a defName child element; a defName attribute still
            // appears in the node path but leaves the root name empty.
            Assert.Equal(
                new[] { "() Defs/ThingDef[defName=Shelf]/costList", "(Bench) Defs/ThingDef[defName=Bench]/recipes" },
                XmlBuckets.Get("RuleSteel").Select(u => "(" + u.RootDefName + ") " + u.NodePath).OrderBy(u => u));
            // The enricher reads the name after "named" from the message and reports each recorded
            // usage as xref:name:node path.
            ILogEnrichmentData data = new CrossRefLogEnricher().Collect(new LogCaptureContext
            {
                Text = "Could not resolve cross-reference to Verse.ThingDef named RuleSteel, wanted by Bench"
            });
            Assert.Contains("xref:RuleSteel:Defs/ThingDef[defName=Bench]/recipes", data.GetRelatedFiles());
        }

        [Fact]
        public void DefSourceMapKeepsTheFirstAssetAndAParentCycleEndsTheChain()
        {
            LoadableXmlAsset first = new LoadableXmlAsset("First.xml", "/mods/A/Defs", "<Defs />");
            LoadableXmlAsset second = new LoadableXmlAsset("Second.xml", "/mods/B/Defs", "<Defs />");
            // RuleCycleA is added twice, and only its first asset is kept; its parent RuleCycleB
            // points back to RuleCycleA.
            DefSourceMap.Add("RuleCycleA", first, "RuleCycleB");
            DefSourceMap.Add("RuleCycleA", second, "RuleOther");
            DefSourceMap.Add("RuleCycleB", second, "RuleCycleA");

            ILogEnrichmentData data = new DefConfigLogEnricher().Collect(new LogCaptureContext { Text = "Config error in RuleCycleA: bad" });

            // Following parents from A gives B, then A again, where the chain stops, so the result
            // is A's first file and then B's file.
            Assert.Equal(new[] { first.FullFilePath, second.FullFilePath }, data.GetRelatedFiles());
        }

        [Fact]
        public void ALoadWithoutAnAssetKeepsTheEnclosingSourceAfterItsPop()
        {
            LoadableXmlAsset asset = new LoadableXmlAsset("Outer.xml", "/mods/A/Defs", "<Defs />");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<ThingDef><defName>RuleOuter</defName></ThingDef>");

            // A load with an asset pushes a source, and a nested load with a null asset must leave
            // that source current after its finalizer pops.
            RimCrowCompanionMod.Prefix_DefFromNode(doc.DocumentElement, asset);
            RimCrowCompanionMod.Prefix_DefFromNode(doc.DocumentElement, null);
            RimCrowCompanionMod.Finalizer_DefFromNode(null);

            Assert.Same(asset, XmlSourceTracker.Peek());
            Assert.Same(doc.DocumentElement, XmlSourceTracker.CurrentDefRoot);
            // Balances the first prefix, so the tracker ends as it was before this test.
            RimCrowCompanionMod.Finalizer_DefFromNode(null);
        }
    }
}
