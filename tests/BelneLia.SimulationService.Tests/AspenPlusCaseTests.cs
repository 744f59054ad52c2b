/*
 * Reads a case's structure and connectivity through the simulator SimulatorFactory makes for a
 * file path. Three cases are used: a plain .bkp, a zipped .apwz holding a .bkp plus a non-case
 * file, and a case refused for an unsupported calculator block. The structure read first is passed
 * by ref to connectivity, whose rows refer to that structure's object ids.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Simulators;
using Xunit;

namespace BelneLia.SimulationService.Tests
{
    public class AspenPlusCaseTests
    {
        public AspenPlusCaseTests()
        {
            StandInsFixture.Register();
        }

        [Fact]
        public void StructureAndConnectivityOfABackupCase()
        {
            var casePath = SampleCases.Write("mix.bkp", SampleCases.MixHeat);
            using (var simulator = SimulatorFactory.MakeSimulator(casePath, new Diagnostics()))
            {
                var structure = simulator.ExtractCaseStructure();

                Assert.True(structure.Success, structure.Error);
                var simulationCase = ((Result<SimulationCase>)structure).Value;
                Assert.Equal("mix", simulationCase.CaseName);
                Assert.Equal("AspenPlus", simulationCase.CaseType);
                // The case name is the file name without extension, and the base case path is the
                // .apw file beside the .bkp.
                Assert.Equal(Path.ChangeExtension(casePath, "apw"), simulationCase.BaseCaseFilePath);
                Assert.Equal("SLM_AspenPlus,SLM_MIXER,SLM_HEATER", simulationCase.SimCaseLicenses);
                // Objects inside hierarchy H1 are looked up by dotted names such as "H1.COOL". All
                // eleven names must resolve to distinct ids.
                var names = new[] { "MIX", "HEAT", "H1", "FEED1", "FEED2", "S3", "S4", "PROD", "H1.COOL", "H1.IN1", "H1.OUT1" };
                var objects = names.Select(simulationCase.FindSimulationObject).ToList();
                Assert.All(objects, Assert.NotNull);
                Assert.Equal(names.Length, objects.Select(o => o.SimulationObjectId).Distinct().Count());
                // The nested COOL block's Parent is the very H1 object, not a copy.
                Assert.Same(simulationCase.FindSimulationObject("H1"), simulationCase.FindSimulationObject("H1.COOL").Parent);

                // The case goes in by ref; the rows are checked against the ids it holds.
                var connectivity = simulator.ExtractCaseConnectivity(ref simulationCase);

                Assert.True(connectivity.Success, connectivity.Error);
                var rows = ((Result<System.Collections.Generic.ICollection<SimulationObjectsConnectivity>>)connectivity).Value;
                int Id(string name) => simulationCase.FindSimulationObject(name).SimulationObjectId;
                // Rows are per block and stream: FEED2 is an input of MIX, PROD an output of H1,
                // and H1.OUT1 an output of the nested COOL.
                Assert.Contains(rows, r => r.SimulationObjectId == Id("MIX") && r.InputOutputID == Id("FEED2") && r.IsOutput == false);
                Assert.Contains(rows, r => r.SimulationObjectId == Id("H1") && r.InputOutputID == Id("PROD") && r.IsOutput == true);
                Assert.Contains(rows, r => r.SimulationObjectId == Id("H1.COOL") && r.InputOutputID == Id("H1.OUT1") && r.IsOutput == true);
                // Nine rows in all, one for each block and stream link in the MixHeat flowsheets.
                Assert.Equal(9, rows.Count);
            }
        }

        [Fact]
        public void StructureOfACompoundCaseUnpacksItsEmbeddedFiles()
        {
            // A new folder keeps the unpacked Embedded folder from colliding with other tests.
            var casePath = Path.Combine(StandInsFixture.NewFolder(), "pack.apwz");
            using (var archive = ZipFile.Open(casePath, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(archive.CreateEntry("inner.bkp").Open()))
                {
                    // The inner .bkp holds the same MixHeat text, so the structure read from the
                    // archive must still contain H1.COOL.
                    writer.Write(SampleCases.MixHeat);
                }
                using (var writer = new StreamWriter(archive.CreateEntry("model.edr").Open()))
                {
                    writer.Write("exchanger data");
                }
            }

            using (var simulator = SimulatorFactory.MakeSimulator(casePath, new Diagnostics()))
            {
                var structure = simulator.ExtractCaseStructure();

                Assert.True(structure.Success, structure.Error);
                Assert.Equal("pack", ((Result<SimulationCase>)structure).Value.CaseName);
                Assert.NotNull(((Result<SimulationCase>)structure).Value.FindSimulationObject("H1.COOL"));
                // The non-case entry is written, unchanged, into an Embedded folder beside the
                // archive.
                Assert.Equal("exchanger data", File.ReadAllText(Path.Combine(Path.GetDirectoryName(casePath), "Embedded", "model.edr")));
            }
        }

        [Fact]
        public void AnUnsupportedCaseIsRefused()
        {
            // A valid case plus a CALCULATOR paragraph whose METHOD is CALCXL, the configuration
            // the reader refuses.
            var casePath = SampleCases.Write("odd.bkp", SampleCases.MixHeat + "CALCULATOR C1\n    METHOD CALCXL\n");
            using (var simulator = SimulatorFactory.MakeSimulator(casePath, new Diagnostics()))
            {
                // The failure may arrive wrapped, so ThrowsAny takes any exception and
                // GetBaseException reaches the innermost message.
                var error = Assert.ThrowsAny<System.Exception>(() => simulator.ExtractCaseStructure());

                Assert.Equal("Simulation case extraction failed: The case odd has a block named \"CALCULATOR C1\" that has an incompatible configuration. Reason: Calculator blocks that have their calculation method set to Excel are not currently supported.", error.GetBaseException().Message);
            }
        }
    }
}
