/*
 * Checks the helpers that need no database: Converters' mappings between strings, flags and enums;
 * QuerySelector's cutting of named blocks from embedded SQL resources, with values substituted;
 * and DebugTerminal's gated console output. DebugTerminal's switches are static and shared with
 * the query tests. The last test therefore resets them and restores Console.Out in a finally block
 * before making any assertions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AnalyseToolQueryExtension.Objects;
using Xunit;

namespace AnalyseToolQueryExtension.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ConvertersMapNamesFlagsAndTypes()
        {
            // Single letters map to their results. The CheckIn name that parses is the same
            // spelling UnitStateToString writes ("CHACKIN"), while "checkin" yields None.
            Assert.Equal(new[] { UnitResult.Pass, UnitResult.Fail, UnitResult.Scrap, UnitResult.CheckIn, UnitResult.None },
                new[] { "p", "FAIL", "s", "ChackIn", "checkin" }.Select(Converters.StringToUnitResult).ToArray());
            Assert.Equal("CHACKIN", Converters.UnitStateToString(UnitResult.CheckIn));
            // Scrap round-trips through both converters.
            Assert.Equal(UnitResult.Scrap, Converters.StringToUnitResult(Converters.UnitStateToString(UnitResult.Scrap)));
            // These rows fix how the four flags map to a result. All zeros give None, and a null
            // first flag gives CheckIn whatever the other flags are.
            Assert.Equal(UnitResult.Fail, Converters.ResArrayToUnitState("0", "1", "1", "0"));
            Assert.Equal(UnitResult.Scrap, Converters.ResArrayToUnitState("0", "0", "0", "1"));
            Assert.Equal(UnitResult.None, Converters.ResArrayToUnitState("0", "0", "0", "0"));
            Assert.Equal(UnitResult.CheckIn, Converters.ResArrayToUnitState(null, "1", "1", "1"));
            Assert.Equal(BuildType.Semi, Converters.StringToBuildType("semi"));
            // An unknown build type name maps to None rather than throwing.
            Assert.Equal(BuildType.None, Converters.StringToBuildType("kit"));
            Assert.Equal(OrderStepFlowType.YieldAndFail, Converters.StringToFlowType("YieldAndFail"));
            // A null flow-type name is not mapped to a default; it throws NullReferenceException.
            Assert.Throws<NullReferenceException>(() => Converters.StringToFlowType(null));
        }

        [Fact]
        public void QuerySelectorCutsBlocksAndQuotesValues()
        {
            // A full resource file name returns the whole script text. QueryNames lists manifest
            // names, prefixed with the resources namespace.
            Assert.StartsWith("-- Queries that Query cuts out", QuerySelector.Get("DefaultQueries.sql"));
            Assert.Equal(new[] { "AnalyseToolQueryExtension.Resources.Queries.DefaultQueries.sql" }, QuerySelector.QueryNames());

            // The :num placeholder is replaced by a quoted SQL literal with the embedded single
            // quote doubled, so O'Neil stays one literal.
            string sql = QuerySelector.Get("DefaultQueries", "WipMaterialName", new Dictionary<string, string> { { ":num", "O'Neil" } });
            Assert.Equal("SELECT MATERIAL_NAME FROM MATERIAL WHERE MATERIAL = 'O''Neil'", sql);
            Assert.Contains("FROM EVA_RUN WHERE", QuerySelector.Get("DefaultQueries", "EvaInfo"));
            Assert.Contains("FROM EVA_RUN_HISTORY WHERE", QuerySelector.Get("DefaultQueries", "EvaInfoHistory"));
            // A null value becomes an empty literal rather than the word NULL.
            Assert.Contains("MaterialNumber = ''", QuerySelector.Get("DefaultQueries", "PaMaterialName", new Dictionary<string, string> { { ":num", null } }));

            // An unknown block inside an existing file throws. An unknown file or an empty name
            // returns null instead.
            Assert.Throws<Exception>(() => QuerySelector.Get("DefaultQueries", "NoSuchBlock"));
            Assert.Null(QuerySelector.Get("Missing", (Dictionary<string, string>)null));
            Assert.Null(QuerySelector.Get(""));
        }

        [Fact]
        public void DebugTerminalWritesOnlyWhenEnabled()
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Nothing is written while IsEnabled is false, which the final DoesNotContain
                // check confirms.
                DebugTerminal.Send("hidden");
                DebugTerminal.IsEnabled = true;
                DebugTerminal.ConsoleWrite = true;
                // With a source name, the line is tagged "[Query]: ".
                DebugTerminal.Send("Query", "done");
                DebugTerminal.TimeVisible = true;
                DebugTerminal.Send("timed");
                DebugTerminal.ConsoleWrite = false;
                // Even with ConsoleWrite off, the message still reaches Console.Out, as the third
                // line shows.
                DebugTerminal.Send("echoed");
            }
            finally
            {
                DebugTerminal.IsEnabled = DebugTerminal.ConsoleWrite = DebugTerminal.TimeVisible = false;
                Console.SetOut(console);
            }
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal("[Query]: done", lines[0]);
            Assert.Matches(@"^\[\d\d:\d\d:\d\d\.\d{3}\] - timed$", lines[1]);
            Assert.Matches(@"^\[\d\d:\d\d:\d\d\.\d{3}\] - echoed$", lines[2]);
            Assert.DoesNotContain("hidden", output.ToString());
        }
    }
}
