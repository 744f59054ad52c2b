/*
 * Tests SimulatorFactory.MakeSimulator. A .bkp case must give a batch simulator that shares the
 * Diagnostics passed in. A missing file, an unregistered extension, and an extension registered to
 * an unknown program id must each be refused with a specific exception and message.
 */
using System;
using System.IO;
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.Simulators;
using Microsoft.Win32;
using Xunit;

namespace BelneLia.SimulationService.Tests
{
    public class SimulatorFactoryTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so Register runs before each one.
        /// </summary>
        public SimulatorFactoryTests()
        {
            StandInsFixture.Register();
        }

        [Fact]
        public void AnAspenPlusCaseGivesABatchSimulatorCarryingTheDiagnostics()
        {
            var casePath = Path.Combine(StandInsFixture.NewFolder(), "case.bkp");
            File.WriteAllText(casePath, "TITLE 'empty'\n");
            var diagnostics = new Diagnostics();

            using (var simulator = SimulatorFactory.MakeSimulator(casePath, diagnostics))
            {
                Assert.IsAssignableFrom<IBatchSimulator>(simulator);
                Assert.Same(diagnostics, simulator.Diagnostics);
            }
        }

        [Fact]
        public void FilesTheFactoryCannotServeAreRefused()
        {
            var folder = StandInsFixture.NewFolder();
            // A missing file is refused with FileNotFoundException before its extension is
            // considered.
            Assert.Throws<FileNotFoundException>(() => SimulatorFactory.MakeSimulator(Path.Combine(folder, "missing.bkp"), new Diagnostics()));

            var unregistered = Path.Combine(folder, "case.unregistered");
            File.WriteAllText(unregistered, "");
            var error = Assert.Throws<ArgumentException>(() => SimulatorFactory.MakeSimulator(unregistered, new Diagnostics()));
            // The message is compared verbatim, so any change to the factory's wording breaks this
            // test.
            Assert.Equal("The extension '.unregistered' has no been registered, therefore the corresponding simulator cannot be created.", error.Message);

            // This writes .othersim under HKEY_CLASSES_ROOT with a program id as its default
            // value. The expected message names only the part after the backslash.
            using (var key = Registry.ClassesRoot.CreateSubKey(".othersim"))
            {
                key.SetValue("", @"Vendor\Other.Simulator.1");
            }
            var other = Path.Combine(folder, "case.othersim");
            File.WriteAllText(other, "");
            error = Assert.Throws<ArgumentException>(() => SimulatorFactory.MakeSimulator(other, new Diagnostics()));
            Assert.Equal("Extension of the file not supported: Other.Simulator.1", error.Message);
        }
    }
}
