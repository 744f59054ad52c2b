/*
 * Covers the input-file side of a case. Paragraphs and FLOWSHEET/HIERARCHY parsing are read by
 * InputFile, and connectivity is built with ids taken from a given case. Parser errors are checked
 * both as thrown and as returned. Runs per batch are shown to shrink as unit ops grow. InputEditor
 * is checked to locate variables by contrasting two inputs and to write new values.
 * MakeSimulatorWithInput writes one text as both the .bkp and the .inp beside it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Extraction;
using BelneLia.SimulationService.Extraction.Input;
using BelneLia.SimulationService.Simulators;
using Xunit;

namespace BelneLia.SimulationService.Tests
{
    public class AspenPlusInputTests
    {
        public AspenPlusInputTests()
        {
            StandInsFixture.Register();
        }

        /// <summary>
        /// A case whose input file sits beside it needs no CXS to be read.
        /// </summary>
        private static IBatchSimulator MakeSimulatorWithInput(string input)
        {
            var casePath = SampleCases.Write("mix.bkp", input);
            // The .inp has the same base name as the .bkp, so it is found beside the case.
            File.WriteAllText(Path.ChangeExtension(casePath, "inp"), input);
            return (IBatchSimulator)SimulatorFactory.MakeSimulator(casePath, new Diagnostics());
        }

        [Fact]
        public void ConnectivityRowsTakeTheGivenCasesIds()
        {
            var simulationCase = new SimulationCase();
            // Pre-increment numbers the top-level objects from 101: MIX 101, HEAT 102, H1 103,
            // FEED1 104, FEED2 105, S3 106, S4 107.
            var id = 100;
            foreach (var name in new[] { "MIX", "HEAT", "H1", "FEED1", "FEED2", "S3", "S4" })
            {
                simulationCase.SimulationObjects.Add(new SimulationObject { SimulationObjectId = ++id, Name = name });
            }
            var h1 = simulationCase.FindSimulationObject("H1");
            // COOL, IN1 and OUT1 go under H1 as 108, 109 and 110, just as the structure reader
            // nests them.
            foreach (var name in new[] { "COOL", "IN1", "OUT1" })
            {
                h1.SimulationObjects.Add(new SimulationObject { SimulationObjectId = ++id, Name = name });
            }

            using (var simulator = MakeSimulatorWithInput(SampleCases.MixHeat))
            {
                var result = (Result<ICollection<SimulationObjectsConnectivity>>)simulator.ExtractCaseConnectivity(ref simulationCase);

                Assert.True(result.Success, result.Error);
                var rows = result.Value.Select(r => (r.SimulationObjectId, r.InputOutputID, r.IsOutput)).ToList();
                // PROD was never added to this case, so H1's output row has a null id: (103, null,
                // true). COOL's rows use the nested ids 109 and 110.
                Assert.Equal(new (int, int?, bool?)[]
                {
                    (101, 104, false), (101, 105, false), (101, 106, true),
                    (102, 106, false), (102, 107, true),
                    (103, 107, false), (103, null, true),
                    (108, 109, false), (108, 110, true),
                }, rows);
            }
        }

        [Fact]
        public void AnUnreadableFlowsheetFailsConnectivityWithTheParsersMessage()
        {
            var simulationCase = new SimulationCase();
            using (var simulator = MakeSimulatorWithInput("FLOWSHEET\n    BLOCK MIX IN=FEED1 OUT=S3\nHIERARCHY H1\n"))
            {
                // A parse failure comes back as a failed Result carrying the parser's message
                // rather than as an exception.
                var result = simulator.ExtractCaseConnectivity(ref simulationCase);

                Assert.False(result.Success);
                Assert.Equal("HIERARCHY H1 has no ENDHIERARCHY.", result.Error);
            }
        }

        [Theory]
        [InlineData(2, 0, 25)]
        [InlineData(300, 100, 15)]
        public void RunsPerBatchShrinkWithTheUnitOpsOfAllFlowsheets(int mainUnitOps, int nestedUnitOps, int expectedRuns)
        {
            // Builds a main flowsheet chaining mainUnitOps blocks plus a block H1, each B block
            // with its own HEATER paragraph. Hierarchy H1 holds nestedUnitOps MIXER blocks.
            var input = new StringBuilder("FLOWSHEET\n");
            input.Append(string.Concat(Enumerable.Range(0, mainUnitOps).Select(i => $"    BLOCK B{i} IN=S{i} OUT=S{i + 1}\n")));
            input.Append("    BLOCK H1 IN=X OUT=Y\n");
            input.Append(string.Concat(Enumerable.Range(0, mainUnitOps).Select(i => $"BLOCK B{i} HEATER\n")));
            input.Append("HIERARCHY H1\nFLOWSHEET\n");
            input.Append(string.Concat(Enumerable.Range(0, nestedUnitOps).Select(i => $"    BLOCK N{i} IN=T{i} OUT=T{i + 1}\n")));
            input.Append(string.Concat(Enumerable.Range(0, nestedUnitOps).Select(i => $"BLOCK N{i} MIXER\n")));
            input.Append("ENDHIERARCHY H1\n");

            using (var simulator = MakeSimulatorWithInput(input.ToString()))
            {
                // Traced: 2 main blocks and no nested ones give 25 runs per batch, while 300 main
                // and 100 nested give 15.
                Assert.Equal(expectedRuns, simulator.MaxRunsPerBatchSim);
            }
        }

        [Fact]
        public void ParagraphsAndHierarchiesAreReadAsTheLanguageLaysThemOut()
        {
            var inputFile = new InputFile(SampleCases.Write("mix.inp", SampleCases.MixHeat));

            var heater = inputFile.Paragraphs.Single(p => p.CompleteName == "BLOCK HEAT HEATER");
            // A paragraph is named by its header line, and its Content keeps the indentation of
            // the body lines.
            Assert.Equal("    PARAM TEMP=80", heater.Content);
            Assert.Contains(inputFile.Paragraphs, p => p.CompleteName == "BLOCK COOL HEATER" && p.Content == "    PARAM TEMP=40");
            // One FLOWSHEET paragraph belongs to the main flowsheet and one to the flowsheet
            // inside H1.
            Assert.Equal(2, inputFile.Paragraphs.Count(p => p.CompleteName == "FLOWSHEET"));

            var main = inputFile.MainFlowsheet;
            // The main flowsheet lists MIX and HEAT only; H1 appears under Hierarchies with S4 in
            // and PROD out.
            Assert.Equal(new[] { "MIX", "HEAT" }, main.GetAllFlowsheetBlocks().Select(b => b.Name));
            Assert.Equal(new[] { "FEED1", "FEED2" }, main.GetAllFlowsheetBlocks()[0].InputStreams.Select(s => s.Name));
            var h1 = Assert.Single(main.Hierarchies);
            Assert.Equal(("H1", "S4", "PROD"), (h1.Name, h1.InputStreams.Single().Name, h1.OutputStreams.Single().Name));
            Assert.Equal(new[] { "COOL" }, h1.GetAllUnitOps().Select(b => b.Name));
        }

        [Theory]
        [InlineData("FLOWSHEET\n    BLOCK MIX FEED1 S3\n", "The FLOWSHEET line \"BLOCK MIX FEED1 S3\" has no IN= or OUT= streams.")]
        [InlineData("FLOWSHEET\n    BLOCK MIX IN=A OUT=B\nENDHIERARCHY H1\n", "ENDHIERARCHY H1 closes no HIERARCHY.")]
        public void AFlowsheetTheParserCannotReadThrows(string input, string message)
        {
            var inputFile = new InputFile(SampleCases.Write("bad.inp", input));

            // Building InputFile does not throw; the flowsheet is parsed, and fails, only when
            // MainFlowsheet is read.
            Assert.Equal(message, Assert.Throws<InputFileException>(() => inputFile.MainFlowsheet).Message);
        }

        [Fact]
        public void TheEditorFindsVariablesByContrastAndWritesNewValues()
        {
            var folder = StandInsFixture.NewFolder();
            var contrast1 = Path.Combine(folder, "c1.inp");
            var contrast2 = Path.Combine(folder, "c2.inp");
            var edit = Path.Combine(folder, "edit.inp");
            // Each contrast file differs from the base in both TEMP values, and the edit file
            // holds only the two edited paragraphs with contrast2's values.
            File.WriteAllText(contrast1, SampleCases.MixHeat.Replace("TEMP=25", "TEMP=31.5").Replace("TEMP=80", "TEMP=91"));
            File.WriteAllText(contrast2, SampleCases.MixHeat.Replace("TEMP=25", "TEMP=12").Replace("TEMP=80", "TEMP=77.25"));
            File.WriteAllText(edit, "STREAM FEED1\n    TEMP=12 PRES=2 MASS-FLOW=100\nBLOCK HEAT HEATER\n    PARAM TEMP=77.25\n");
            var feedTemp = SampleCases.Input(1, @"\Data\Streams\FEED1\Input\TEMP", "25");
            var heaterTemp = SampleCases.Input(2, @"\Data\Blocks\HEAT\Input\TEMP", "80");
            var editor = new InputEditor();
            var contrastValues = SampleCases.Run(0, (feedTemp, "31.5"), (heaterTemp, "91")).VariableValues;
            // Before identification the editor knows no variable positions, so it cannot change
            // values.
            Assert.False(editor.CanChangeValues(contrastValues));

            editor.IdentifyVariablesThroughContrast(contrastValues, contrast1, contrast2, edit);

            var values = SampleCases.Run(1, (feedTemp, "44"), (heaterTemp, "120")).VariableValues;
            Assert.True(editor.CanChangeValues(values));
            Assert.Equal("STREAM FEED1\n    TEMP=44 PRES=2 MASS-FLOW=100\nBLOCK HEAT HEATER\n    PARAM TEMP=120", editor.ChangeValuesPartialInput(values));
            Assert.Equal("STREAM FEED1\n    TEMP=44 PRES=2 MASS-FLOW=100\nBLOCK HEAT HEATER\n    PARAM TEMP=120", editor.ChangeValuesEditInput(values));
            // The full input is the whole MixHeat text with both temperatures replaced, its
            // trailing whitespace trimmed and carriage returns dropped.
            Assert.Equal(SampleCases.MixHeat.Replace("TEMP=25", "TEMP=44").Replace("TEMP=80", "TEMP=120").TrimEnd().Replace("\r", ""), editor.ChangeValuesFullInput(values));
        }

        [Fact]
        public void ValuesRedrawnForTheContrastStayWithinAFractionalRange()
        {
            var definition = SampleCases.Input(1, @"\Data\Streams\FEED1\Input\TEMP", "2", "1.99", "2.5");
            // Five identical values of 2 are redrawn, and every result must fall within 1.99 to
            // 2.5.
            var values = Enumerable.Range(0, 5).Select(_ => new VariableValue { VariableDefinition = definition, Value = "2" }).ToList();

            var redrawn = ContrastInputHelper.PrepareVariablesForContrast(values);

            Assert.All(redrawn, v => Assert.InRange(float.Parse(v.Value, CultureInfo.InvariantCulture), 1.99f, 2.5f));
        }
    }
}
