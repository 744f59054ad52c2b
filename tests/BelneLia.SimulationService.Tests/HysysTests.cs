/*
 * Tests the HYSYS simulator against a small JSON-described plant in which two feeds are mixed into
 * one product. The tests cover extracting the case structure and its connectivity, refusing
 * unsupported licenses, running the case and reading its computed values, and closing or killing
 * the engine. Every test builds its simulator through Open. Open writes the case text into one
 * folder and copies it into a second folder, which the engine case opens, so the reported base
 * case path differs from the engine's file. Each simulator sits in a using block, so the case is
 * closed even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HysysCase = Belnelia.HYSYS.HysysCase;
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Simulators;
using BelneLia.SimulationService.Simulators.Simulators.Factory;
using Xunit;

namespace BelneLia.SimulationService.Tests
{
    public class HysysTests
    {
        /// <summary>
        /// Only FEED1 and FEED2 carry conditions, so PROD's values must be computed. Variable 1 is
        /// independent, while variables 2 and 3 are dependent results.
        /// </summary>
        private const string Plant = @"{
  ""Licenses"": [ ""SLM_HYSYS_Process"", ""SLM_HYSYS_Thermo"" ],
  ""Streams"": [
    { ""Name"": ""FEED1"", ""Temperature"": 25, ""Pressure"": 2, ""MassFlow"": 100 },
    { ""Name"": ""FEED2"", ""Temperature"": 60, ""Pressure"": 1.5, ""MassFlow"": 50 },
    { ""Name"": ""PROD"" }
  ],
  ""Operations"": [ { ""Name"": ""MIX"", ""Type"": ""Mixer"", ""In"": [ ""FEED1"", ""FEED2"" ], ""Out"": [ ""PROD"" ] } ],
  ""Variables"": [
    { ""VariableDefinitionId"": 1, ""Identifier"": ""FEED1.Temperature"", ""Unit"": ""C"", ""IsDependent"": false },
    { ""VariableDefinitionId"": 2, ""Identifier"": ""PROD.Temperature"", ""Unit"": ""C"", ""IsDependent"": true },
    { ""VariableDefinitionId"": 3, ""Identifier"": ""PROD.MassFlow"", ""Unit"": ""kg/h"", ""IsDependent"": true }
  ]
}";

        /// <summary>
        /// These repeat the ids, identifiers and units of variables 1 and 2 in Plant, so runs can
        /// set them by definition.
        /// </summary>
        private static readonly VariableDefinition Feed1Temp = new VariableDefinition { VariableDefinitionId = 1, Identifier = "FEED1.Temperature", Unit = "C" };
        private static readonly VariableDefinition ProdTemp = new VariableDefinition { VariableDefinitionId = 2, Identifier = "PROD.Temperature", Unit = "C", IsDependent = true };

        /// <summary>
        /// Opens a copy of the case in a folder of its own and builds the simulator as
        /// HysysFactory does.
        /// </summary>
        private static HysysSimulator Open(string caseText, out string casePath, out HysysCase hyCase)
        {
            // casePath is the path the simulator reports as the base case file, while engineFile
            // is the separate copy that the HysysCase opens.
            casePath = SampleCases.Write("plant.hsc", caseText);
            var engineFile = Path.Combine(StandInsFixture.NewFolder(), "plant.hsc");
            File.Copy(casePath, engineFile);
            // hyCase is handed back so a test can find the folder holding the engine's copy.
            hyCase = new HysysCase(engineFile);
            // ProcessId comes from the factory's own lookup, so Kill and the dispose test reach
            // the engine process.
            return new HysysSimulator(hyCase, casePath)
            {
                ProcessId = HysysFactory.GetSimulatorProcessId(hyCase),
                IsConsumingLicenses = true,
            };
        }

        [Fact]
        public void StructureConnectivityAndExportOfACase()
        {
            using (var simulator = Open(Plant, out var casePath, out _))
            {
                var structure = simulator.ExtractCaseStructure();

                // Passing Error as the message shows the extraction's reason whenever it fails.
                Assert.True(structure.Success, structure.Error);
                // The result must be cast to Result<SimulationCase> to reach Value.
                var simulationCase = ((Result<SimulationCase>)structure).Value;
                Assert.Equal(("plant.hsc", "Hysys", casePath), (simulationCase.CaseName, simulationCase.CaseType, simulationCase.BaseCaseFilePath));
                // The licenses are joined with a newline, in the order the case lists them.
                Assert.Equal("SLM_HYSYS_Process\nSLM_HYSYS_Thermo", simulationCase.SimCaseLicenses);

                // simulationCase is passed by ref, so the Id lookups below read the variable as it
                // stands after this call.
                var connectivity = (Result<ICollection<SimulationObjectsConnectivity>>)simulator.ExtractCaseConnectivity(ref simulationCase);

                Assert.True(connectivity.Success, connectivity.Error);
                int Id(string name) => simulationCase.FindSimulationObject(name).SimulationObjectId;
                // There is one row per mixer connection: FEED1 and FEED2 as inputs (false), then
                // PROD as output (true). The comparison depends on this order.
                Assert.Equal(new (int, int?, bool?)[] { (Id("MIX"), Id("FEED1"), false), (Id("MIX"), Id("FEED2"), false), (Id("MIX"), Id("PROD"), true) },
                             connectivity.Value.Select(r => (r.SimulationObjectId, r.InputOutputID, r.IsOutput)));

                var exportFolder = StandInsFixture.NewFolder();
                // The suffix goes before the extension, so plant.hsc is exported as plant_3.hsc.
                Assert.True(simulator.ExportFiles(exportFolder, "_3").Success);
                Assert.Contains("\"Name\": \"PROD\"", File.ReadAllText(Path.Combine(exportFolder, "plant_3.hsc")));
            }
        }

        [Fact]
        public void ACaseUsingUnsupportedLicencesIsRefused()
        {
            // Thermo is replaced with Dynamic and EO. The expected message lists EO before
            // Dynamic, the reverse of their order in the case.
            using (var simulator = Open(Plant.Replace("\"SLM_HYSYS_Thermo\"", "\"SLM_HYSYS_Dynamic\", \"SLM_HYSYS_EO\""), out _, out _))
            {
                var structure = simulator.ExtractCaseStructure();

                Assert.False(structure.Success);
                Assert.Equal("Simulation case extraction failed: The case \"plant.hsc\" has an incompatible configuration. Reason: EO,Dynamic simulations are not supported.", structure.Error);
            }
        }

        [Fact]
        public void ARunGivesTheValuesThePlainModelComputes()
        {
            using (var simulator = Open(Plant, out _, out _))
            {
                // The run sets FEED1's temperature to 40.
                Assert.True(simulator.Run(SampleCases.Run(1, (Feed1Temp, "40"), (ProdTemp, "0"))).Success);

                var all = (Result<ConvergedResult>)simulator.ExtractVariablesValues();

                Assert.True(all.Value.IsConverged && !all.Value.IsCustom);
                var values = SampleCases.ValuesByPath(all.Value.Values);
                // With VariablesToExtract unset, all three Plant variables come back, in the order
                // the case declares them.
                Assert.Equal(new[] { "FEED1.Temperature", "PROD.Temperature", "PROD.MassFlow" }, values.Keys);
                // The product temperature is the mass-weighted mean, (40·100 + 60·50)/150 =
                // 7000/150 ≈ 46.667. The mass flow is 100 + 50 = 150.
                Assert.Equal((40 * 100 + 60 * 50) / 150.0, values["PROD.Temperature"], 6);
                Assert.Equal(150, values["PROD.MassFlow"], 6);

                // Listing variables switches extraction to custom mode, which sets IsCustom and
                // returns only ProdTemp.
                simulator.VariablesToExtract = new List<VariableDefinition> { ProdTemp };
                var custom = (Result<ConvergedResult>)simulator.ExtractVariablesValues();

                Assert.True(custom.Value.IsConverged && custom.Value.IsCustom);
                Assert.Equal(new[] { "PROD.Temperature" }, SampleCases.ValuesByPath(custom.Value.Values).Keys);
            }
        }

        [Fact]
        public void AnInputThatIsNotANumberLeavesTheRunNotConverged()
        {
            using (var simulator = Open(Plant, out _, out _))
            {
                // Run still reports success with a non-numeric input. The problem shows only at
                // extraction, which succeeds but reports IsConverged false.
                Assert.True(simulator.Run(SampleCases.Run(1, (Feed1Temp, "warm"))).Success);

                var result = (Result<ConvergedResult>)simulator.ExtractVariablesValues();

                Assert.True(result.Success, result.Error);
                Assert.False(result.Value.IsConverged);
            }
        }

        [Fact]
        public void DisposeClosesTheCaseAndKillEndsTheEngine()
        {
            var simulator = Open(Plant, out _, out var hyCase);
            // The process handle is taken before Dispose so the test can still wait on the engine
            // afterwards.
            var engine = Process.GetProcessById(simulator.ProcessId);
            var engineFolder = Path.GetDirectoryName(hyCase.FullName);

            simulator.Dispose();

            // Dispose must end the engine within 5 seconds and remove the folder holding the
            // engine's copy.
            Assert.True(engine.WaitForExit(5000));
            Assert.False(Directory.Exists(engineFolder));

            var killed = Open(Plant, out _, out _);
            engine = Process.GetProcessById(killed.ProcessId);

            // Kill alone must end the engine. Calling Dispose after a Kill is expected not to
            // throw.
            killed.Kill();

            Assert.True(engine.WaitForExit(5000));
            killed.Dispose();
        }
    }
}
