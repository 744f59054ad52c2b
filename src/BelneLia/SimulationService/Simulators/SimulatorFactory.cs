/*
 * Chooses a simulator type from the Windows file association of the input file's extension. The
 * default value of that extension's key under `HKEY_CLASSES_ROOT` is checked for "HYSYS", without
 * regard to case, and then for "Apwn", with exact case. The first match builds a HYSYS simulator
 * or an Aspen Plus batch simulator. A missing file, an unregistered extension or an unmatched
 * association throws an exception. Diagnostics are attached after construction, so the Aspen Plus
 * batch simulator's constructor runs without them.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.Simulators.Simulators.Factory;
using BelneLia.SimulationService.Extraction;

namespace BelneLia.SimulationService.Simulators
{
    [ExcludeFromCodeCoverage]
    public class SimulatorFactory
    {
        /// <summary>
        /// The protected constructor stops instances being created outside derived classes; callers
        /// use the static method.
        /// </summary>
        protected SimulatorFactory() { }

        public static ISimulator MakeSimulator(string filePath, Diagnostics diagnostics, bool supressLicenses = false, Guid scenarioExecutionRequestId = new Guid() )
        {
            ISimulator simulator = null;
            if (File.Exists(filePath))
            {
                using (var registerKey = Registry.ClassesRoot.OpenSubKey(Path.GetExtension(filePath)))
                {
                    if(registerKey == null)
                    {
                        throw new ArgumentException("The extension '" + Path.GetExtension(filePath) + "' has no been registered, therefore the corresponding simulator cannot be created.");
                    }
                    if (registerKey.GetValue(null).ToString().ToUpper().Contains("HYSYS"))
                    {
                        simulator = HysysFactory.CreateHYSYSInstance(filePath, supressLicenses);
                    }
                    else if (registerKey.GetValue(null).ToString().Contains("Apwn"))
                    {
                        simulator = new AspenPlusBatchSimulator(AspenPlusCase.Create(filePath, scenarioExecutionRequestId));
                    }
                    else
                    {
                        // Only the last backslash-separated part of the registered value goes into
                        // the error; for example, "A\B\C" reports "C".
                        String keyValue = registerKey.GetValue(null).ToString();
                        String[] keyValueSplit = keyValue.Split('\\');
                        throw new ArgumentException("Extension of the file not supported: " + keyValueSplit.Last());
                    }
                }
            }
            else
            {
                throw new FileNotFoundException("Failed to create simulator, unable to find file " + filePath);
            }
            if (simulator == null)
            {
                throw new Exception("Failed to create simulator");
            }

            simulator.Diagnostics = diagnostics;

            return simulator;
        }
    }
}
